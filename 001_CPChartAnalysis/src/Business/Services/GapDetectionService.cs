/*
 * Finds issue numbers missing inside each day's run of lottery issues and builds placeholder
 * records for them. DetectGaps parses every issue number into prefix, date, sequence and sequence
 * width with ParseIssueNumber, then sorts the results. It compares each neighbouring pair on the
 * same day and rebuilds every skipped sequence with BuildIssueNumber, using the earlier issue's
 * prefix and width. GetDailyIssueLimit caps the sequences considered for one lottery type, and
 * CreateMissingIssue turns a found number into a record marked MISSING; the class keeps no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 漏奖期补录服务（单例）
    /// </summary>
    public class GapDetectionService
    {
        // ==================== 单例访问 ====================

        private static readonly Lazy<GapDetectionService> _instance = new Lazy<GapDetectionService>(() => new GapDetectionService());
        public static GapDetectionService Instance => _instance.Value;

        /// <summary>私有构造函数</summary>
        private GapDetectionService()
        {
        }

        /// <summary>
        /// 检测指定彩种的漏奖期
        /// </summary>
        /// <param name="existingIssues">已有期号列表（按时间升序）</param>
        /// <param name="lotteryType">彩种代码</param>
        /// <returns>漏奖期号码列表</returns>
        public List<string> DetectGaps(List<LotteryIssue> existingIssues, string lotteryType)
        {
            var gaps = new List<string>();

            // Fewer than two issues cannot hold a gap between neighbours, so a null or short list
            // returns an empty result.
            if (existingIssues == null || existingIssues.Count < 2)
            {
                return gaps;
            }

            // 每日期号上限（CBMO5HK 每天288期）
            var dailyIssueLimit = GetDailyIssueLimit(lotteryType);

            // 按期号排序（确保升序）
            var sortedIssues = existingIssues
                .Select(i => ParseIssueNumber(i.IssueNumber, i.DrawTime))
                .Where(p => p != null)
                .OrderBy(p => p!.FullDate)
                .ThenBy(p => p!.Sequence)
                .ToList();

            if (sortedIssues.Count < 2)
            {
                return gaps;
            }

            // 检测每日连续性
            var today = DateTime.Now;
            // Only gaps between two known issues on one day are found; sequences before a day's
            // first issue or after its last are never reported. A duplicate sequence gives no gap,
            // since the next value is not above current + 1. A gap counts only when the later
            // issue's draw time is not in the future; if that issue had no draw time, its date at
            // midnight is used.
            for (int i = 0; i < sortedIssues.Count - 1; i++)
            {
                var current = sortedIssues[i]!;
                var next = sortedIssues[i + 1]!;

                // 检查是否为同一天
                if (current.DateStr != next.DateStr)
                {
                    // 跨天不检测
                    continue;
                }

                // 同一天内，检查序号连续性
                if (next.Sequence > current.Sequence + 1 && next.DrawTime <= today)
                {
                    // 限制检测范围在每日期号上限内
                    if (dailyIssueLimit.HasValue && next.Sequence > dailyIssueLimit.Value)
                    {
                        // When the later issue lies beyond the daily limit, the whole gap is
                        // skipped, not just the part past the limit.
                        continue;
                    }

                    // 发现漏奖期，补全该天内这段缺失序号
                    for (long seq = current.Sequence + 1; seq < next.Sequence; seq++)
                    {
                        if (dailyIssueLimit.HasValue && seq > dailyIssueLimit.Value)
                        {
                            break;
                        }

                        // Example: neighbours PREFIX-<date>-005 and PREFIX-<date>-008 give
                        // sequences 5 and 8, so 6 and 7 are built with width 3 as
                        // PREFIX-<date>-006 and PREFIX-<date>-007.
                        var missingIssue = BuildIssueNumber(current.Prefix, current.DateStr, seq, current.SeqLength);
                        gaps.Add(missingIssue);

                        // The check runs after adding, so a list returned early holds 101 numbers,
                        // not 100.
                        if (gaps.Count > 100) // 防止过多
                        {
                            return gaps;
                        }
                    }
                }
            }

            return gaps;
        }

        /// <summary>
        /// 创建缺失期号的占位数据
        /// </summary>
        /// <param name="issueNumber">缺失的期号</param>
        /// <param name="lotteryType">彩种代码</param>
        /// <returns>占位记录</returns>
        public LotteryIssue CreateMissingIssue(string issueNumber, string lotteryType)
        {
            // DateTime.MinValue marks the record as pending; if such a record is fed back into
            // DetectGaps, ParseIssueNumber uses the issue's date at midnight as its draw time.
            return new LotteryIssue
            {
                IssueNumber = issueNumber,
                LotteryType = lotteryType,
                DrawTime = DateTime.MinValue, // 标记为待补录
                Ball1 = "?", // 占位
                Ball2 = "?",
                Ball3 = "?",
                Ball4 = "?",
                Ball5 = "?",
                Ball6 = "?",
                Ball7 = "?",
                ProcessStatus = "MISSING"
            };
        }

        /// <summary>
        /// 解析期号号码
        /// 支持格式:
        /// - CBMO5HK-20260313-60 (带连接符)
        /// </summary>
        private static ParsedIssue? ParseIssueNumber(string issueNumber, DateTime drawTime)
        {
            if (string.IsNullOrEmpty(issueNumber))
            {
                return null;
            }

            try
            {
                // 格式：CBMO5HK-20260313-60
                var newPattern = @"^([A-Z0-9]+)-(\d{8})[-]?(\d+)$";
                // The pattern needs an upper-case letter-or-digit prefix, a hyphen, exactly eight
                // date digits, an optional hyphen and a sequence; without the second hyphen, the
                // first eight digits become the date and the rest the sequence.
                var newMatch = System.Text.RegularExpressions.Regex.Match(issueNumber, newPattern);

                if (newMatch.Success)
                {
                    string prefixPart = newMatch.Groups[1].Value; // CBMO5HK
                    string dateStr = newMatch.Groups[2].Value; // 20260313
                    string seqStr = newMatch.Groups[3].Value; // 60

                    if (DateTime.TryParseExact(dateStr, "yyyyMMdd", null,
                        System.Globalization.DateTimeStyles.None, out DateTime fullDate))
                    {
                        // SeqLength keeps the written width, leading zeros included, so missing
                        // numbers are rebuilt the same way; a sequence too long for a long makes
                        // long.Parse throw, and the catch turns that into null.
                        return new ParsedIssue
                        {
                            Prefix = prefixPart,
                            DateStr = dateStr,
                            FullDate = fullDate,
                            Sequence = long.Parse(seqStr),
                            SeqLength = seqStr.Length,
                            DrawTime = drawTime != DateTime.MinValue ? drawTime : fullDate
                        };
                    }
                }
            }
            catch
            {
                // 解析失败
            }

            return null;
        }

        /// <summary>
        /// 构建期号号码
        /// </summary>
        private static string BuildIssueNumber(string prefix, string dateStr, long sequence, int seqLength)
        {
            // PadLeft only widens: sequence 7 with width 3 gives 007, while a sequence with more
            // digits than the width is kept whole. The output always has both hyphens, even if the
            // source number omitted the second.
            var seqStr = sequence.ToString().PadLeft(seqLength, '0');
            return $"{prefix}-{dateStr}-{seqStr}";
        }

        /// <summary>获取每日期号上限</summary>
        private static int? GetDailyIssueLimit(string lotteryType)
        {
            // Only this lottery type has a daily cap of 288 sequences; null for every other type
            // means DetectGaps applies no cap.
            if (lotteryType == "CBMO5HK")
            {
                return 288;
            }

            return null;
        }

        private class ParsedIssue
        {
            public string Prefix { get; set; } = string.Empty;
            public string DateStr { get; set; } = string.Empty;
            public DateTime FullDate { get; set; }
            public long Sequence { get; set; }
            public int SeqLength { get; set; }
            public DateTime DrawTime { get; set; }
        }
    }
}
