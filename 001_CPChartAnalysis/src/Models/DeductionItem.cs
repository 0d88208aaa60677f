/*
 * Holds one displayed token of a forecast, such as a zodiac or number, with hit, miss and
 * cut-exclusion flags for bindings.
 */
namespace CP_ChartAnalysis.Models
{
    public class DeductionItem
    {
        public string Value { get; set; } = string.Empty;
        public bool IsHit { get; set; } = false;
        public bool IsMissed { get; set; } = false;
        public bool IsCutExcluded { get; set; } = false;

        /// <summary>兼容 WPF 转换器：命中判定</summary>
        public bool ShowHit => IsHit;

        /// <summary>兼容 WPF 转换器：未中判定</summary>
        public bool ShowMiss => IsMissed;

    }
}
