/*
 * Converts between LotteryIssue objects, number lists and comma-separated text lines, through a
 * stateless lazily created singleton. Formatting methods turn issues or lists into text.
 * ParseNumbers and ParseLineToIssue go the other way, accepting comma, space or tab separators and
 * an optional T before numbers. Each public method catches exceptions, logs them through LogHelper
 * and returns an empty or fallback value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 数据格式化服务
    /// 负责将数据对象转换为统一格式的文本用于显示和保存
    /// </summary>
    public class DataFormattingService
    {
        private static readonly Lazy<DataFormattingService> _instance =
            new Lazy<DataFormattingService>(() => new DataFormattingService());

        public static DataFormattingService Instance => _instance.Value;

        private DataFormattingService()
        {
        }

        /// <summary>
        /// 格式化开奖记录为显示文本
        /// 格式: YYYY-MM-DD,期号,NN,NN,NN,NN,NN,NN,NN
        /// </summary>
        public string FormatIssueForDisplay(LotteryIssue issue)
        {
            if (issue == null)
                return string.Empty;

            // Numbers that fail to parse, or parse to zero or less, are dropped rather than
            // padded, so a bad ball yields fewer numbers in the line. Example: " T07" trims to
            // "07", parses to 7 and prints as "07".
            try
            {
                // 解析并清除号码前缀 T (如果存在)
                var cleanNumbers = issue.Numbers
                    .Select(n => n.Trim().TrimStart('T', 't'))
                    .Select(n => int.TryParse(n, out int val) ? val : 0)
                    .Where(n => n > 0)
                    .ToList();

                // 统一连续排版，不带 T 前缀
                var numbersStr = string.Join(",", cleanNumbers.Select(n => n.ToString("D2")));

                // Only the date part of DrawTime is written; the time of day is lost.
                return $"{issue.DrawTime:yyyy-MM-dd},{issue.IssueNumber},{numbersStr}";
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【数据格式化】- 格式化开奖记录失败: " + issue.IssueNumber);
                return string.Empty;
            }
        }

        /// <summary>
        /// 格式化开奖记录列表为显示文本（多行）
        /// </summary>
        public string FormatIssuesForDisplay(List<LotteryIssue> issues)
        {
            if (issues == null || issues.Count == 0)
                return string.Empty;

            try
            {
                var sb = new StringBuilder();
                // Newest first by DrawTime. Issues that format to empty are skipped, and each line
                // ends with the newline that AppendLine adds.
                foreach (var issue in issues.OrderByDescending(i => i.DrawTime))
                {
                    var line = FormatIssueForDisplay(issue);
                    if (!string.IsNullOrEmpty(line))
                    {
                        sb.AppendLine(line);
                    }
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【数据格式化】- 格式化开奖记录列表失败");
                return string.Empty;
            }
        }

        /// <summary>
        /// 解析号码字符串为号码列表
        /// 支持格式: "01,02,T07" 或 "01 02 T07" 或混合格式 "01,02 T07"
        /// </summary>
        public List<int> ParseNumbers(string numbersString)
        {
            var result = new List<int>();
            if (string.IsNullOrWhiteSpace(numbersString))
                return result;

            try
            {
                // 统一分隔符处理: 将逗号和空格都作为分隔符
                var parts = numbersString.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var part in parts)
                {
                    // 移除 T 前缀（如果存在）
                    var cleanNum = part.Trim().TrimStart('T', 't');
                    // Unparsable tokens are skipped without notice, and no range is enforced:
                    // "01,x, T07" gives [1, 7].
                    if (int.TryParse(cleanNum, out int number))
                    {
                        result.Add(number);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【数据格式化】- 解析号码失败: " + numbersString);
            }

            return result;
        }

        /// <summary>
        /// 格式化号码列表为字符串
        /// 最后一个号码自动添加 T 前缀
        /// </summary>
        public string FormatNumbers(List<int> numbers, bool includeT = true)
        {
            if (numbers == null || numbers.Count == 0)
                return string.Empty;

            try
            {
                // 统一保留前导 0 (如 "01", "09", "49")
                var allParts = numbers.Take(numbers.Count - 1).Select(n => n.ToString("D2")).ToList();

                // 最后一个号码作为特码，添加 T 前缀
                if (numbers.Count > 0)
                {
                    // The last element is the special number: [1, 2, 49] gives "01,02,T49", or
                    // "01,02,49" with includeT false. D2 only pads to two digits, so values over
                    // 99 print in full.
                    var lastNum = numbers.Last().ToString("D2");
                    if (includeT)
                        allParts.Add("T" + lastNum);
                    else
                        allParts.Add(lastNum);
                }

                return string.Join(",", allParts);
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【数据格式化】- 格式化号码列表失败");
                return string.Empty;
            }
        }

        /// <summary>
        /// 解析数据行为LotteryIssue对象
        /// 支持文件格式: YYYY-MM-DD,期号,NN,NN,NN,NN,NN,NN,TNN
        /// </summary>
        public LotteryIssue ParseLineToIssue(string line, string lotteryType)
        {
            if (string.IsNullOrWhiteSpace(line))
                return null;

            try
            {
                // 解析格式: YYYY-MM-DD,期号,NN,NN,NN,NN,NN,NN,TNN
                var parts = line.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                // Fewer than three tokens cannot hold a date, an issue number and a ball, so the
                // line is rejected.
                if (parts.Length < 3)
                {
                    LogHelper.LogWarning("【数据格式化】- 数据行格式不正确: " + line);
                    return null;
                }

                var issue = new LotteryIssue
                {
                    LotteryType = lotteryType,
                    IssueNumber = parts[1].Trim()
                };

                // 解析号码 (从第3部分开始)
                var numberParts = parts.Skip(2).Take(7).ToList();
                // Balls are filled only when the line has nine or more tokens. Shorter lines still
                // get an issue number and date but keep the default balls. Tokens past the ninth
                // are ignored.
                if (numberParts.Count >= 7)
                {
                    issue.Ball1 = numberParts[0].Trim();
                    issue.Ball2 = numberParts[1].Trim();
                    issue.Ball3 = numberParts[2].Trim();
                    issue.Ball4 = numberParts[3].Trim();
                    issue.Ball5 = numberParts[4].Trim();
                    issue.Ball6 = numberParts[5].Trim();
                    // Replace removes every uppercase T anywhere in the token and leaves a
                    // lowercase t, unlike ParseNumbers, which trims a leading T or t.
                    issue.Ball7 = numberParts[6].Replace("T", "").Trim();
                    // The special code is Ball7: the same token, without its T prefix.
                    issue.SpecialCode = issue.Ball7;
                }

                // 解析日期时间
                if (DateTime.TryParse(parts[0], out DateTime drawTime))
                {
                    issue.DrawTime = drawTime;
                }
                else
                {
                    // An unparsable date does not reject the line; the issue gets the current time
                    // instead.
                    issue.DrawTime = DateTime.Now;
                }

                return issue;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【数据格式化】- 解析数据行失败: " + line);
                return null;
            }
        }

        /// <summary>
        /// 格式化日期时间
        /// </summary>
        public string FormatDateTime(DateTime dateTime, string format = "yyyy-MM-dd HH:mm:ss")
        {
            try
            {
                // An invalid format string throws FormatException, which falls back to the default
                // ToString.
                return dateTime.ToString(format);
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【数据格式化】- 格式化日期时间失败");
                return dateTime.ToString();
            }
        }

        /// <summary>
        /// 格式化倒计时
        /// </summary>
        public string FormatCountdown(int seconds)
        {
            if (seconds <= 0)
                return "00:00";

            try
            {
                // Minutes are not capped: 3725 seconds gives 62:05.
                int minutes = seconds / 60;
                int secs = seconds % 60;
                return $"{minutes:D2}:{secs:D2}";
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【数据格式化】- 格式化倒计时失败");
                return "00:00";
            }
        }

        /// <summary>
        /// 清理数据行 - 移除空格和多余字符
        /// </summary>
        public string CleanDataLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return string.Empty;

            // Every whitespace run, including tabs and newlines, collapses to one space before
            // trimming, so "  01\t 02 " becomes "01 02".
            try
            {
                // 移除多余空格
                line = Regex.Replace(line, @"\s+", " ");

                // 移除首尾空格
                line = line.Trim();

                return line;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【数据格式化】- 清理数据行失败");
                return line;
            }
        }
    }
}
