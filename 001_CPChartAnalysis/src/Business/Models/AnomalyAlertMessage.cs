/*
 * An alert payload that cannot change after construction: title, message, severity and optional
 * deep-analysis text are set once in the constructor, and every property is get-only.
 */
namespace CP_ChartAnalysis.Business.Models
{
    public class AnomalyAlertMessage
    {
        public string Title { get; }
        public string Message { get; }
        public SeverityLevel Level { get; }

        // 💎 deep analysis text
        public string DeepAnalysis { get; }

        /// <summary>
        /// When deepAnalysis is left out, it becomes an empty string.
        /// </summary>
        public AnomalyAlertMessage(string title, string message, SeverityLevel level, string deepAnalysis = "")
        {
            Title = title;
            Message = message;
            Level = level;
            DeepAnalysis = deepAnalysis;
        }
    }
}
