/*
 * Declares an empty class in the UI namespace with no members.
 */
namespace CP_ChartAnalysis.UI
{
    public class DummyUIObject
    {
    }
}
