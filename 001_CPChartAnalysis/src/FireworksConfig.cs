/*
 * Declares a configuration class with no members in the application's root namespace.
 */
namespace CP_ChartAnalysis
{
    public class FireworksConfig
    {
    }
}
