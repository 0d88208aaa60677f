/*
 * Parses and rewrites lottery period strings in a few shapes: prefix-date-number, year plus three
 * digits, eight-digit date plus number, and letters-dash-number. GetNextPeriod tries the shared
 * Patterns in order and has GenerateNext rebuild the string with the trailing number increased. If
 * no pattern matches, it increments any trailing digits instead. The extraction helpers pull out
 * the date and issue parts with their own regexes, and GetFullDisplay joins those parts with
 * FormatDate for display.
 */
using System;
using System.Text.RegularExpressions;

namespace CP_ChartAnalysis.GarravanDialog.Utils
{
    /// <summary>
    /// 期数格式化工具类
    /// 支持多种彩票期数格式：
    /// - 2025110105 (简单格式)
    /// - XGKB-20251101-05 (新格式：前缀-日期-期号)
    /// </summary>
    public static class PeriodFormatter
    {
        /// <summary>
        /// 期数格式模式
        /// </summary>
        private static readonly Regex[] Patterns = new[]
        {
            // 格式1: 新格式 - 字母前缀-日期-期号 (如 XGKB-20251101-05)
            new Regex(@"^([A-Z0-9]+)-(\d{8})-(\d+)$"),
            
            // 格式2: 年份(4位)+期号(3位) (如 2025001)
            new Regex(@"^(\d{4})(\d{3})$"),
            
            // 格式3: 日期(8位)+期号(3位以上) (如 20251101005)
            new Regex(@"^(\d{8})(\d{3,})$"),
            
            // 格式4: 字母前缀 (如 XGKB-001)
            new Regex(@"^([A-Z]+)-(\d+)$"),
        };

        /// <summary>
        /// 自动计算下一期期号
        /// 支持多种期数格式
        /// </summary>
        /// <param name="currentPeriod">当前期号</param>
        /// <returns>下一期期号</returns>
        public static string GetNextPeriod(string currentPeriod)
        {
            if (string.IsNullOrWhiteSpace(currentPeriod))
            {
                // With no input, the next period is today's local date in yyyyMMdd form followed
                // by -001.
                return DateTime.Now.ToString("yyyyMMdd") + "-001";
            }

            // 尝试匹配各种格式
            foreach (var pattern in Patterns)
            {
                // The first matching pattern decides, and GenerateNext tells the patterns apart
                // only by group count, group length and hyphens.
                var match = pattern.Match(currentPeriod);
                if (match.Success)
                {
                    return GenerateNext(currentPeriod, match);
                }
            }

            // 尝试处理纯数字末尾
            var digitMatch = Regex.Match(currentPeriod, @"(\d+)$");
            if (digitMatch.Success)
            {
                var numStr = digitMatch.Groups[1].Value;
                // Reached for strings such as "1234567890", which fit no pattern: the trailing
                // digit run is read as a long, incremented and left-padded to its old width,
                // giving "1234567891".
                var nextNum = (long.Parse(numStr) + 1).ToString().PadLeft(numStr.Length, '0');
                return currentPeriod.Substring(0, digitMatch.Index) + nextNum;
            }

            // 无法解析，返回原值
            return currentPeriod + "(+1)";
        }

        /// <summary>
        /// 根据匹配结果生成下一期
        /// </summary>
        private static string GenerateNext(string current, Match match)
        {
            // Only pattern 1 yields four groups (group 0 plus three), so this branch handles
            // prefix-date-number: "AB-12345678-09" becomes "AB-12345678-10".
            if (match.Groups.Count == 4 && match.Groups[2].Value.Length == 8)
            {
                var prefix = match.Groups[1].Value;
                var date = match.Groups[2].Value;
                var numStr = match.Groups[3].Value;
                // PadLeft keeps the old width but never trims, so "99" becomes "100".
                var nextNum = (int.Parse(numStr) + 1).ToString().PadLeft(numStr.Length, '0');
                return $"{prefix}-{date}-{nextNum}";
            }
            else if (match.Groups.Count == 3 && match.Groups[1].Value.Length == 4 && !current.Contains('-'))
            {
                // 格式2：年份+期号（无连字符）
                var datePart = match.Groups[1].Value;
                var numStr = match.Groups[2].Value;
                var nextNum = (int.Parse(numStr) + 1).ToString().PadLeft(numStr.Length, '0');
                return datePart + nextNum;
            }
            else if (match.Groups.Count == 3 && match.Groups[1].Value.Length == 8 && !current.Contains('-'))
            {
                // 格式3：日期+期号（无连字符）
                var datePart = match.Groups[1].Value;
                var numStr = match.Groups[2].Value;
                var nextNum = (int.Parse(numStr) + 1).ToString().PadLeft(numStr.Length, '0');
                return datePart + nextNum;
            }
            else if (match.Groups.Count == 3)
            {
                // 格式4：前缀-数字
                var prefix = match.Groups[1].Value;
                var numStr = match.Groups[2].Value;
                var nextNum = (int.Parse(numStr) + 1).ToString().PadLeft(numStr.Length, '0');
                return prefix + "-" + nextNum;
            }
            
            return current + "(+1)";
        }

        /// <summary>
        /// 从期号中提取期数数字部分
        /// </summary>
        /// <param name="period">期号</param>
        /// <returns>期数数字部分，如 "005期"</returns>
        public static string ExtractIssueNumber(string period)
        {
            if (string.IsNullOrWhiteSpace(period))
                return "";

            // 匹配日期后的期号，否则匹配末尾的数字(至少3位)
            var match = Regex.Match(period, @"(?:^\d{8}|-\d{8}-)(\d+)$");
            if (!match.Success)
                match = Regex.Match(period, @"(\d{3,})$");
            if (match.Success)
            {
                return match.Groups[1].Value + "期";
            }

            return period;
        }

        /// <summary>
        /// 从期号中提取日期部分
        /// </summary>
        /// <param name="period">期号</param>
        /// <returns>日期部分，如 "20251101"</returns>
        public static string ExtractDate(string period)
        {
            if (string.IsNullOrWhiteSpace(period))
                return "";

            // 匹配中间的日期格式
            var match = Regex.Match(period, @"-(\d{8})-");
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            // 匹配开头的日期+数字
            match = Regex.Match(period, @"^(\d{8})\d+$");
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            return "";
        }

        /// <summary>
        /// 格式化日期显示
        /// </summary>
        /// <param name="dateStr">日期字符串 "YYYYMMDD"</param>
        /// <returns>格式化后的日期 "YYYY-MM-DD"</returns>
        public static string FormatDate(string dateStr)
        {
            // There is no check that the eight characters are digits or form a real date:
            // "12345678" becomes "1234-56-78".
            if (string.IsNullOrWhiteSpace(dateStr) || dateStr.Length != 8)
                return dateStr;

            try
            {
                var year = dateStr.Substring(0, 4);
                var month = dateStr.Substring(4, 2);
                var day = dateStr.Substring(6, 2);
                return $"{year}-{month}-{day}";
            }
            catch
            {
                return dateStr;
            }
        }

        /// <summary>
        /// 获取期号的显示格式
        /// </summary>
        /// <param name="period">期号</param>
        /// <returns>显示格式，如 "2025-11-01 第005期"</returns>
        public static string GetFullDisplay(string period)
        {
            var datePart = ExtractDate(period);
            var issuePart = ExtractIssueNumber(period);

            if (!string.IsNullOrEmpty(datePart) && !string.IsNullOrEmpty(issuePart))
            {
                return $"{FormatDate(datePart)} 第{issuePart}";
            }

            // ExtractIssueNumber returns its input when nothing matches, so this branch catches
            // every non-blank period without a date ("ABC-12" gives "第ABC-12"); the final return
            // is reached only for blank input.
            if (!string.IsNullOrEmpty(issuePart))
            {
                return $"第{issuePart}";
            }

            return period;
        }

        /// <summary>
        /// 验证期号格式是否有效
        /// </summary>
        public static bool IsValidPeriod(string period)
        {
            if (string.IsNullOrWhiteSpace(period))
                return false;

            foreach (var pattern in Patterns)
            {
                if (pattern.IsMatch(period))
                    return true;
            }

            // 至少要包含数字
            return Regex.IsMatch(period, @"\d+");
        }
    }
}
