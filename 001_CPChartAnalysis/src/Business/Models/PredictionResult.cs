using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 预测推荐结果
    /// </summary>
    public class Recommendation
    {
        /// <summary>
        /// 推荐数字
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// 推荐分数
        /// </summary>
        public double Score { get; set; }

        /// <summary>
        /// 推荐理由
        /// </summary>
        public List<string> Reasons { get; set; } = new List<string>();

        /// <summary>
        /// 置信度评级
        /// </summary>
        public PredictionConfidence? Confidence { get; set; }

        /// <summary>
        /// 支持证据
        /// </summary>
        public List<Evidence> SupportingEvidence { get; set; } = new List<Evidence>();

        /// <summary>
        /// 生成时间
        /// </summary>
        public DateTime GeneratedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 预测置信度
    /// </summary>
    public class PredictionConfidence
    {
        /// <summary>
        /// 数字
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// 置信度等级（高/中/低）
        /// </summary>
        public string Level { get; set; } = string.Empty;

        /// <summary>
        /// 置信度分数（0-1）
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// 支持的因素
        /// </summary>
        public List<string> SupportingFactors { get; set; } = new List<string>();

        /// <summary>
        /// 风险因素
        /// </summary>
        public List<string> RiskFactors { get; set; } = new List<string>();
    }

    /// <summary>
    /// 预测证据
    /// </summary>
    public class Evidence
    {
        /// <summary>
        /// 证据类型
        /// </summary>
        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// 证据描述
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// 证据权重
        /// </summary>
        public double Weight { get; set; }

        /// <summary>
        /// 可视化辅助
        /// </summary>
        public string VisualAid { get; set; } = string.Empty;

        /// <summary>
        /// 收集时间
        /// </summary>
        public DateTime CollectedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 预测源
    /// </summary>
    public class PredictionSource
    {
        /// <summary>
        /// 源名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 预测的数字列表
        /// </summary>
        public List<int> Predictions { get; set; } = new List<int>();

        /// <summary>
        /// 源权重
        /// </summary>
        public double Weight { get; set; }

        /// <summary>
        /// 历史准确率
        /// </summary>
        public double HistoricalAccuracy { get; set; }

        /// <summary>
        /// 最后更新时间
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 时间序列模型
    /// </summary>
    public class TimeSeriesModel
    {
        /// <summary>
        /// 模型类型
        /// </summary>
        public string ModelType { get; set; } = string.Empty;

        /// <summary>
        /// 模型系数
        /// </summary>
        public double[] Coefficients { get; set; } = Array.Empty<double>();

        /// <summary>
        /// 预测窗口大小
        /// </summary>
        public int WindowSize { get; set; }

        /// <summary>
        /// 模型准确率
        /// </summary>
        public double Accuracy { get; set; }

        /// <summary>
        /// 训练时间
        /// </summary>
        public DateTime TrainedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 预测结果
    /// </summary>
    public class PredictionResult
    {
        /// <summary>
        /// 预测的生肖
        /// </summary>
        public string Zodiac { get; set; } = string.Empty;

        /// <summary>
        /// 预测概率
        /// </summary>
        public double Probability { get; set; }

        /// <summary>
        /// 推荐理由
        /// </summary>
        public string Reasoning { get; set; } = string.Empty;

        /// <summary>
        /// 支持度计数（有多少个命理源推荐此生肖）
        /// </summary>
        public int SupportCount { get; set; }

        /// <summary>
        /// 格式化的概率显示
        /// </summary>
        public string FormattedProbability => $"{(Probability * 100):F1}%";
    }

    /// <summary>
    /// 预测源表现记录
    /// </summary>
    public class SourcePerformance
    {
        /// <summary>
        /// 命理源名称
        /// </summary>
        public string SourceName { get; set; } = string.Empty;

        /// <summary>
        /// 预测源类型（Original/AI/Expert）
        /// </summary>
        public string SourceType { get; set; } = string.Empty;

        /// <summary>
        /// 近5期预测结果（true=命中，false=未命中）
        /// </summary>
        public System.Collections.Generic.List<bool> Recent5Results { get; set; } = new System.Collections.Generic.List<bool>();

        /// <summary>
        /// 近5期命中次数
        /// </summary>
        public int Recent5Hits { get; set; }

        /// <summary>
        /// 近5期预测总数
        /// </summary>
        public int Recent5Total { get; set; }

        /// <summary>
        /// 近5期命中率（百分比）
        /// </summary>
        public double Recent5HitRate => Recent5Total > 0 ? (double)Recent5Hits / Recent5Total * 100 : 0;

        /// <summary>
        /// 当前连中期数（正数=连中X期，负数=连错X期）
        /// </summary>
        public int CurrentStreak { get; set; }

        /// <summary>
        /// 历史最大连中期数
        /// </summary>
        public int MaxStreak { get; set; }

        /// <summary>
        /// 最优预测源评级
        /// </summary>
        public SourceRating Rating { get; set; }

        /// <summary>
        /// 命中轨迹（最近N期的命中数统计，如[1,0,1,0,0]）
        /// </summary>
        public System.Collections.Generic.List<int> HitTrajectory { get; set; } = new System.Collections.Generic.List<int>();

        /// <summary>
        /// 评级描述
        /// </summary>
        public string RatingDescription
        {
            // Rating is stored, not derived here. The percentage shown beside it is
            // Recent5HitRate, so a source rated Excellent still shows 0.0% when Recent5Total is 0.
            // Insufficient shows no rate at all.
            get
            {
                // Any enum value without its own arm, including values added to SourceRating
                // later, falls through to "未知" instead of throwing.
                return Rating switch
                {
                    SourceRating.Excellent => $"✨ 优秀 ({Recent5HitRate:F1}%)",
                    SourceRating.Good => $"👍 良好 ({Recent5HitRate:F1}%)",
                    SourceRating.Warning => $"⚠️ 警告 ({Recent5HitRate:F1}%)",
                    SourceRating.Poor => $"❌ 不佳 ({Recent5HitRate:F1}%)",
                    SourceRating.Insufficient => $"📊 不满足置信条件",
                    _ => "未知"
                };
            }
        }

        /// <summary>
        /// 连续命中状态描述
        /// </summary>
        public string StreakDescription
        {
            // Only positive streaks are described. A negative CurrentStreak (a run of misses) and
            // zero both give "未连中", so the miss count never shows here.
            get
            {
                // This check must come before the > 0 check, or streaks of 3 and up would lose the
                // 🔥 marker. For example, 4 gives "🔥 连中4期" and 2 gives "连中2期".
                if (CurrentStreak >= 3) return $"🔥 连中{CurrentStreak}期";
                if (CurrentStreak > 0) return $"连中{CurrentStreak}期";
                return "未连中";
            }
        }

        /// <summary>
        /// 是否为优质预测源
        /// </summary>
        public bool IsQualitySource => Rating == SourceRating.Excellent || Rating == SourceRating.Good;

        /// <summary>
        /// 是否需要优化
        /// </summary>
        public bool NeedsOptimization => Rating == SourceRating.Warning || Rating == SourceRating.Poor;

        /// <summary>
        /// 长期命中率（百分比）
        /// </summary>
        public double LongTermHitRate { get; set; }

        /// <summary>
        /// 游资感知背离度指数（近期胜率 - 长期胜率）
        /// </summary>
        public double DriftIndex => Recent5HitRate - LongTermHitRate;

        /// <summary>
        /// 是否处于冷却期（调整期）
        /// </summary>
        public bool IsDrifting => LongTermHitRate > 30.0 && DriftIndex < -20.0;
    }
}
