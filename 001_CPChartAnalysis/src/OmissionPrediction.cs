/*
 * A plain result record for one number's omission statistics, with a one-line text summary.
 */
namespace CP_ChartAnalysis
{
    public class OmissionPrediction
    {
        public string Number { get; set; } = string.Empty;
        public int CurrentOmission { get; set; }
        public double AverageOmission { get; set; }
        public int MaxOmission { get; set; }
        public string Status { get; set; } = string.Empty;
        public double Probability { get; set; }
        public string Suggestion { get; set; } = string.Empty;
        /// <summary>
        /// Probability uses P0, so 0.257 prints as 26% (spacing follows the current culture), and
        /// AverageOmission shows two decimals.
        /// </summary>
        public override string ToString() => $"{Number}: {Status} (当前遗漏{CurrentOmission}, 平均{AverageOmission:F2}, 最大{MaxOmission}, 概率{Probability:P0})";
    }
}
