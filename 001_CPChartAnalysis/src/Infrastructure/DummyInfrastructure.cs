/*
 * Declares an empty class in this namespace with no members or behavior.
 */
namespace CP_ChartAnalysis.Infrastructure
{
    public class DummyInfrastructure
    {
    }
}
