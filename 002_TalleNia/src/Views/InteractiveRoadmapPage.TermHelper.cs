/*
 * Pairs a string with a true flag, returning the value itself unchanged.
 */
namespace TalleNia.Views;

public partial class InteractiveRoadmapPage : ContentPage
{
    private sealed partial class RoadmapContext
    {
        internal sealed partial class TermHelper
        {
            /// <summary>
            /// No check is made: any input, null or empty included, comes back flagged true.
            /// </summary>
            private static (string, bool) AsValid(string value)
            {
                return (value, true);
            }
        }
    }
}
