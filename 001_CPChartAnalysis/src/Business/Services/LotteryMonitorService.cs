/*
 * Builds a monitoring report for one lottery type from its draw history. It scans the newest 500
 * draws for each of the 49 numbers and each zodiac, measuring how many draws have passed since
 * each last appeared, how often it appeared, and a score. The number pass fills the number top
 * lists and the zodiac pass fills the zodiac lists. Only after both can the alert and summary
 * steps run, since they read those lists from the report. With fewer than 50 draws, only a short
 * summary message is set. The service is one lazily created instance and keeps no per-call state.
 */
using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Business.Services
{
    public class LotteryMonitorService
    {
        /// <summary>
        /// Lazy&lt;T&gt; uses thread-safe initialization by default, so concurrent first calls to
        /// Instance all receive the same object.
        /// </summary>
        private static readonly Lazy<LotteryMonitorService> _instance = new Lazy<LotteryMonitorService>(() => new LotteryMonitorService());
        public static LotteryMonitorService Instance => _instance.Value;

        private LotteryMonitorService() { }

        public LotteryMonitorReport GenerateReport(string typeId, List<LotteryIssue> history)
        {
            var report = new LotteryMonitorReport
            {
                LotteryType = typeId,
                GeneratedTime = DateTime.Now
            };

            // The 50-draw floor means every later step sees a window of at least 50 rows, so
            // divisions by window.Count never hit zero and the 12-draw trend slice is always full.
            if (history == null || history.Count < 50)
            {
                report.Summary = "数据基准不足50期，无法生成深度监控报告";
                return report;
            }

            // Sorting newest first makes index 0 the latest draw, so an index found by the scans
            // below is also the number of draws since the last appearance. An index of 0 means the
            // item came up in the latest draw, and omissions cannot exceed the 500-draw window.
            var window = history.OrderByDescending(x => x.DrawTime).Take(500).ToList();
            
            // Order matters: GenerateAlerts and GenerateStructuredSummary read the top lists that
            // these two calls assign.
            CalculateNumberOmissions(window, report);
            CalculateZodiacOmissions(window, report);
            
            GenerateAlerts(report);
            GenerateStructuredSummary(window, report);

            return report;
        }

        /// <summary>
        /// For each number 01 to 49, gathers hit counts, the gaps between appearances, and separate
        /// omissions for the special ball (Ball7) and the six regular balls. It then blends them
        /// into a score clamped to 0..10.
        /// </summary>
        private void CalculateNumberOmissions(List<LotteryIssue> window, LotteryMonitorReport report)
        {
            var allItems = new List<MonitorOmissionItem>();

            for (int i = 1; i <= 49; i++)
            {
                // Every comparison below accepts both the padded D2 form and the plain form, e.g.
                // "07" and "7" for 7.
                string numStr = i.ToString("D2");
                
                int normalMiss = -1;
                int specialMiss = -1;
                int hits = 0;
                int last12Hits = 0;
                var gaps = new List<int>();
                int lastOccurrence = -1;

                for (int idx = 0; idx < window.Count; idx++)
                {
                    var row = window[idx];
                    var balls = new[] { row.Ball1, row.Ball2, row.Ball3, row.Ball4, row.Ball5, row.Ball6, row.Ball7 };
                    bool appearsInDraw = balls.Any(b => b == numStr || b == i.ToString());
                    
                    if (appearsInDraw)
                    {
                        hits++;
                        if (idx < 12) last12Hits++;
                        // Gaps are distances in draws between consecutive appearances in any of
                        // the seven balls; e.g. hits at indexes 2, 9 and 20 give gaps 7 and 11.
                        if (lastOccurrence != -1) gaps.Add(idx - lastOccurrence);
                        lastOccurrence = idx;
                    }
                }

                // Special omission: latest draw whose special ball matches
                for(int idx=0; idx<window.Count; idx++) {
                    if(window[idx].Ball7 == numStr || window[idx].Ball7 == i.ToString()) {
                        specialMiss = idx; break;
                    }
                }
                // A number never drawn as special in the window gets window.Count, which the
                // display text below marks with a ">" prefix, e.g. ">500".
                if(specialMiss == -1) specialMiss = window.Count;

                // Normal omission: latest draw whose regular balls match
                for(int idx=0; idx<window.Count; idx++) {
                    var b = new[] { window[idx].Ball1, window[idx].Ball2, window[idx].Ball3, window[idx].Ball4, window[idx].Ball5, window[idx].Ball6 };
                    if(b.Any(x => x == numStr || x == i.ToString())) {
                        normalMiss = idx; break;
                    }
                }
                if(normalMiss == -1) normalMiss = window.Count;

                // Scoring Calculation
                double avgGap = gaps.Any() ? gaps.Average() : 12.0;
                double gapScore = 0;
                if (specialMiss >= 0)
                {
                    // Reversion compares the special-ball omission with the average gap across all
                    // seven balls. Example: avgGap 7 and specialMiss 7 give 7 / 7.1 ≈ 0.99,
                    // scoring 4. A specialMiss of 15 gives about 2.1, scoring 2, and a ratio of 3
                    // or more scores 0.
                    double reversion = (double)specialMiss / (avgGap + 0.1);
                    if (reversion >= 0.8 && reversion <= 1.2) gapScore = 4;
                    else if (reversion > 1.2 && reversion < 3) gapScore = 2;
                }

                // Trend is the hit rate in the latest 12 draws minus the rate over the whole
                // window. Example: 3 hits in 12 (0.25) against 50 in 500 (0.10) gives 0.15, which
                // is above 0.05, so trendScore is 2.5. A factor below -0.05 costs 1 point.
                double trendFactor = ((double)last12Hits / Math.Min(12, window.Count)) - ((double)hits / window.Count);
                double trendScore = trendFactor > 0.05 ? 2.5 : (trendFactor < -0.05 ? -1 : 0);

                // Frequency adds hits per draw × 6, plus the gap and trend scores and one point
                // past 80 hits, and the sum is clamped to 0..10. Example: 50 hits in 500 gives
                // 0.6, and adding 4 and 2.5 yields 7.1.
                double totalScore = (hits / (double)window.Count * 6) + gapScore + trendScore + (hits > 80 ? 1 : 0);
                totalScore = Math.Max(0, Math.Min(10, totalScore));

                // Severity uses the special-ball omission only: above 50 draws is Critical and
                // above 30 is Warning.
                allItems.Add(new MonitorOmissionItem
                {
                    Key = numStr, Label = numStr, NormalOmission = normalMiss, SpecialOmission = specialMiss,
                    OmissionDisplay = specialMiss >= window.Count ? $">{specialMiss}" : specialMiss.ToString(),
                    NormalOmissionDisplay = normalMiss >= window.Count ? $">{normalMiss}" : normalMiss.ToString(),
                    Frequency = hits, Score = Math.Round(totalScore, 1), AverageOmission = avgGap,
                    Type = "Number",
                    Severity = specialMiss > 50 ? "Critical" : (specialMiss > 30 ? "Warning" : "Normal")
                });
            }

            // Categorized tops
            report.TopNumberOmissions = allItems.OrderByDescending(x => x.SpecialOmission).Take(5).ToList();
            // OrderByDescending is a stable sort, so items with equal omissions keep ascending
            // number order in these lists.
            report.TopNumberNormalOmissions = allItems.OrderByDescending(x => x.NormalOmission).Take(5).ToList();
            // TopScorers holds the ten highest scores and is the summary's only source for hot
            // numbers and reversion entries.
            report.TopScorers = allItems.OrderByDescending(x => x.Score).Take(10).ToList();
        }

        /// <summary>
        /// For each zodiac, maps every non-empty ball of each draw to its zodiac and counts the
        /// draws where the zodiac appears among any of the seven balls. It also records the
        /// omission of the special ball's zodiac.
        /// </summary>
        private void CalculateZodiacOmissions(List<LotteryIssue> window, LotteryMonitorReport report)
        {
            var allItems = new List<MonitorOmissionItem>();

            foreach (var zodiac in ZodiacMappingHelper.GetAllZodiacs())
            {
                int normalMiss = -1;
                int specialMiss = -1;
                int fullHits = 0;
                int last12Hits = 0;
                var gaps = new List<int>();
                int lastOccurrence = -1;

                for (int idx = 0; idx < window.Count; idx++)
                {
                    var row = window[idx];
                    var zodiacs = new[] { row.Ball1, row.Ball2, row.Ball3, row.Ball4, row.Ball5, row.Ball6, row.Ball7 }
                        .Where(b => !string.IsNullOrEmpty(b)).Select(b => ZodiacMappingHelper.GetZodiac(b)).ToList();
                    
                    bool isFullOpen = zodiacs.Contains(zodiac);

                    if (isFullOpen)
                    {
                        fullHits++;
                        if (idx < 12) last12Hits++;
                        if (lastOccurrence != -1) gaps.Add(idx - lastOccurrence);
                        lastOccurrence = idx;
                    }

                    // This zodiac normal omission includes Ball7, unlike the number pass, which
                    // checks only the six regular balls. It therefore equals the index of the
                    // latest appearance in any ball.
                    var specialZodiac = ZodiacMappingHelper.GetZodiac(row.Ball7);
                    if (specialMiss == -1 && specialZodiac == zodiac) specialMiss = idx;
                    if (normalMiss == -1 && zodiacs.Contains(zodiac)) normalMiss = idx; // Initialize normal miss
                }

                if (normalMiss == -1) normalMiss = window.Count;
                if (specialMiss == -1) specialMiss = window.Count;

                // The score mixes the appearance rate (×15) with a term that shrinks as the
                // special omission grows, and it is not clamped. Example: 200 of 500 draws gives
                // 6, and a special omission of 3 adds 8 / 4 = 2, for 8.0.
                double totalScore = (fullHits / (double)window.Count * 15) + (8.0 / (specialMiss + 1));

                // Zodiac severity thresholds are tighter than the number thresholds: a special
                // omission above 12 is Critical and above 8 is Warning.
                allItems.Add(new MonitorOmissionItem
                {
                    Key = zodiac, Label = zodiac, NormalOmission = normalMiss, SpecialOmission = specialMiss,
                    OmissionDisplay = specialMiss >= window.Count ? $">{specialMiss}" : specialMiss.ToString(),
                    NormalOmissionDisplay = normalMiss >= window.Count ? $">{normalMiss}" : normalMiss.ToString(),
                    Frequency = fullHits, Score = Math.Round(totalScore, 1),
                    Type = "Zodiac",
                    Severity = specialMiss > 12 ? "Critical" : (specialMiss > 8 ? "Warning" : "Normal")
                });
            }

            // Only these top-five lists reach GenerateAlerts and the zodiac part of the summary.
            report.TopZodiacOmissions = allItems.OrderByDescending(x => x.SpecialOmission).Take(5).ToList();
            report.TopZodiacNormalOmissions = allItems.OrderByDescending(x => x.NormalOmission).Take(5).ToList();
        }

        /// <summary>
        /// Builds alerts only from the top-five lists, so values outside them never raise an alert.
        /// A number special omission of 60 or more is Danger. A zodiac special omission of 20 or
        /// more is Danger, and 16 to 19 is Warning. A zodiac normal omission above 12 adds an Info
        /// alert, checked on the list sorted by special omission, so one zodiac can raise two
        /// alerts.
        /// </summary>
        private void GenerateAlerts(LotteryMonitorReport report)
        {
            // Numbers
            foreach (var item in report.TopNumberOmissions.Where(x => x.SpecialOmission >= 60))
            {
                report.Alerts.Add(new CriticalAlert { Target = item.Label, Message = $"特码[{item.Label}]已遗漏{item.OmissionDisplay}期 [越界!]", Level = "Danger", Category = "Omission" });
            }

            // Zodiacs (Full Open)
            foreach (var item in report.TopZodiacOmissions.Where(x => x.SpecialOmission >= 20))
            {
                report.Alerts.Add(new CriticalAlert { Target = item.Label, Message = $"特肖[{item.Label}]已遗漏{item.OmissionDisplay}期 [越界!]", Level = "Danger", Category = "Omission" });
            }
            foreach (var item in report.TopZodiacOmissions.Where(x => x.SpecialOmission > 15 && x.SpecialOmission < 20))
            {
                report.Alerts.Add(new CriticalAlert { Target = item.Label, Message = $"特肖[{item.Label}]遗漏{item.OmissionDisplay}期，预判回归", Level = "Warning", Category = "Omission" });
            }
            // Zodiacs (Normal/Common)
            foreach (var item in report.TopZodiacOmissions.Where(x => x.NormalOmission > 12))
            {
                report.Alerts.Add(new CriticalAlert { Target = item.Label, Message = $"全开生肖[{item.Label}]已遗漏{item.NormalOmissionDisplay}期，偏冷警报", Level = "Info", Category = "Trend" });
            }
        }

        /// <summary>
        /// Writes a plain-text summary into report.Summary in four parts. They cover up to three
        /// top scorers above 7.5, up to three top scorers whose special omission exceeds 5, the
        /// most frequent zodiac with its best-scoring number, and a closing tip.
        /// </summary>
        private void GenerateStructuredSummary(List<LotteryIssue> window, LotteryMonitorReport report)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[实时数据审计] 基准:{window.Count}期 | 核心动能: {DateTime.Now:HH:mm:ss}");
            sb.AppendLine();

            // High Score Section
            var hotNumbers = report.TopScorers.Where(x => x.Score > 7.5).Take(3).ToList();
            if (hotNumbers.Any())
            {
                sb.AppendLine("【高能预警】当前动能指数跳升的节点：");
                foreach (var item in hotNumbers)
                {
                    var zodiac = ZodiacMappingHelper.GetZodiac(item.Key);
                    // Reasons are tiered: a score above 9 gets the first label, otherwise more
                    // than 100 hits gets the second, and anything else gets the third.
                    string reason = item.Score > 9 ? "爆发期" : (item.Frequency > 100 ? "长线热点" : "走势上行");
                    sb.AppendLine($"  - {item.Label} ({zodiac}): 评分 {item.Score:F1} >> {reason}");
                }
            }
            else
            {
                sb.AppendLine("【行情监测】当前数据波动较小，建议观察冷热切换点。");
            }

            // Reversion Section
            sb.AppendLine("\n【周期回归】历史均值回归探测：");
            var revItems = report.TopScorers.Where(x => x.SpecialOmission > 5).OrderByDescending(x => x.Score).Take(3).ToList();
            if (!revItems.Any()) sb.AppendLine("  - 暂无符合回归特征的号码。");

            foreach (var item in revItems)
            {
                var zodiac = ZodiacMappingHelper.GetZodiac(item.Key);
                // Compares the special omission with AverageOmission, which for numbers with fewer
                // than two appearances is the fallback 12.
                string revDesc = item.SpecialOmission > item.AverageOmission ? "超期回调" : "即时回归";
                sb.AppendLine($"  - {item.Label} ({zodiac}): 累积遗漏 {item.SpecialOmission} 期 ({revDesc})");
            }

            // Zodiac Momentum
            var topZ = report.TopZodiacOmissions.OrderByDescending(x => x.Frequency).FirstOrDefault();
            if (topZ != null)
            {
                sb.AppendLine($"\n【核心生肖】主导趋势: {topZ.Label}");
                sb.AppendLine($"  - 态势: 近期全开频次高达 {topZ.Frequency} 次。");
                // TopScorers is already sorted by score, so the first match is the highest-scoring
                // number of that zodiac among the top ten.
                var relatedNumber = report.TopScorers
                    .Where(n => ZodiacMappingHelper.GetZodiac(n.Key) == topZ.Label)
                    .Take(1).FirstOrDefault();
                if (relatedNumber != null)
                {
                    sb.AppendLine($"  - 联动预判: 号码 {relatedNumber.Label} 受其加持，动能同步放大。");
                }
            }

            // Strategy tip
            string tip = report.TopNumberOmissions.Count(x => x.SpecialOmission > 80) > 2 
                ? "💡 策略点拨: 发现多个号码进入超长遗漏区（>80期），防守型选手可适度关注其解冻迹象。"
                : "💡 策略点拨: 目前无极端长遗漏，建议关注评分在 7.0-8.5 之间的处于上升通道的号码。";
            // The tip depends on whether more than two of the top-five special-omission numbers
            // exceed 80 draws.
            sb.AppendLine($"\n{tip}");

            report.Summary = sb.ToString();
        }
    }
}
