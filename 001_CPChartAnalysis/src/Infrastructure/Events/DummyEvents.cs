/*
 * Declares an empty class in the events namespace with no members.
 */
namespace CP_ChartAnalysis.Infrastructure.Events
{
    public class DummyEvents
    {
    }
}
