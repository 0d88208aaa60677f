/*
 * Declares an empty class in the theming namespace with no members.
 */
namespace CP_ChartAnalysis.UI.Theming
{
    public class DummyTheming
    {
    }
}
