using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 关联规则
    /// </summary>
    public class AprioriRule
    {
        /// <summary>
        /// 前件 (Antecedent)
        /// </summary>
        public List<string> Antecedent { get; set; } = new();

        /// <summary>
        /// 后件 (Consequent)
        /// </summary>
        public List<string> Consequent { get; set; } = new();

        /// <summary>
        /// 置信度 (Confidence)
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// 支持度 (Support)
        /// </summary>
        public double Support { get; set; }

        /// <summary>
        /// 格式化规则显示
        /// </summary>
        public string FormattedRule
        {
            get
            {
                return $"{string.Join("+", Antecedent)} ➡\uFE0F {string.Join("+", Consequent)}";
            }
        }

        /// <summary>
        /// 置信度百分比
        /// </summary>
        public string FormattedConfidence => (Confidence * 100).ToString("F1") + "%";

        /// <summary>
        /// 支持度百分比
        /// </summary>
        public string FormattedSupport => (Support * 100).ToString("F1") + "%";
    }
}
