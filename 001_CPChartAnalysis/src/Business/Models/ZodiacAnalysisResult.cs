using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 生肖特征数据模型
    /// 用于存储生肖分析中的各维度特征数据
    /// </summary>
    [Serializable]
    public class ZodiacFeature
    {
        /// <summary>
        /// 生肖名称
        /// </summary>
        public string ZodiacName { get; set; } = string.Empty;

        /// <summary>
        /// 号码频率权重（基于近期出现频率计算）
        /// </summary>
        public double FrequencyWeight { get; set; }

        /// <summary>
        /// 趋势权重（基于近期走势计算）
        /// </summary>
        public double TrendWeight { get; set; }

        /// <summary>
        /// 遗漏权重（基于遗漏值计算）
        /// </summary>
        public double MissingWeight { get; set; }

        /// <summary>
        /// 组合权重（基于与其他生肖的组合情况）
        /// </summary>
        public double CombinationWeight { get; set; }

        /// <summary>
        /// 历史相关性（与其他生肖的历史相关性）
        /// </summary>
        public Dictionary<string, double> Correlations { get; set; } = new();

        /// <summary>
        /// 热度评分（综合热度评估）
        /// </summary>
        public double HotColdScore { get; set; }

        /// <summary>
        /// 稳定性评分（数据稳定性评估）
        /// </summary>
        public double StabilityScore { get; set; }
    }

    /// <summary>
    /// 生肖分析结果模型
    /// 用于存储生肖分析的最终结果
    /// </summary>
    [Serializable]
    public class ZodiacAnalysisResult
    {
        /// <summary>
        /// 生肖名称
        /// </summary>
        public string ZodiacName { get; set; } = string.Empty;

        /// <summary>
        /// 综合评分（0-100）
        /// </summary>
        public double OverallScore { get; set; }

        /// <summary>
        /// 置信度（0-1）
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// 分析时间
        /// </summary>
        public DateTime AnalysisTime { get; set; }

        /// <summary>
        /// 分析原因/推荐理由
        /// </summary>
        public string AnalysisReason { get; set; } = string.Empty;

        /// <summary>
        /// 支持该生肖的各项特征评分
        /// </summary>
        public List<string> SupportingFeatures { get; set; } = new List<string>();

        /// <summary>
        /// AnalysisTime is set at construction, so a deserialized instance keeps the stored time
        /// only if the serializer overwrites the property afterwards.
        /// </summary>
        public ZodiacAnalysisResult()
        {
            AnalysisTime = DateTime.Now;
        }
    }

    /// <summary>
    /// 生肖特征配置
    /// 用于控制生肖分析的参数设置
    /// </summary>
    [Serializable]
    public class ZodiacFeatureConfig
    {
        /// <summary>
        /// 分析周期（天数）
        /// </summary>
        public int AnalysisPeriod { get; set; }

        /// <summary>
        /// 热度阈值
        /// </summary>
        public double HotThreshold { get; set; }

        /// <summary>
        /// 冷度阈值
        /// </summary>
        public double ColdThreshold { get; set; }

        /// <summary>
        /// 是否启用自适应权重
        /// </summary>
        public bool EnableAdaptiveWeights { get; set; }

        /// <summary>
        /// 特征权重配置
        /// </summary>
        public Dictionary<string, double> FeatureWeights { get; set; } = new Dictionary<string, double>
        {
            { "Frequency", 0.3 },
            { "Trend", 0.25 },
            { "Missing", 0.20 },
            { "Combination", 0.15 },
            { "Stability", 0.10 }
        };

        /// <summary>
        /// These defaults are set in the constructor, so an instance built with new always starts
        /// from them. The default FeatureWeights sum to 1.0 (0.3+0.25+0.20+0.15+0.10), and keeping
        /// that sum matters if scores are combined as a weighted average.
        /// </summary>
        public ZodiacFeatureConfig()
        {
            AnalysisPeriod = 30;
            HotThreshold = 0.7;
            ColdThreshold = 0.3;
            EnableAdaptiveWeights = true;
        }
    }
}
