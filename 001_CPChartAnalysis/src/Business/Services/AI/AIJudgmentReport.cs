/*
 * Data shapes for an AI prediction report and its backtest. A report carries five zodiac string
 * lists, recommended code lists, exclusion and model-output text, and optional tuning details.
 * BacktestResult records per-scheme hit flags for one issue. The report's two computed properties
 * turn Zodiac9 and MainRecommendedCodes into display strings, so they show whatever lists are
 * assigned when read. Tuning info nests a code-structure summary and a per-zodiac score breakdown,
 * and nothing here fills or checks these values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Business.Services.AI
{
    public class AIJudgmentReport
    {
        public string TargetIssue { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        
        // 核心预测区
        public List<string> Zodiac9 { get; set; } = new();
        public List<string> Zodiac7 { get; set; } = new();
        public List<string> Zodiac5 { get; set; } = new();
        public List<string> Zodiac3 { get; set; } = new();
        public List<string> Zodiac1 { get; set; } = new();
        
        /// <summary>
        /// Comma-joins Zodiac9 with no spaces, so ["A", "B"] gives "A,B"; an empty list yields an
        /// empty string.
        /// </summary>
        public string PredictedZodiacs => Zodiac9 != null ? string.Join(",", Zodiac9) : string.Empty;
        /// <summary>
        /// Formats MainRecommendedCodes as two-digit numbers separated by spaces, so 7 becomes
        /// "07". It splits the codes into two rows separated by a newline only when there are
        /// exactly 15 or 20 codes.
        /// </summary>
        public string RecommendedNumbers 
        {
            get 
            {
                if (MainRecommendedCodes == null || MainRecommendedCodes.Count == 0)
                    return string.Empty;

                // Up to ten codes stay on one row.
                if (MainRecommendedCodes.Count <= 10)
                {
                    return string.Join(" ", MainRecommendedCodes.Select(n => n.ToString("D2")));
                }
                else if (MainRecommendedCodes.Count == 15)
                {
                    // Fifteen codes split 8 + 7: the first eight go on the top row and the
                    // remaining seven go below.
                    var line1 = string.Join(" ", MainRecommendedCodes.Take(8).Select(n => n.ToString("D2")));
                    var line2 = string.Join(" ", MainRecommendedCodes.Skip(8).Select(n => n.ToString("D2")));
                    return line1 + "\n" + line2;
                }
                else if (MainRecommendedCodes.Count == 20) // 2x10 分列
                {
                    // Twenty codes split evenly, ten per row.
                    var topLine = string.Join(" ", MainRecommendedCodes.Take(10).Select(n => n.ToString("D2")));
                    var botLine = string.Join(" ", MainRecommendedCodes.Skip(10).Select(n => n.ToString("D2")));
                    return topLine + "\n" + botLine;
                }
                
                // Any other count, such as 12 or 16, falls back to a single space-separated row.
                return string.Join(" ", MainRecommendedCodes.Select(n => n.ToString("D2")));
            }
        }

        /// <summary>
        /// This is the source list for RecommendedNumbers, so changing it changes that string on
        /// its next read.
        /// </summary>
        public List<int> MainRecommendedCodes { get; set; } = new();
        public List<int> Codes5 { get; set; } = new();
        public List<int> Codes3 { get; set; } = new();

        public List<string> HighStepZodiacs { get; set; } = new();
        
        public List<string> Pingxiao { get; set; } = new();
        public List<string> Pingwei { get; set; } = new();

        public string Recommendation { get; set; } = string.Empty;

        // --- 高阶人格参数 ---
        public List<string> TeXiaoExcluded { get; set; } = new();  // 特肖：提前杀掉的生肖列表
        public string LLMOpinion { get; set; } = string.Empty;     // 大语言模型的主观评价
        public string LLMProvider { get; set; } = string.Empty;    // 当前调用的模型平台
        public string ThoughtTrace { get; set; } = string.Empty;   // 详细运算思路图谱

        // --- 诊断与自治参数 ---
        public string DiagnosticReport { get; set; } = string.Empty; // 故障诊断与修复建议

        /// <summary>
        /// Null when no tuning details were attached to the report.
        /// </summary>
        public AIJudgmentTuningInfo? Tuning { get; set; }
    }

    public class BacktestResult
    {
        public string Issue { get; set; } = string.Empty;
        public int ActualCode { get; set; }
        public string ActualZodiac { get; set; } = string.Empty;

        // 针对每套方案的命中记录 (如 9肖, 7肖, 5肖, 10码等)
        public bool Hit9 { get; set; }
        public bool Hit7 { get; set; }
        public bool Hit5 { get; set; }
        public bool Hit3 { get; set; }
        public bool Hit1 { get; set; }
        public bool HitCodes10 { get; set; } // 10 码命中
        public bool HitCodes15 { get; set; } // 15 码命中
        public bool HitCodes20 { get; set; } // 20 码命中
        /// <summary>
        /// True if any of the 10-, 15- or 20-code flags is set; the zodiac hit flags do not count
        /// toward it.
        /// </summary>
        public bool IsAnyCodeHit => HitCodes10 || HitCodes15 || HitCodes20;
    }

    public class AIJudgmentTuningInfo
    {
        public string SelectedStrategy { get; set; } = string.Empty;
        public string SecondaryStrategy { get; set; } = string.Empty;
        public double SecondaryBlendRatio { get; set; }
        public int LookbackPeriods { get; set; }
        public string ObjectiveMode { get; set; } = string.Empty;
        public double BestScore { get; set; }
        public double GapRatio { get; set; }
        public double VolatilityIndex { get; set; }
        public bool AggressiveAllowed { get; set; }
        /// <summary>
        /// This has no initializer, so unlike the collections beside it, it starts as null until
        /// assigned.
        /// </summary>
        public AIJudgmentCodesStructureInfo RecommendedCodesStructure { get; set; }
        public Dictionary<string, double> SourceWeights { get; set; } = new();
        public List<AIJudgmentZodiacScoreBreakdown> ZodiacBreakdowns { get; set; } = new();
    }

    public class AIJudgmentZodiacScoreBreakdown
    {
        public int Rank { get; set; }
        public string Zodiac { get; set; } = string.Empty;
        public double FormulaVote { get; set; }
        public double OmitScore { get; set; }
        public double MomentumScore { get; set; }
        public double TrendScore { get; set; }
        public double TrajectoryScore { get; set; }
        public double BalanceScore { get; set; }
        /// <summary>
        /// Starts at 1.0, while every other score in this class starts at 0.
        /// </summary>
        public double RecentPenaltyFactor { get; set; } = 1.0;
        public double FinalScore { get; set; }
        public List<string> Reasons { get; set; } = new();
    }

    public class AIJudgmentCodesStructureInfo
    {
        public List<int> MainRecommendedCodes { get; set; } = new();
        public int BigCount { get; set; }
        public int SmallCount { get; set; }
        public int OddCount { get; set; }
        public int EvenCount { get; set; }
        public Dictionary<int, int> TailCounts { get; set; } = new();
        public Dictionary<int, int> BandCounts { get; set; } = new();
        public string Summary { get; set; } = string.Empty;
    }

}
