/*
 * Both static helpers return their input string unchanged, so callers get back the same reference.
 */
namespace CP_ChartAnalysis
{
    public class IssueNumberFormatter
    {
        public static string ToFriendlyIssueFormat(string raw) => raw;
        public static string ExtractIssueFromUnified(string unified) => unified;
    }
}
