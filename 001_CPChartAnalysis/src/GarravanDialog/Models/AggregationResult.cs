using CP_ChartAnalysis.GarravanDialog.Models;
using System.Collections.Generic;

namespace CP_ChartAnalysis.GarravanDialog.Models
{
    /// <summary>
    /// 单对象统筹结果
    /// </summary>
    public class AggregationResult
    {
        /// <summary>
        /// 生肖ID
        /// </summary>
        public int ZodiacId { get; set; }

        /// <summary>
        /// 生肖名称
        /// </summary>
        public string ZodiacName { get; set; } = string.Empty;

        /// <summary>
        /// 生肖Emoji
        /// </summary>
        public string ZodiacEmoji { get; set; } = string.Empty;

        /// <summary>
        /// 聚合分数
        /// </summary>
        public double Score { get; set; }

        /// <summary>
        /// 累计聚合分数
        /// </summary>
        public double TotalScore => Score;

        /// <summary>
        /// 获得的总投票数
        /// </summary>
        public int VoteCount { get; set; }

        /// <summary>
        /// 模型置信度
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// 热度得分
        /// </summary>
        public double HotnessScore { get; set; }

        /// <summary>
        /// 稳定性得分
        /// </summary>
        public double StabilityScore { get; set; }

        /// <summary>
        /// 总结来源名称
        /// </summary>
        public string SourceName { get; set; } = string.Empty;

        /// <summary>
        /// 核心证据说明
        /// </summary>
        public string SupportingEvidence { get; set; } = string.Empty;

        /// <summary>
        /// 支持该结果的公式
        /// </summary>
        public List<FormulaAnalysisResult> SupportingFormulas { get; set; } = new();

        /// <summary>
        /// 算法版本标识
        /// </summary>
        public string AlgorithmVersion { get; set; } = "V3.0 (Clean)";

        /// <summary>
        /// 推荐模型简名
        /// </summary>
        public string RecommendationModel { get; set; } = "Elite Weighted";

        /// <summary>
        /// 目标预测期号
        /// </summary>
        public string TargetPeriod { get; set; } = "--";

        /// <summary>
        /// 连中记录
        /// </summary>
        public List<PeriodPrediction> RecentHits { get; set; } = new();
        
        /// <summary>
        /// 一维透视详尽描述（备用呈现）
        /// </summary>
        public string FlatZodiacDescription { get; set; } = string.Empty;
        
        /// <summary>
        /// 投票分布矩阵
        /// </summary>
        public Dictionary<string, int> VoteDistribution { get; set; } = new();
    }
}
