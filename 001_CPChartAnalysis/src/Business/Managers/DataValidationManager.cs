/*
 * Checks single draw records and whole record lists, and returns the findings as result objects
 * instead of throwing. ValidateLotteryIssue keeps checking after the first problem, so one
 * ValidationResult can hold several messages. CheckDataIntegrity only looks for repeated issue
 * numbers. Each report class turns its collected messages into one text block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Managers
{
    /// <summary>
    /// 数据验证管理类
    /// 负责数据有效性、合法性验证
    /// </summary>
    public class DataValidationManager
    {
        /// <summary>
        /// 验证期号数据
        /// </summary>
        /// <param name="issue">期号数据</param>
        /// <returns>验证结果</returns>
        public ValidationResult ValidateLotteryIssue(LotteryIssue issue)
        {
            var result = new ValidationResult();

            // A null issue is the only case that stops early, because every later check reads its
            // members.
            if (issue == null)
            {
                result.AddError("期号数据为空");
                return result;
            }

            // 验证期号格式
            if (string.IsNullOrWhiteSpace(issue.IssueNumber))
            {
                result.AddError("期号不能为空");
            }

            // 验证开奖号码数量
            if (issue.Numbers == null || issue.Numbers.Count() == 0)
            {
                result.AddError("开奖号码不能为空");
            }
            else if (issue.Numbers.Count() != 7)
            {
                result.AddError($"开奖号码数量不正确，期望7个，实际{issue.Numbers.Count()}个");
            }

            // 验证号码范围
            if (issue.Numbers != null)
            {
                // Entries are strings, so each one must parse as an integer from 1 to 49. For
                // example, "00" parses to 0 and is rejected, and "ab" fails to parse; both add the
                // same out-of-range message.
                foreach (var num in issue.Numbers)
                {
                    if (!int.TryParse(num, out int n) || n < 1 || n > 49)
                    {
                        result.AddError($"号码 {num} 超出有效范围 (1-49)");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 检查数据完整性
        /// </summary>
        /// <param name="issues">期号列表</param>
        /// <returns>完整性报告</returns>
        public DataIntegrityReport CheckDataIntegrity(List<LotteryIssue> issues)
        {
            var report = new DataIntegrityReport();

            if (issues == null || issues.Count == 0)
            {
                report.HasIssues = true;
                report.Messages.Add("数据集为空");
                return report;
            }

            // 检查期号重复
            var duplicates = issues.GroupBy(i => i.IssueNumber)
                                    .Where(g => g.Count() > 1)
                                    .Select(g => g.Key)
                                    .ToList();

            if (duplicates.Any())
            {
                report.HasIssues = true;
                report.Messages.Add($"发现 {duplicates.Count} 个重复期号");
                report.DuplicateIssues = duplicates;
            }

            report.TotalRecords = issues.Count;
            // Subtracts the count of distinct repeated keys, not the count of extra rows. For A,
            // A, A, B: duplicates is [A], so TotalRecords is 4 and ValidRecords is 3.
            report.ValidRecords = issues.Count - duplicates.Count;

            return report;
        }
    }

    /// <summary>
    /// 验证结果类
    /// </summary>
    public class ValidationResult
    {
        public List<string> Errors { get; }
        /// <summary>
        /// Derived on every read, so adding an error immediately makes the result invalid.
        /// </summary>
        public bool IsValid => Errors.Count == 0;

        public ValidationResult()
        {
            Errors = new List<string>();
        }

        public void AddError(string error)
        {
            Errors.Add(error);
        }

        public string GetErrorMessage()
        {
            // Returns an empty string when there are no errors.
            return string.Join(Environment.NewLine, Errors);
        }
    }

    /// <summary>
    /// 数据完整性报告
    /// </summary>
    public class DataIntegrityReport
    {
        public bool HasIssues { get; set; }
        public List<string> Messages { get; }
        public List<string> DuplicateIssues { get; set; }
        public int TotalRecords { get; set; }
        public int ValidRecords { get; set; }

        public DataIntegrityReport()
        {
            Messages = new List<string>();
            DuplicateIssues = new List<string>();
        }

        public string GetSummary()
        {
            string summary = $"总记录数: {TotalRecords}, 有效记录: {ValidRecords}";
            // Messages are appended only when HasIssues is set, so a clean report prints just the
            // two counts.
            if (HasIssues)
            {
                summary += Environment.NewLine + string.Join(Environment.NewLine, Messages);
            }
            return summary;
        }
    }
}
