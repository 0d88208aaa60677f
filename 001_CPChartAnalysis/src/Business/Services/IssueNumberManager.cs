/*
 * Reads issue numbers out of free text and appends a next-issue reference to reply text.
 * ExtractIssueNumber first looks for a three-to-five-digit number; otherwise it resolves words for
 * the latest, previous or next issue against GetCurrentIssueNumber. GetCurrentIssueNumber reads
 * the first row of GlobalDataManager.MainData and falls back to
 * GlobalDataManager.LatestKnownIssueNumber. ProcessResponseForIssueReference takes the issue named
 * in the user's input, or the current issue when none is named, and passes it to
 * FormatIssueReference, which adds the next issue number to the reply once. The remaining methods
 * are standalone helpers for counting, converting and checking issue numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 期号管理服务（单例）
    /// </summary>
    public class IssueNumberManager
    {
        // ==================== 单例访问 ====================

        private static readonly Lazy<IssueNumberManager> _lazy = new Lazy<IssueNumberManager>(() => new IssueNumberManager());
        public static IssueNumberManager Instance => _lazy.Value;

        /// <summary>
        /// The keywords around the digits are optional and the pattern is not anchored, so it
        /// matches any run of 3 to 5 digits anywhere; in a longer run such as 123456 it captures
        /// the first five digits, 12345.
        /// </summary>
        private static readonly Regex _issueNumberRegex = new Regex(
            @"(?:开奖|结果|期|期号)?\s*(\d{3,5})\s*(?:期|开奖|结果)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex _chineseNumberRegex = new Regex(
            @"(?:第)?\s*[一二三四五六七八九十百千万]+(?:期)?",
            RegexOptions.Compiled);

        /// <summary>
        /// Digit characters map to 1 through 9 and unit characters to 10, 100, 1000 and 10000;
        /// ParseChineseNumber treats any value of 10 or more as a multiplier.
        /// </summary>
        private readonly Dictionary<string, int> _chineseToNumber = new Dictionary<string, int>
        {
            { "一", 1 }, { "二", 2 }, { "三", 3 }, { "四", 4 }, { "五", 5 },
            { "六", 6 }, { "七", 7 }, { "八", 8 }, { "九", 9 }, { "十", 10 },
            { "百", 100 }, { "千", 1000 }, { "万", 10000 }
        };

        /// <summary>
        /// An explicit number always wins: the keyword checks below run only when no 3 to 5 digit
        /// number parses. Example: input containing 123 yields NumericValue 123, type Specific and
        /// NextIssueNumber "124".
        /// </summary>
        public IssueNumberInfo ExtractIssueNumber(string input)
        {
            var result = new IssueNumberInfo
            {
                RawIssueNumber = input,
                ReferenceType = IssueReferenceType.None
            };

            if (string.IsNullOrWhiteSpace(input))
            {
                return result;
            }

            var match = _issueNumberRegex.Match(input);

            if (match.Success)
            {
                var numStr = match.Groups[1].Value;
                if (int.TryParse(numStr, out int issueNum))
                {
                    result.NumericValue = issueNum;
                    result.DisplayText = numStr;
                    result.ReferenceType = IssueReferenceType.Specific;
                    result.NextIssueNumber = CalculateNextIssue(issueNum);

                    LogHelper.LogInfo($"[期号管理] 提取到期号: {issueNum}, 下期: {result.NextIssueNumber}");
                    return result;
                }
            }

            // The keyword branches are exclusive and checked in this order, so input naming both
            // the latest and the previous issue resolves to the current one; if no current issue
            // is found, ReferenceType stays None.
            if (input.Contains("最新") || input.Contains("当前"))
            {
                var currentIssue = GetCurrentIssueNumber();
                if (currentIssue.HasValue)
                {
                    result.NumericValue = currentIssue.Value;
                    result.DisplayText = currentIssue.Value.ToString();
                    result.ReferenceType = IssueReferenceType.Current;
                    result.NextIssueNumber = CalculateNextIssue(currentIssue.Value);
                }
            }
            else if (input.Contains("上期") || input.Contains("上一期"))
            {
                var currentIssue = GetCurrentIssueNumber();
                if (currentIssue.HasValue)
                {
                    // Previous and next are plain arithmetic on the current number, with no wrap
                    // at any daily boundary.
                    var prevIssue = currentIssue.Value - 1;
                    result.NumericValue = prevIssue;
                    result.DisplayText = prevIssue.ToString();
                    result.ReferenceType = IssueReferenceType.Previous;
                    result.NextIssueNumber = CalculateNextIssue(prevIssue);
                }
            }
            else if (input.Contains("下期") || input.Contains("下一期"))
            {
                var currentIssue = GetCurrentIssueNumber();
                if (currentIssue.HasValue)
                {
                    var nextIssue = currentIssue.Value + 1;
                    result.NumericValue = nextIssue;
                    result.DisplayText = nextIssue.ToString();
                    result.ReferenceType = IssueReferenceType.Next;
                    result.NextIssueNumber = CalculateNextIssue(nextIssue);
                }
            }

            return result;
        }

        public string CalculateNextIssue(int currentIssue)
        {
            // Zero and negative values restart at 1; otherwise the next issue is the number plus
            // one, so 123 gives "124".
            if (currentIssue <= 0) return "1";
            return (currentIssue + 1).ToString();
        }

        public int? GetCurrentIssueNumber()
        {
            try
            {
                var dt = GlobalDataManager.MainData;
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Row 0 is read as the latest issue; the column may hold extra text around the
                    // number, so the regex is tried first.
                    var latestIssue = dt.Rows[0]["displayissue"]?.ToString();
                    if (!string.IsNullOrEmpty(latestIssue))
                    {
                        var match = _issueNumberRegex.Match(latestIssue);
                        if (match.Success && int.TryParse(match.Groups[1].Value, out int issueNum))
                        {
                            return issueNum;
                        }
                        // This is reached only when no 3 to 5 digit run is found, so it picks up
                        // plain one- or two-digit values such as "12".
                        if (int.TryParse(latestIssue, out int num))
                        {
                            return num;
                        }
                    }
                }

                // The fallback value is read only through the regex, so a fallback with fewer than
                // three digits gives null.
                if (!string.IsNullOrEmpty(GlobalDataManager.LatestKnownIssueNumber))
                {
                    var match = _issueNumberRegex.Match(GlobalDataManager.LatestKnownIssueNumber);
                    if (match.Success && int.TryParse(match.Groups[1].Value, out int latestNum))
                    {
                        return latestNum;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the shared data is logged and reported as null, not
                // thrown.
                LogHelper.LogException(ex, "[期号管理] 获取当前期号失败");
            }

            return null;
        }

        public string FormatIssueReference(string text, IssueNumberInfo issueInfo)
        {
            if (issueInfo == null || issueInfo.ReferenceType == IssueReferenceType.None)
            {
                return text;
            }

            if (string.IsNullOrEmpty(issueInfo.NextIssueNumber))
            {
                return text;
            }

            // 保留期号信息，但不重复添加"下期"

            // 检查是否已经有期号引用
            var nextIssueRef = $"彩种{issueInfo.NextIssueNumber}期";

            // The Contains check keeps the reference from being added twice. Otherwise the text
            // gets a full-width full stop unless it already ends in 。, ！ or ？, then a space and
            // the reference; for example, 好的 with next issue 124 becomes 好的。 彩种124期.
            // Whitespace-only text gets no stop.
            if (!text.Contains(nextIssueRef))
            {
                // 如果文本没有以句号结尾，先添加句号
                if (!string.IsNullOrWhiteSpace(text) && !text.EndsWith("。") && !text.EndsWith("！") && !text.EndsWith("？"))
                {
                    text += "。";
                }

                // 添加期号引用（避免重复使用"下期"）
                text = text + " " + nextIssueRef;
            }

            // This log line runs even when the reference was already present and nothing was
            // added.
            LogHelper.LogInfo($"[期号管理] 添加下期期号引用: " + nextIssueRef);

            return text;
        }

        /// <summary>
        /// 处理机器人回复，如果检测到期号引用或当前期号则自动添加下期期号
        /// </summary>
        public string ProcessResponseForIssueReference(string userInput, string botResponse)
        {
            if (string.IsNullOrWhiteSpace(botResponse))
            {
                return botResponse;
            }

            var issueInfo = ExtractIssueNumber(userInput);

            // An issue named in the user input takes priority; when none is named, the current
            // issue is used instead, so the reply gets a suffix whenever a current issue can be
            // found.
            if (issueInfo.ReferenceType != IssueReferenceType.None && !string.IsNullOrEmpty(issueInfo.NextIssueNumber))
            {
                return FormatIssueReference(botResponse, issueInfo);
            }

            var currentIssue = GetCurrentIssueNumber();
            if (currentIssue.HasValue)
            {
                var nextIssueInfo = new IssueNumberInfo
                {
                    ReferenceType = IssueReferenceType.Current,
                    NumericValue = currentIssue.Value,
                    NextIssueNumber = CalculateNextIssue(currentIssue.Value)
                };
                return FormatIssueReference(botResponse, nextIssueInfo);
            }

            return botResponse;
        }

        public bool ContainsIssueReference(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Because the regex matches any 3 to 5 digit run, any text containing such a number
            // counts, as does text with any of the three keywords.
            return _issueNumberRegex.IsMatch(text) ||
                   text.Contains("期") ||
                   text.Contains("开奖") ||
                   text.Contains("结果");
        }

        public List<int> ExtractAllIssueNumbers(string text)
        {
            var result = new List<int>();

            if (string.IsNullOrWhiteSpace(text))
            {
                return result;
            }

            var matches = _issueNumberRegex.Matches(text);
            foreach (Match match in matches)
            {
                if (int.TryParse(match.Groups[1].Value, out int num))
                {
                    // Duplicates are dropped and the result is sorted ascending, so the order in
                    // which numbers appear in the text is lost.
                    if (!result.Contains(num))
                    {
                        result.Add(num);
                    }
                }
            }

            return result.OrderBy(n => n).ToList();
        }

        public int ParseChineseNumber(string chineseNumber)
        {
            if (string.IsNullOrWhiteSpace(chineseNumber))
            {
                return 0;
            }

            int result = 0;
            int currentNum = 0;

            // Each unit multiplies the pending digit (1 if there is none) and adds the product to
            // the total; a trailing digit is added at the end, and characters outside the table,
            // such as 第, are skipped. Example: 三百二十五 gives 3×100 + 2×10 + 5 = 325, and 十二 gives 10
            // + 2 = 12.
            foreach (var c in chineseNumber)
            {
                var charStr = c.ToString();
                if (_chineseToNumber.ContainsKey(charStr))
                {
                    int num = _chineseToNumber[charStr];

                    if (num >= 10)
                    {
                        if (currentNum == 0)
                        {
                            currentNum = 1;
                        }
                        result += currentNum * num;
                        currentNum = 0;
                    }
                    else
                    {
                        currentNum = num;
                    }
                }
            }

            if (currentNum > 0)
            {
                result += currentNum;
            }

            return result;
        }

        public bool ValidateIssueNumber(int issueNumber)
        {
            // The valid range is 1 to 99999, the widest value the five-digit regex can capture.
            return issueNumber > 0 && issueNumber < 100000;
        }

        public string GetIssueDisplayText(int issueNumber)
        {
            // Wraps the number in the 第…期 form, so 123 becomes 第123期.
            return $"第{issueNumber}期";
        }
    }
}
