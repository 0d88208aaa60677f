/*
 * Holds one draw and formats it as a compact line made of the date, the issue number and the
 * balls. Numbers are stored as one comma-separated string and split again on each read of
 * NumberList. ToString prints up to six normal balls, each padded to two digits, and a seventh
 * ball prefixed with T.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 开奖数据模型
    /// </summary>
    public class DrawData
    {
        /// <summary>
        /// 开奖时间
        /// </summary>
        public DateTime DrawTime { get; set; }

        /// <summary>
        /// 期号（完整期号）
        /// </summary>
        public string IssueNumber { get; set; } = string.Empty;

        /// <summary>
        /// 开奖号码（逗号分隔）
        /// </summary>
        public string Numbers { get; set; } = string.Empty;

        /// <summary>
        /// 生肖集合
        /// </summary>
        public List<string> Zodiacs { get; set; } = new();

        /// <summary>
        /// 短期号（排序用）
        /// </summary>
        public string ShortIssueNumber { get; set; } = string.Empty;

        /// <summary>
        /// 号码列表
        /// </summary>
        public List<string> NumberList
        {
            get
            {
                if (string.IsNullOrEmpty(Numbers))
                    return new List<string>();

                // Entries are not trimmed here; FormatBallNumber trims each one later. Every read
                // returns a new list.
                return new List<string>(Numbers.Split(','));
            }
        }

        /// <summary>
        /// 转换为字符串（用于显示）- 紧凑格式：YYYY-MM-DD XXX 01,12,23,34,45,56,07
        /// </summary>
        /// <returns>格式化的开奖数据字符串</returns>
        public override string ToString()
        {
            // The short issue number is preferred whenever it is non-empty.
            var displayIssue = !string.IsNullOrEmpty(ShortIssueNumber) ? ShortIssueNumber : IssueNumber;
            var numbers = NumberList;

            // With no numbers the line has only the date and the issue.
            if (numbers.Count == 0)
            {
                // 使用短期号（补足到3位）+ 日期（紧凑格式）
                var formattedIssue = FormatIssueNumber(displayIssue);
                return $"{DrawTime:yyyy-MM-dd} {formattedIssue}";
            }

            // 格式化号码：非特码用逗号分隔，特码前加T前缀
            var normalNumbers = numbers.Take(6).Select(n => FormatBallNumber(n)).ToList();
            var specialNumber = string.Empty;
            if (numbers.Count > 6)
            {
                specialNumber = ",T" + FormatBallNumber(numbers[6]);
            }

            var formattedIssueNum = FormatIssueNumber(displayIssue);
            return $"{DrawTime:yyyy-MM-dd} {formattedIssueNum} {string.Join(",", normalNumbers)}{specialNumber}";
        }

        /// <summary>
        /// 格式化期号显示
        /// </summary>
        /// <param name="issueNumber">期号</param>
        /// <returns>格式化后的期号</returns>
        private string FormatIssueNumber(string issueNumber)
        {
            if (string.IsNullOrEmpty(issueNumber))
                return "000";

            // 移除所有非数字字符
            var digits = new string(issueNumber.Where(char.IsDigit).ToArray());
            if (string.IsNullOrEmpty(digits))
                return "000";

            // 尝试解析为数字
            if (long.TryParse(digits, out var num))
            {
                // 如果是短期号（如001, 012），确保是3位补零
                if (num < 1000)
                    return num.ToString("D3");

                // 如果是长期号，直接返回
                return digits;
            }

            // 如果解析失败，尝试补零到3位
            return digits.PadLeft(3, '0');
        }

        /// <summary>
        /// 格式化号码显示
        /// </summary>
        /// <param name="ballNumber">号码</param>
        /// <returns>格式化后的号码</returns>
        private string FormatBallNumber(string ballNumber)
        {
            if (string.IsNullOrEmpty(ballNumber))
                return "00";

            // 移除空格
            ballNumber = ballNumber.Trim();

            // 如果已经是2位数字，直接返回
            if (ballNumber.Length == 2 && ballNumber.All(char.IsDigit))
                return ballNumber;

            // 尝试解析为数字并补零
            if (int.TryParse(ballNumber, out var num))
                return num.ToString("D2");

            // 如果解析失败，尝试补零到2位
            return ballNumber.PadLeft(2, '0');
        }
    }
}
