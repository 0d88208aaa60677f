using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 回测配置
    /// </summary>
    [Serializable]
    public class BacktestConfiguration
    {
        /// <summary>
        /// 配置名称
        /// </summary>
        public string ConfigName { get; set; } = string.Empty;

        /// <summary>
        /// 回测期数
        /// </summary>
        public int BacktestPeriods { get; set; }

        /// <summary>
        /// 特征配置
        /// </summary>
        public ZodiacFeatureConfig FeatureConfig { get; set; } = new ZodiacFeatureConfig();

        /// <summary>
        /// 数据过滤条件
        /// </summary>
        public List<string> DataFilters { get; set; } = new List<string>();

        /// <summary>
        /// 彩种类型
        /// </summary>
        public string LotteryType { get; set; } = string.Empty;

        /// <summary>
        /// 开始日期
        /// </summary>
        public DateTime? StartDate { get; set; }

        /// <summary>
        /// 结束日期
        /// </summary>
        public DateTime? EndDate { get; set; }

        /// <summary>
        /// 是否启用在线学习
        /// </summary>
        public bool EnableAdaptiveLearning { get; set; } = true;
    }

    /// <summary>
    /// 回测结果
    /// </summary>
    [Serializable]
    public class BacktestResult
    {
        /// <summary>
        /// 配置名称
        /// </summary>
        public string ConfigName { get; set; } = string.Empty;

        /// <summary>
        /// 总回测期数
        /// </summary>
        public int TotalPeriods { get; set; }

        /// <summary>
        /// 预测正确期数
        /// </summary>
        public int CorrectPredictions { get; set; }

        /// <summary>
        /// 总体准确率
        /// </summary>
        public double Accuracy { get; set; }

        /// <summary>
        /// 精确率（生肖级别）
        /// </summary>
        public double Precision { get; set; }

        /// <summary>
        /// 召回率
        /// </summary>
        public double Recall { get; set; }

        /// <summary>
        /// F1分数
        /// </summary>
        public double F1Score { get; set; }

        /// <summary>
        /// 稳定性系数
        /// </summary>
        public double StabilityCoefficient { get; set; }

        /// <summary>
        /// 回测执行时间
        /// </summary>
        public TimeSpan ExecutionTime { get; set; }

        /// <summary>
        /// 详细期间结果
        /// </summary>
        public List<PeriodBacktestResult> PeriodResults { get; set; } = new List<PeriodBacktestResult>();

        /// <summary>
        /// 特征重要性排序
        /// </summary>
        public Dictionary<string, double> FeatureImportance { get; set; } = new Dictionary<string, double>();

        /// <summary>
        /// 回测时间
        /// </summary>
        public DateTime BacktestTime { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 单期回测结果
    /// </summary>
    [Serializable]
    public class PeriodBacktestResult
    {
        /// <summary>
        /// 开奖期号
        /// </summary>
        public int IssueNumber { get; set; }

        /// <summary>
        /// 开奖日期
        /// </summary>
        public DateTime DrawDate { get; set; }

        /// <summary>
        /// 实际开奖生肖
        /// </summary>
        public List<string> ActualZodiacs { get; set; } = new List<string>();

        /// <summary>
        /// 预测生肖
        /// </summary>
        public List<string> PredictedZodiacs { get; set; } = new List<string>();

        /// <summary>
        /// 命中数量
        /// </summary>
        public int CorrectCount { get; set; }

        /// <summary>
        /// 是否预测正确
        /// </summary>
        public bool IsPredictionCorrect { get; set; }

        /// <summary>
        /// 预测置信度
        /// </summary>
        public double PredictionConfidence { get; set; }

        /// <summary>
        /// 特征评分明细
        /// </summary>
        public Dictionary<string, double> FeatureScores { get; set; } = new Dictionary<string, double>();
    }

    /// <summary>
    /// 学习进度信息
    /// </summary>
    [Serializable]
    public class LearningProgress
    {
        /// <summary>
        /// 学习轮次
        /// </summary>
        public int LearningIterations { get; set; }

        /// <summary>
        /// 初始准确率
        /// </summary>
        public double InitialAccuracy { get; set; }

        /// <summary>
        /// 当前准确率
        /// </summary>
        public double CurrentAccuracy { get; set; }

        /// <summary>
        /// 准确率提升
        /// </summary>
        public double AccuracyImprovement { get; set; }

        /// <summary>
        /// 错误率降低
        /// </summary>
        public double ErrorRateReduction { get; set; }

        /// <summary>
        /// 收敛速度
        /// </summary>
        public double ConvergenceSpeed { get; set; }

        /// <summary>
        /// 优化的权重配置
        /// </summary>
        public Dictionary<string, double> OptimizedWeights { get; set; } = new Dictionary<string, double>();

        /// <summary>
        /// 学习历史快照
        /// </summary>
        public List<LearningSnapshot> Snapshots { get; set; } = new List<LearningSnapshot>();
    }

    /// <summary>
    /// 学习快照
    /// </summary>
    [Serializable]
    public class LearningSnapshot
    {
        /// <summary>
        /// 快照时间
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// 学习轮次
        /// </summary>
        public int Iteration { get; set; }

        /// <summary>
        /// 准确率
        /// </summary>
        public double Accuracy { get; set; }

        /// <summary>
        /// 权重配置
        /// </summary>
        public Dictionary<string, double> Weights { get; set; } = new Dictionary<string, double>();
    }

    /// <summary>
    /// 评估指标数据
    /// </summary>
    [Serializable]
    public class EvaluationMetrics
    {
        /// <summary>
        /// 总体准确率
        /// </summary>
        public double OverallAccuracy { get; set; }

        /// <summary>
        /// 准确率趋势（最近N期的趋势）
        /// </summary>
        public double AccuracyTrend { get; set; }

        /// <summary>
        /// 预测稳定性（变异系数）
        /// </summary>
        public double PredictionStability { get; set; }

        /// <summary>
        /// 错误率
        /// </summary>
        public double ErrorRate { get; set; }

        /// <summary>
        /// 平均置信度
        /// </summary>
        public double AverageConfidence { get; set; }

        /// <summary>
        /// 特定生肖准确率
        /// </summary>
        public Dictionary<string, double> ZodiacSpecificAccuracy { get; set; } = new Dictionary<string, double>();

        /// <summary>
        /// 预测偏差分布
        /// </summary>
        public double ConfidenceCalibration { get; set; }

        /// <summary>
        /// 历史趋势数据
        /// </summary>
        public List<MetricTrendPoint> AccuracyHistory { get; set; } = new List<MetricTrendPoint>();
    }

    /// <summary>
    /// 指标趋势点
    /// </summary>
    [Serializable]
    public class MetricTrendPoint
    {
        /// <summary>
        /// 时间点
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// 指标值
        /// </summary>
        public double Value { get; set; }

        /// <summary>
        /// 期号
        /// </summary>
        public int Period { get; set; }
    }

    /// <summary>
    /// 配置模板
    /// </summary>
    [Serializable]
    public class ConfigTemplate
    {
        /// <summary>
        /// 模板名称
        /// </summary>
        public string TemplateName { get; set; } = string.Empty;

        /// <summary>
        /// 模板描述
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// 配置内容
        /// </summary>
        public BacktestConfiguration Configuration { get; set; } = new BacktestConfiguration();

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// 最后使用时间
        /// </summary>
        public DateTime? LastUsed { get; set; }

        /// <summary>
        /// 使用次数
        /// </summary>
        public int UsageCount { get; set; }
    }

    /// <summary>
    /// 三层反思闭环预测引擎的完整思考日志
    /// 记录系统第一层快速预测 -> 第二层反思审计 -> 第三层自动校准 的全链路决策轨迹
    /// </summary>
    public class ReflectionResult
    {
        /// <summary>
        /// 各层校准后的动态权重字典 
        /// (Key: 层名, Value: 权重)
        /// </summary>
        public System.Collections.Generic.Dictionary<string, double> DimensionWeights { get; set; } = new()
        {
            { "Probability", 0.6 },
            { "Omission", 0.2 },
            { "Heat", 0.2 }
        };

        /// <summary>
        /// 系统的总体置信度 (第三层决策过程中的全局声量)
        /// </summary>
        public double GlobalConfidence { get; set; } = 0.5;

        /// <summary>
        /// 当前诊断出的游资状态 (Stable / Warming / Attacking / Exhaustion / TrapWarming / TrapBreaking)
        /// </summary>
        public string GameState { get; set; } = "Stable";

        /// <summary>
        /// 灵魂游资模式 (None / Perfect Code / RangeMatch)
        /// </summary>
        public string SoulMode { get; set; } = "None";

        /// <summary>
        /// 灵魂游资预测生肖
        /// </summary>
        public string SoulZodiac { get; set; } = string.Empty;

        /// <summary>
        /// 灵魂游资预测号码 (如范围匹配共振码)
        /// </summary>
        public string SoulCode { get; set; } = string.Empty;

        /// <summary>
        /// 灵魂游资置信度
        /// </summary>
        public double SoulConfidence { get; set; }

        /// <summary>
        /// 反思引擎诊断出的逻辑死点
        /// </summary>
        public System.Collections.Generic.List<string> LogicDeadPoints { get; set; } = new();

        /// <summary>
        /// 本期已衰减的冲突能量
        /// </summary>
        public double ConflictEnergyDecay { get; set; } = 1.0;

        /// <summary>
        /// 调度系统触发的自愈指令描述
        /// </summary>
        public string SelfHealingAction { get; set; } = string.Empty;

        /// <summary>
        /// 思考摘要说明 (自然语言展示给排盘/路单页面)
        /// </summary>
        public string Summary { get; set; } = string.Empty;

        /// <summary>
        /// 思考日志生成时间
        /// </summary>
        public DateTime ReflectionTime { get; set; } = DateTime.Now;
    }
    /// <summary>
    /// 生肖热度榜思考引擎运行结果快照
    /// </summary>
    public sealed class ZodiacThinkTankResult
    {
        /// <summary>本次引擎计算出的目标生肖（如："马"、"猴"、"蛇"、"虎"、"兔"等）</summary>
        public string Zodiac { get; set; } = string.Empty;

        /// <summary>推荐总得分</summary>
        public double TotalScore { get; set; }

        /// <summary>引擎校准后的最终置信度（0.0-1.0）</summary>
        public double Confidence { get; set; }

        /// <summary>推荐级别</summary>
        public string RecommendationLevel { get; set; } = "普通";

        /// <summary>详细推荐描述</summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>各算法因子的评分贡献明细（包含加成项与减分项）</summary>
        public List<ZodiacThinkTankContribution> Contributions { get; set; } = new();
    }

    /// <summary>
    /// 单个算法或气场因子的命中情况、正向/负向加权评分贡献详情记录
    /// </summary>
    public sealed class ZodiacThinkTankContribution
    {
        /// <summary>该因子的评分：正数表示加分命中，负数表示减分/凶煞冲克警告</summary>
        public double Score { get; set; }

        /// <summary>命中算法或要素名称</summary>
        public string AlgorithmName { get; set; } = string.Empty;

        /// <summary>气场诊断深度洞察详情</summary>
        public string Insight { get; set; } = string.Empty;
    }
}
