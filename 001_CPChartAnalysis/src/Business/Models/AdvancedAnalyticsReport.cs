/*
 * Data carriers for one analysis pass. AdvancedAnalyticsReport gathers the current indicator
 * values, their history series, ball markers, a matched historical five-issue window, detected
 * patterns, synergy results and log text. AxialSynergy and AxialPattern describe the single
 * results that the report holds in its lists. Nothing here calculates anything except
 * IsThresholdReached. Every collection starts initialized, so a new report can be filled or read
 * without null checks on its lists.
 */
using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Models
{
    public class AdvancedAnalyticsReport
    {
        public DateTime AnalysisTime { get; set; }
        public string IssueNumber { get; set; } = string.Empty; // 当前正在分析的最新期号
        
        // 预警数值
        public float JingWu7Value { get; set; }
        public float Jing27Value { get; set; }
        public int OptimalAnchorIndex { get; set; } // (1-7)
        public double AnchorStabilityScore { get; set; } // 锚点稳定度 (-1.0~1.0)
        public float GWeaponSpeedValue { get; set; } // G-Weapon Speed (Volatility Energy)
        /// <summary>
        /// This is worked out from GWeaponSpeedValue on every read and is never stored: 369.9 gives
        /// false, while 370 and above give true.
        /// </summary>
        public bool IsThresholdReached => GWeaponSpeedValue >= 370;
        public float AggressionLevel { get; set; } // Aggression Mode Level (0.0 - 1.0)

        // 历史序列
        public List<float> JingWu7History { get; set; } = new();
        public List<float> Jing27History { get; set; } = new();
        public List<int> HighPointIndices { get; set; } = new(); // 高能落点 (Rank 1/2)
        /// <summary>
        /// Each int key maps to one BallType; assigning to a key that already exists replaces its
        /// marker.
        /// </summary>
        public Dictionary<int, BallType> BallMarkers { get; set; } = new();

        // 💎 历史回溯匹配
        public List<int> CurrentTrend { get; set; } = new(); // 最近5期
        /// <summary>
        /// This list is compared against CurrentTrend, and HistoricalMarkers against
        /// CurrentMarkers; the class does not check that either pair has equal length.
        /// </summary>
        public List<int> HistoricalTrend { get; set; } = new(); // 历史匹配那5期
        public List<BallType> CurrentMarkers { get; set; } = new(); // 最近5期球位信息
        public List<BallType> HistoricalMarkers { get; set; } = new(); // 历史匹配那5期球位信息
        public string MatchedHistoryIssue { get; set; } = string.Empty; // 匹配到的历史期号

        // 💎 模式列表 (方块、角度、斜向等)
        public List<AxialPattern> AxialPatterns { get; set; } = new();
        public List<AxialSynergy> AxialSynergies { get; set; } = new(); // 💎 因子协同结果
        public List<string> LogMessages { get; set; } = new();
    }

    /// <summary>
    /// 因子协同预测结果
    /// </summary>
    public class AxialSynergy
    {
        public int PredictedValue { get; set; } // 💎 明确预测数值
        /// <summary>
        /// This uses a 0~1 scale, while AxialPattern.Confidence and HitRate use 0-100, so convert
        /// one before comparing them.
        /// </summary>
        public double CombinedConfidence { get; set; } // 协同强度 (0~1)
        public List<string> RuleNames { get; set; } = new(); // 参与协同的规则名
        public string StrengthLevel { get; set; } = string.Empty; // 超强/加强/普通
        public string Description { get; set; } = string.Empty;
    }


    /// <summary>
    /// 轴心模式 (因子识别引擎输出)
    /// </summary>
    public class AxialPattern
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string RuleType { get; set; } = string.Empty; // "块", "角度", "斜向"
        public string MetricName { get; set; } = string.Empty; // "VC Sum", "VC Diff"
        public double Confidence { get; set; } // 规律置信度 (0-100)
        public double HitRate { get; set; } // 历史命中率 (0-100)
        public bool IsHistorical { get; set; } // 是否为历史极佳规律
        /// <summary>
        /// Stored as a double even though AxialSynergy.PredictedValue is an int, so a caller that
        /// needs a whole number must round it.
        /// </summary>
        public double NextPredictedValue { get; set; }
        public bool IsSelected { get; set; }
        
        // UI 展示属性
        public string Color { get; set; } = "#00FFFF"; // 默认青色
        public string Icon { get; set; } = "🎯";

        // 锚点描述，用于 UI 展示
        public string AnchorDescription { get; set; } = "全景"; 
        public string SourceIssueNumber { get; set; } = string.Empty; // 该规律触发的期号
        public int TargetBallIndex { get; set; } // 2, 3, 4...
    }
}
