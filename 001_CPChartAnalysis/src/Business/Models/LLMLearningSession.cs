using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// LLM学习会话信息
    /// </summary>
    [Serializable]
    public class LLMLearningSession
    {
        /// <summary>
        /// 会话ID
        /// </summary>
        public string SessionId { get; set; } = string.Empty;

        /// <summary>
        /// 学习开始时间
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// 学习结束时间
        /// </summary>
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// 学习阶段
        /// </summary>
        public LearningStage CurrentStage { get; set; }

        /// <summary>
        /// 累计预测次数
        /// </summary>
        public int TotalPredictions { get; set; }

        /// <summary>
        /// 累计命中次数
        /// </summary>
        public int TotalHits { get; set; }

        /// <summary>
        /// 命中率
        /// </summary>
        public double HitRate => TotalPredictions > 0 ? (double)TotalHits / TotalPredictions * 100 : 0;

        /// <summary>
        /// 各数据源的学习指标
        /// </summary>
        public Dictionary<string, SourceLearningMetrics> SourceMetrics { get; set; } = [];

        /// <summary>
        /// 参与预测的数据源名称列表
        /// </summary>
        public List<string> SourceNames { get; set; } = [];

        /// <summary>
        /// 学习迭代记录
        /// </summary>
        public List<LearningIteration> Iterations { get; set; } = [];

        /// <summary>
        /// 待开奖评估的各数据源预测（按数据源名称）
        /// </summary>
        public Dictionary<string, SourcePrediction> PendingPredictions { get; set; } = [];

        /// <summary>
        /// 会话总耗时
        /// </summary>
        public TimeSpan TotalLearningTime => (EndTime ?? DateTime.Now) - StartTime;
    }

    /// <summary>
    /// 数据源学习指标
    /// </summary>
    [Serializable]
    public class SourceLearningMetrics
    {
        /// <summary>
        /// 数据源名称
        /// </summary>
        public string SourceName { get; set; } = string.Empty;

        /// <summary>
        /// 累计预测次数
        /// </summary>
        public int TotalPredictions { get; set; }

        /// <summary>
        /// 累计命中次数
        /// </summary>
        public int TotalHits { get; set; }

        /// <summary>
        /// 累计命中率
        /// </summary>
        public double HitRate => TotalPredictions > 0 ? (double)TotalHits / TotalPredictions * 100 : 0;

        /// <summary>
        /// 当前权重
        /// </summary>
        public double CurrentWeight { get; set; } = 1.0;

        /// <summary>
        /// 最优权重
        /// </summary>
        public double BestWeight { get; set; } = 1.0;

        /// <summary>
        /// 权重变化历史
        /// </summary>
        public List<double> WeightHistory { get; set; } = [];

        /// <summary>
        /// 命中率变化历史
        /// </summary>
        public List<double> HitRateHistory { get; set; } = [];

        /// <summary>
        /// 最佳命中率
        /// </summary>
        public double BestHitRate { get; set; }

        /// <summary>
        /// 当前连续预测次数
        /// </summary>
        public int CurrentStreak { get; set; }

        /// <summary>
        /// 最大连续预测次数
        /// </summary>
        public int MaxStreak { get; set; }

        /// <summary>
        /// 最后预测时间
        /// </summary>
        public DateTime LastPredictionTime { get; set; }
    }

    /// <summary>
    /// 学习迭代记录 - 记录每次预测验证的学习成果
    /// </summary>
    [Serializable]
    public class LearningIteration
    {
        /// <summary>
        /// 迭代编号
        /// </summary>
        public int IterationNumber { get; set; }

        /// <summary>
        /// 期号
        /// </summary>
        public string IssueNumber { get; set; } = string.Empty;

        /// <summary>
        /// 迭代时间
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// 实际特码
        /// </summary>
        public int ActualSpecialCode { get; set; }

        /// <summary>
        /// 实际生肖
        /// </summary>
        public string ActualZodiac { get; set; } = string.Empty;

        /// <summary>
        /// 该次预测的命中数
        /// </summary>
        public int HitCount { get; set; }

        /// <summary>
        /// 整体命中率
        /// </summary>
        public double OverallHitRate { get; set; }

        /// <summary>
        /// 各数据源的预测结果详情
        /// </summary>
        public List<SourcePrediction> Predictions { get; set; } = [];

        /// <summary>
        /// 学习过程中的关键发现
        /// </summary>
        public string LearningInsights { get; set; } = string.Empty;

        /// <summary>
        /// 权重调整记录
        /// </summary>
        public Dictionary<string, double> WeightAdjustments { get; set; } = [];

        /// <summary>
        /// 深度学习评分 (0-100)
        /// </summary>
        public double DepthScore { get; set; }
    }

    /// <summary>
    /// 单个数据源的预测结果
    /// </summary>
    [Serializable]
    public class SourcePrediction
    {
        /// <summary>
        /// 数据源名称
        /// </summary>
        public string SourceName { get; set; } = string.Empty;

        /// <summary>
        /// 预测号码列表
        /// </summary>
        public List<int> RecommendedNumbers { get; set; } = [];

        /// <summary>
        /// 预测生肖列表
        /// </summary>
        public List<string> RecommendedZodiacs { get; set; } = [];

        /// <summary>
        /// 置信度
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// 是否命中
        /// </summary>
        public bool IsHit { get; set; }

        /// <summary>
        /// 命中类型 (Zodiac/Number/NoHit)
        /// </summary>
        public string HitType { get; set; } = string.Empty;

        /// <summary>
        /// 使用的权重
        /// </summary>
        public double AppliedWeight { get; set; }

        /// <summary>
        /// 预测耗时(毫秒)
        /// </summary>
        public long LatencyMs { get; set; }
    }

    /// <summary>
    /// LLM自学习持久化数据
    /// </summary>
    [Serializable]
    public class LLMSelfLearningData
    {
        /// <summary>
        /// 数据版本
        /// </summary>
        public string Version { get; set; } = "1.1";

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedTime { get; set; } = DateTime.Now;

        /// <summary>
        /// 最后更新时间
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.Now;

        /// <summary>
        /// 当前学习会话（未保存到快照时的数据）
        /// </summary>
        public LLMLearningSession? CurrentSession { get; set; }

        /// <summary>
        /// 历史学习会话（已完成的快照）
        /// </summary>
        public List<LLMLearningSession> HistoricalSessions { get; set; } = [];

        /// <summary>
        /// 全局学习统计
        /// </summary>
        public LearningStatistics Statistics { get; set; } = new();

        /// <summary>
        /// 学习到的有效模式
        /// </summary>
        public List<LearningPattern> DiscoveredPatterns { get; set; } = [];

        /// <summary>
        /// 快照数量
        /// </summary>
        public int SnapshotCount { get; set; }

        /// <summary>
        /// 快照历史（版本序列）
        /// </summary>
        public List<string> SnapshotHistory { get; set; } = [];
    }

    /// <summary>
    /// 全局学习统计
    /// </summary>
    [Serializable]
    public class LearningStatistics
    {
        /// <summary>
        /// 总学习会话数
        /// </summary>
        public int TotalSessions { get; set; }

        /// <summary>
        /// 总迭代次数
        /// </summary>
        public int TotalIterations { get; set; }

        /// <summary>
        /// 总预测次数
        /// </summary>
        public int TotalPredictions { get; set; }

        /// <summary>
        /// 总命中次数
        /// </summary>
        public int TotalHits { get; set; }

        /// <summary>
        /// 总体命中率
        /// </summary>
        public double OverallHitRate => TotalPredictions > 0 ? (double)TotalHits / TotalPredictions * 100 : 0;

        /// <summary>
        /// 总学习耗时
        /// </summary>
        public TimeSpan TotalLearningDuration { get; set; }

        /// <summary>
        /// 最佳会话命中率
        /// </summary>
        public double BestSessionHitRate { get; set; }

        /// <summary>
        /// 平均命中率
        /// </summary>
        public double AverageHitRate { get; set; }

        /// <summary>
        /// 最佳会话ID
        /// </summary>
        public string BestSessionId { get; set; } = string.Empty;

        /// <summary>
        /// 各数据源的综合统计
        /// </summary>
        public Dictionary<string, SourceStatistics> SourceStatistics { get; set; } = [];

        /// <summary>
        /// 数据源权重映射
        /// </summary>
        public Dictionary<string, double> SourceWeights { get; set; } = [];

        /// <summary>
        /// 当前版本
        /// </summary>
        public string CurrentVersion { get; set; } = "1.0";

        /// <summary>
        /// 上次进化原因
        /// </summary>
        public string LastEvolveReason { get; set; } = string.Empty;

        /// <summary>
        /// 平均深度评分
        /// </summary>
        public double AverageDepthScore { get; set; }

        /// <summary>
        /// 异常检测标记
        /// </summary>
        public bool IsAnomaly { get; set; }

        /// <summary>
        /// 快照数量
        /// </summary>
        public int SnapshotCount { get; set; }
    }

    /// <summary>
    /// 数据源综合统计
    /// </summary>
    [Serializable]
    public class SourceStatistics
    {
        /// <summary>
        /// 数据源名称
        /// </summary>
        public string SourceName { get; set; } = string.Empty;

        /// <summary>
        /// 累计预测次数
        /// </summary>
        public int TotalPredictions { get; set; }

        /// <summary>
        /// 累计命中次数
        /// </summary>
        public int TotalHits { get; set; }

        /// <summary>
        /// 命中率
        /// </summary>
        public double HitRate => TotalPredictions > 0 ? (double)TotalHits / TotalPredictions * 100 : 0;

        /// <summary>
        /// 平均权重
        /// </summary>
        public double AverageWeight { get; set; }

        /// <summary>
        /// 最佳连续命中次数
        /// </summary>
        public int BestStreak { get; set; }

        /// <summary>
        /// 首次预测时间
        /// </summary>
        public DateTime FirstPredictionTime { get; set; }

        /// <summary>
        /// 最后预测时间
        /// </summary>
        public DateTime LastPredictionTime { get; set; }
    }

    /// <summary>
    /// 学习到的模式
    /// </summary>
    [Serializable]
    public class LearningPattern
    {
        /// <summary>
        /// 模式ID
        /// </summary>
        public string PatternId { get; set; } = string.Empty;

        /// <summary>
        /// 模式类型
        /// </summary>
        public string PatternType { get; set; } = string.Empty;

        /// <summary>
        /// 模式描述
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// 置信度
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// 发现时间
        /// </summary>
        public DateTime DiscoveredTime { get; set; }

        /// <summary>
        /// 最后验证时间
        /// </summary>
        public DateTime LastValidatedTime { get; set; }

        /// <summary>
        /// 相关数据源
        /// </summary>
        public List<string> RelatedSources { get; set; } = [];

        /// <summary>
        /// 观察次数
        /// </summary>
        public int ObservationCount { get; set; }
    }
}
