/*
 * Defines the data shapes for combining number recommendations from several sources.
 * NumberStatistics carries one number's tallies, scores, labels and per-source contributions, with
 * preformatted strings for grid columns. AggregatedRecommendation holds one source's recommended
 * numbers or zodiacs with its weight, confidence and recent hit history. PingxiaoDualSlot
 * describes one fixed zodiac recommendation slot and derives its recent hit rate, hit count and
 * longest hit streak from its history list. The scores are stored values; nothing here computes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Models
{
    /// <summary>
    /// 号码统计结果（多方汇总版）
    /// </summary>
    public class NumberStatistics
    {
        /// <summary>
        /// 号码 (1-49)
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// 被多少个来源推荐
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// 推荐占比 (Count / TotalSources * 100)
        /// </summary>
        public double Percentage { get; set; }

        /// <summary>
        /// 加权得分 (各来源 weight × confidence 之和)
        /// </summary>
        public double WeightedScore { get; set; }

        /// <summary>
        /// 平均置信度
        /// </summary>
        public double AverageConfidence { get; set; }

        /// <summary>
        /// 最终汇总得分
        /// </summary>
        public double FinalScore { get; set; }

        /// <summary>
        /// 逆势推荐（冷门号码被3方以上关注）
        /// </summary>
        public bool IsAnomalous { get; set; }

        /// <summary>
        /// Display labels for the number's zodiac, colour, element and road; they default to empty
        /// strings and are filled in by the caller.
        /// </summary>
        public string ZodiacName { get; set; } = string.Empty;

        public string ColorName { get; set; } = string.Empty;

        public string WuxingName { get; set; } = string.Empty;

        public string RoadName { get; set; } = string.Empty;

        /// <summary>
        /// 来源明细列表
        /// </summary>
        public List<SourceContribution> SourceDetails { get; set; }

        /// <summary>
        /// Gives SourceDetails an empty list, so callers can add contributions without a null
        /// check.
        /// </summary>
        public NumberStatistics()
        {
            SourceDetails = new List<SourceContribution>();
        }

        #region 显示属性 (DataGrid绑定)

        /// <summary>
        /// Two-digit display, so 7 shows as "07".
        /// </summary>
        public string DisplayNumber => Number.ToString("00");
        /// <summary>
        /// Percentage already holds a 0–100 value; 12.345 shows as "12.3%".
        /// </summary>
        public string DisplayPercentage => $"{Percentage:F1}%";
        public string DisplayWeightedScore => $"{WeightedScore:F2}";
        public string DisplayFinalScore => $"{FinalScore:F2}";
        /// <summary>
        /// The "P" format multiplies by 100 with no decimals, so 0.82 shows as 82 with the current
        /// culture's percent pattern.
        /// </summary>
        public string DisplayConfidence => $"{AverageConfidence:P0}";

        #endregion
    }

    /// <summary>
    /// 聚合推荐（单个来源模块输出的推荐）
    /// </summary>
    public class AggregatedRecommendation
    {
        /// <summary>
        /// 来源模块（0公式/1小程序/2终南神签/3万法金经/终合汇聚/特码汇聚）
        /// </summary>
        public string SourceModule { get; set; } = string.Empty;

        /// <summary>
        /// 推荐号码
        /// </summary>
        public List<int> RecommendedNumbers { get; set; } = new();

        /// <summary>
        /// 推荐生肖列表（用于分肖）
        /// </summary>
        public List<string> RecommendedZodiacs { get; set; } = new();

        /// <summary>
        /// 推荐说明
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// 信任度 0.0-1.0（决定是否进入统计）
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// 推荐时间
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// 来源标识
        /// </summary>
        public string SourceId { get; set; } = string.Empty;

        /// <summary>
        /// 推荐权重 (默认 1.0)
        /// </summary>
        public double Weight { get; set; } = 1.0;

        /// <summary>
        /// 开奖期号（如 2026096）
        /// </summary>
        public string Issue { get; set; } = string.Empty;

        /// <summary>
        /// 近期命中历史（true=命中 false=失误，HitHistory[0] 为最新一期）
        /// </summary>
        public List<bool> HitHistory { get; set; } = new();

        /// <summary>
        /// 原始推荐文本（模块内部解析前的原始文本）
        /// </summary>
        public string OriginalText { get; set; } = string.Empty;

        /// <summary>
        /// 转换后显示文本（号码升序，逗号分隔）
        /// </summary>
        public string RecommendedNumbers_Converted =>
            RecommendedNumbers != null && RecommendedNumbers.Any()
                ? string.Join(",", RecommendedNumbers.OrderBy(n => n).Select(n => n.ToString("00")))
                : string.Empty;

        /// <summary>
        /// 显示用来源名称（同 SourceModule）
        /// </summary>
        public string SourceName => SourceModule;

        /// <summary>
        /// Stamps Timestamp with the local time at construction; the Weight assignment repeats the
        /// property's initial value of 1.0.
        /// </summary>
        public AggregatedRecommendation()
        {
            Timestamp = DateTime.Now;
            Weight = 1.0;
        }
    }

    /// <summary>
    /// 评肖双位合格坑定义（每个 slot 对应一个固定推荐位）
    /// </summary>
    public class PingxiaoDualSlot
    {
        /// <summary>坑位名（System1/System2/AI2/BlackHorse/凤舞九天）— 用于 UI 展示</summary>
        public string SlotName { get; set; } = string.Empty;

        /// <summary>坑位 key（如 BlackHorse_System1 / BlackHorse_System2 / BlackHorse_Legacy）</summary>
        public string SourceModule { get; set; } = string.Empty;

        /// <summary>推荐生肖</summary>
        public string RecommendedZodiac { get; set; } = string.Empty;

        /// <summary>
        /// Per-slot scores with zero defaults; they are plain stored values set by the caller.
        /// </summary>
        public int SupportCount { get; set; } = 0;
        public double Confidence { get; set; } = 0;
        public double StabilityScore { get; set; } = 0;
        public double HotnessScore { get; set; } = 0;

        /// <summary>近10期命中历史（true=命中 false=失误，HitHistory[0] 为最新一期）</summary>
        public List<bool> HitHistory { get; set; } = new();

        /// <summary>近10期命中率 = HitCount10 / HitHistory.Count</summary>
        public double HitRate10 => HitHistory.Count == 0 ? 0 : (double)HitHistory.Count(h => h) / HitHistory.Count;

        /// <summary>近10期命中数</summary>
        public int HitCount10 => HitHistory.Count(h => h);

        /// <summary>近10期最大连中数</summary>
        public int MaxStreak10
        {
            get
            {
                // Walks the history from newest to oldest and resets on each miss; for [true,
                // true, false, true] the result is 2, and an empty history gives 0.
                int max = 0, cur = 0;
                foreach (var h in HitHistory)
                {
                    if (h) { cur++; if (cur > max) max = cur; }
                    else cur = 0;
                }
                return max;
            }
        }

        /// <summary>
        /// Free-text tag and description for the slot, both defaulting to empty strings.
        /// </summary>
        public string PeriodTag { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// 所属批次期号（如 "2026096"）
        /// </summary>
        public string Issue { get; set; } = string.Empty;
    }
}
