/*
 * Collects the outcome of a data-gap check for one lottery type and turns it into a readable
 * Chinese report. Callers fill the gap lists and TotalMissing themselves, and ToUserFriendlyString
 * only reads them. It checks Status first, then TotalMissing, then each gap bucket in a fixed
 * order, and ends with at most one suggestion line. The lists start empty rather than null, so the
 * Count checks only throw if a caller assigns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Business.Models.GapDetection
{
    public class GapDetectionResult
    {
        /// <summary>
        /// 彩种类型
        /// </summary>
        public string LotteryType { get; set; } = string.Empty;

        /// <summary>
        /// 彩种名称
        /// </summary>
        public string LotteryTypeName { get; set; } = string.Empty;

        public GapStatus Status { get; set; }

        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// 所有缺失
        /// </summary>
        public List<MissingIssue> MissingIssues { get; set; } = new();

        /// <summary>
        /// 缺失的日期
        /// </summary>
        public List<MissingDate> MissingDates { get; set; } = new();

        /// <summary>
        /// 实时缺失：今天的缺失
        /// </summary>
        public List<MissingIssue> RealtimeGaps { get; set; } = new();

        /// <summary>
        /// 近期缺失：最近一周的缺失
        /// </summary>
        public List<MissingIssue> RecentGaps { get; set; } = new();

        /// <summary>
        /// 历史缺失：更早以前的缺失
        /// </summary>
        public List<MissingIssue> HistoricalGaps { get; set; } = new();

        /// <summary>
        /// 总缺失数
        /// </summary>
        public int TotalMissing { get; set; }

        /// <summary>
        /// 检测时间
        /// </summary>
        public DateTime DetectedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// 生成用户可读的检测报告
        /// </summary>
        public string ToUserFriendlyString()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"=== {LotteryTypeName} 数据完整性报告 ===");
            sb.AppendLine($"检测时间: {DetectedAt:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();

            // Any Status other than GapStatus.Success stops the report here, so it holds only the
            // header and ErrorMessage and none of the gap sections.
            if (Status != GapStatus.Success)
            {
                sb.AppendLine($"❌ 检测失败: {ErrorMessage}");
                return sb.ToString();
            }

            // This check uses TotalMissing, not the list counts, so a total of zero hides any
            // entries still left in the lists.
            if (TotalMissing == 0)
            {
                sb.AppendLine($"✅ 数据完整，无缺失！");
                return sb.ToString();
            }

            sb.AppendLine($"⚠️ 检测到 {TotalMissing} 个缺失");
            sb.AppendLine();

            if (RealtimeGaps.Count > 0)
            {
                sb.AppendLine($"📍 今天缺失: {RealtimeGaps.Count} 期（可自动补全）");
                // Up to five issue numbers are listed, one per line. With more, for example 8
                // gaps, only the first three are joined with commas, followed by 等8期.
                if (RealtimeGaps.Count <= 5)
                {
                    foreach (var g in RealtimeGaps)
                        sb.AppendLine($"   - {g.IssueNumber}");
                }
                else
                {
                    sb.AppendLine($"   - {string.Join(", ", RealtimeGaps.Take(3).Select(g => g.IssueNumber))} ... 等{RealtimeGaps.Count}期");
                }
                sb.AppendLine();
            }

            if (RecentGaps.Count > 0)
            {
                sb.AppendLine($"📅 最近7天缺失: {RecentGaps.Count} 期（可自动补全）");
                // Gaps are grouped by calendar day, since Date.Date drops the time of day. The
                // three newest days are printed with their counts, and a further line gives the
                // number of distinct days when there are more than three.
                var by7Days = RecentGaps.GroupBy(g => g.Date.Date).OrderByDescending(g => g.Key).Take(3);
                foreach (var day in by7Days)
                {
                    sb.AppendLine($"   - {day.Key:yyyy-MM-dd}: {day.Count()}期");
                }
                if (RecentGaps.GroupBy(g => g.Date.Date).Count() > 3)
                {
                    sb.AppendLine($"   - ... 等{RecentGaps.GroupBy(g => g.Date.Date).Count()}天");
                }
                sb.AppendLine();
            }

            // Historical gaps are reported only as a count, with no issue numbers.
            if (HistoricalGaps.Count > 0)
            {
                sb.AppendLine($"📜 历史缺失: {HistoricalGaps.Count} 期（需要手动处理）");
                sb.AppendLine();
            }

            if (MissingDates.Count > 0)
            {
                sb.AppendLine($"📆 缺失整天: {MissingDates.Count} 天（需要手动处理）");
                // At most five days are printed, each through the MissingDate's own string
                // conversion. A sixth or later day adds a line with the total day count.
                foreach (var d in MissingDates.Take(5))
                {
                    sb.AppendLine($"   - {d}");
                }
                if (MissingDates.Count > 5)
                {
                    sb.AppendLine($"   - ... 等{MissingDates.Count}天");
                }
                sb.AppendLine();
            }

            // The automatic-fill advice is shown whenever there are gaps from today or the recent
            // days. The manual advice is shown only when those lists are empty and older gaps or
            // whole days remain. If TotalMissing is above zero but every list is empty, no advice
            // line is written.
            if (RealtimeGaps.Count > 0 || RecentGaps.Count > 0)
            {
                sb.AppendLine($"💡 建议: 点击\"智能补全\"按钮自动补全缺失数据");
            }
            else if (HistoricalGaps.Count > 0 || MissingDates.Count > 0)
            {
                sb.AppendLine($"💡 建议: 历史缺失需要手动导入数据或联系技术支持");
            }

            return sb.ToString();
        }
    }
}
