using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Models.AI
{
    /// <summary>
    /// 进化权重与模型更新包
    /// </summary>
    public class EvolutionPackage
    {
        /// <summary>
        /// 权重版本唯一标识
        /// </summary>
        public string VersionId { get; set; } = string.Empty;
        
        /// <summary>
        /// 全量权重集 (Key: FactorName)
        /// </summary>
        public Dictionary<string, double> Weights { get; set; } = new();

        /// <summary>
        /// 全球统计洞察或特殊规则
        /// </summary>
        public List<string> GlobalInsights { get; set; } = new();
        
        /// <summary>
        /// 发布时间 (UTC)
        /// </summary>
        public DateTime ReleaseUtc { get; set; }

        /// <summary>
        /// 签名校验
        /// </summary>
        public string PayloadHash { get; set; } = string.Empty;

        /// <summary>
        /// 预期准确率
        /// </summary>
        public double ExpectedAccuracy { get; set; }
    }
}
