/*
 * The outcome of a gap check, and whether the gap is a missing issue number or a missing date.
 */
namespace CP_ChartAnalysis.Business.Models.GapDetection
{
    public enum GapStatus { Success, Failed }

    public enum GapType { MissingIssue, MissingDate }
}
