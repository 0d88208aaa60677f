/*
 * Reads draw files and checks lines, issue numbers, number lists and draw timing, through a
 * stateless lazily created singleton. ValidateKaijiangFile filters a file's lines with
 * IsValidDataLine and returns the lines that pass. The other public methods check or clean values
 * already parsed elsewhere and share no state. Results come back as return values plus LogHelper
 * messages rather than exceptions, and the interval check in ValidateDrawTimeSequence only warns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 数据验证服务 - 负责从开奖文件中读取和验证数据
    /// </summary>
    public class DataValidationService
    {
        private static readonly Lazy<DataValidationService> _instance =
            new Lazy<DataValidationService>(() => new DataValidationService());

        public static DataValidationService Instance => _instance.Value;

        private DataValidationService()
        {
            // 私有构造函数,防止外部实例化
        }

        /// <summary>
        /// 从开奖文件中读取数据并验证
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <returns>验证结果,包含数据和验证状态</returns>
        public (bool IsValid, string[] Data) ValidateKaijiangFile(string path)
        {
            try
            {
                // A missing file returns (false, null), so callers must check IsValid before
                // reading Data.
                if (!File.Exists(path))
                {
                    LogHelper.LogWarning("【数据验证】- 文件不存在: " + path);
                    return (false, null);
                }

                // Encoding.Default is the system ANSI code page on .NET Framework but UTF-8 on
                // .NET Core and later, so how non-ASCII text decodes depends on the runtime.
                var lines = File.ReadAllLines(path, Encoding.Default);
                var validData = new List<string>();
                bool hasErrors = false;
                int skippedCount = 0;

                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    // Invalid lines are dropped but do not make the result invalid. An empty file,
                    // or one with only invalid lines, still returns true with an empty array.
                    if (!IsValidDataLine(line))
                    {
                        hasErrors = true;
                        skippedCount++;
                        LogHelper.LogInfo("【数据验证】- 移除无效数据行: " + line);
                        continue;
                    }

                    validData.Add(line);
                }

                if (hasErrors)
                {
                    LogHelper.LogInfo($"【数据验证】- 文件验证完成,移除 {skippedCount} 行无效数据");
                }
                else
                {
                    LogHelper.LogInfo("【数据验证】- 文件验证完成,所有数据有效");
                }

                return (true, validData.ToArray());
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【数据验证】- 验证文件失败: " + path);
                return (false, null);
            }
        }

        /// <summary>
        /// 验证单行数据是否有效
        /// </summary>
        private bool IsValidDataLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return false;

            // 检查是否有足够的数据
            var parts = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Only tokens are counted, so any line with two separated tokens passes, even "a b".
            return parts.Length >= 2; // 至少需要期号和号码
        }

        /// <summary>
        /// 验证期号格式
        /// </summary>
        public bool ValidateIssueNumber(string issueNumber)
        {
            // Requires three or more characters, each a digit, a letter or a hyphen; char.IsLetter
            // also accepts non-Latin letters. "A-001" passes, while "12" and "12 3" fail.
            if (string.IsNullOrWhiteSpace(issueNumber))
                return false;

            // 期号应该是数字或字母+数字的组合
            return issueNumber.Length >= 3 &&
                   issueNumber.All(c => char.IsDigit(c) || c == '-' || char.IsLetter(c));
        }

        /// <summary>
        /// 验证号码是否有效
        /// </summary>
        public bool ValidateLotteryNumbers(List<int> numbers, int minValue = 1, int maxValue = 49)
        {
            // Null or empty fails. The range is inclusive and defaults to 1 to 49, and the first
            // value outside it logs and returns false.
            if (numbers == null || numbers.Count == 0)
                return false;

            foreach (var num in numbers)
            {
                if (num < minValue || num > maxValue)
                {
                    LogHelper.LogWarning($"【数据验证】- 号码超出范围: {num} (有效范围: {minValue}-{maxValue})");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 清理数据行 - 移除特殊字符和空格
        /// </summary>
        public string CleanDataLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return string.Empty;

            // 移除多余的空格
            line = line.Trim();
            // Gives the same result as DataFormattingService.CleanDataLine; trimming first or
            // collapsing first makes no difference.
            line = Regex.Replace(line, @"\s+", " ");

            return line;
        }

        /// <summary>
        /// 去除重复的开奖记录
        /// </summary>
        public List<LotteryIssue> RemoveDuplicates(List<LotteryIssue> issues)
        {
            if (issues == null || issues.Count == 0)
                return new List<LotteryIssue>();

            // Groups by exact, case-sensitive IssueNumber and keeps the latest DrawTime in each
            // group. OrderByDescending is stable, so on a tie the earlier item in input order
            // wins. Groups come out in the order their issue number first appears.
            try
            {
                // 按期号去重，保留最新的记录
                var result = issues
                    .GroupBy(i => i.IssueNumber)
                    .Select(g => g.OrderByDescending(i => i.DrawTime).First())
                    .ToList();

                int removed = issues.Count - result.Count;
                if (removed > 0)
                {
                    LogHelper.LogInfo($"【数据验证】- 去除 {removed} 条重复记录");
                }

                return result;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "【数据验证】- 去重失败");
                // On failure the input list itself is returned, duplicates included.
                return issues;
            }
        }

        /// <summary>
        /// 验证开奖记录的数据完整性
        /// </summary>
        public bool ValidateDataIntegrity(LotteryIssue issue)
        {
            if (issue == null)
                return false;

            // 检查必填字段
            if (string.IsNullOrWhiteSpace(issue.IssueNumber))
            {
                LogHelper.LogWarning("【数据验证】- 期号为空");
                return false;
            }

            if (issue.Numbers == null || issue.Numbers.Length == 0)
            {
                LogHelper.LogWarning($"【数据验证】- 期号 {issue.IssueNumber} 的号码为空");
                return false;
            }

            // Any non-empty Numbers passes; the number values and the draw time are not checked.
            return true;
        }

        /// <summary>
        /// 校验号码序列是否为有效的开奖号码（防止全零和连续序列）
        /// </summary>
        public (bool IsValid, string Reason) ValidateNumberSequence(List<int> numbers)
        {
            if (numbers == null || numbers.Count == 0)
                return (false, "号码列表为空");

            // 检查是否全部相同
            if (numbers.Distinct().Count() == 1)
                return (false, "所有号码相同");

            // 检查是否连续序列（如 01,02,03,04,05,06,07）
            var sorted = numbers.OrderBy(n => n).ToList();
            // Consecutive means each sorted neighbour differs by exactly 1: {3,1,2,4} fails and
            // {1,2,4} passes. A single number would count as consecutive, but it has already
            // failed the all-same check.
            bool isSequential = true;
            for (int i = 0; i < sorted.Count - 1; i++)
            {
                if (sorted[i + 1] - sorted[i] != 1)
                {
                    isSequential = false;
                    break;
                }
            }

            // The order of checks picks the reason. Equal neighbours differ by 0, so a list with
            // duplicates never counts as consecutive and reaches the duplicate check; [1,1,5] gets
            // the duplicate reason.
            if (isSequential)
                return (false, "号码呈连续序列");

            // 检查是否重复
            if (numbers.Count != numbers.Distinct().Count())
                return (false, "存在重复号码");

            return (true, "验证通过");
        }

        /// <summary>
        /// 校验开奖时间序列的合理性
        /// </summary>
        public bool ValidateDrawTimeSequence(DateTime drawTime, DateTime? previousDrawTime, int expectedInterval = 5)
        {
            // Without a previous time the check always passes.
            if (previousDrawTime == null)
                return true; // 第一条记录

            // 检查时间是否倒退
            if (drawTime <= previousDrawTime.Value)
            {
                LogHelper.LogWarning($"[数据验证] 开奖时间倒退: {drawTime} <= {previousDrawTime}");
                return false;
            }

            // 检查间隔是否合理（允许 ±2 分钟的偏差）
            var interval = (drawTime - previousDrawTime.Value).TotalMinutes;
            // This only logs: with the default 5, gaps outside 3 to 7 minutes warn but still
            // return true. For example, a 10-minute gap is off by 5 and is logged. A time equal to
            // or earlier than the previous one was already rejected above.
            if (Math.Abs(interval - expectedInterval) > 2)
            {
                LogHelper.LogWarning($"[数据验证] 开奖时间间隔异常: {interval}分钟 (预期: {expectedInterval}分钟)");
                // 不返回 false，因为可能是特殊情况（如停盘）
            }

            return true;
        }

        /// <summary>
        /// 检测开奖记录的异常情况
        /// </summary>
        public List<string> DetectAnomalies(LotteryIssue issue)
        {
            var anomalies = new List<string>();

            if (issue == null)
                return anomalies;

            // 检查号码是否在有效范围内
            var numbers = issue.Numbers;
            // Strings that do not parse, such as "T07", are skipped by both checks. Values of 0 or
            // less are reported as out of range but left out of the spread and parity checks.
            foreach (var numStr in numbers)
            {
                if (int.TryParse(numStr, out int num))
                {
                    if (num < 1 || num > 49)
                    {
                        anomalies.Add($"号码超出范围: {num}");
                    }
                }
            }

            // 检查号码分布
            var intNumbers = numbers.Select(n => int.TryParse(n, out int v) ? v : 0)
                                    .Where(n => n > 0)
                                    .ToList();

            if (intNumbers.Count > 0)
            {
                // 检查范围分布
                var range = intNumbers.Max() - intNumbers.Min();
                // The range is max minus min: [10,11,12,13,14] gives 4 and is flagged. One issue
                // can collect several anomalies.
                if (range < 5)
                {
                    anomalies.Add($"号码分布过于集中 (范围: {range})");
                }

                // 检查奇偶分布
                int oddCount = intNumbers.Count(n => n % 2 == 1);
                int evenCount = intNumbers.Count - oddCount;
                // Flags when every number is odd or every number is even. A single number always
                // triggers this, and its range of 0 also triggers the spread message.
                if (oddCount == 0 || evenCount == 0)
                {
                    anomalies.Add($"奇偶比例极端 (奇:{oddCount}, 偶:{evenCount})");
                }
            }

            return anomalies;
        }

        /// <summary>
        /// 验证号码分布是否合理
        /// </summary>
        public bool ValidateNumberDistribution(List<int> numbers)
        {
            if (numbers == null || numbers.Count == 0)
                return false;

            // 计算范围 - 检查是否过于集中
            var range = numbers.Max() - numbers.Min();
            // Uses the same spread and parity rules as DetectAnomalies but returns false at the
            // first failure instead of collecting messages. Nothing filters out negatives here,
            // and in C# a negative odd number gives n % 2 == -1, so it is counted as even.
            if (range < 5)
            {
                LogHelper.LogWarning($"[数据验证] 号码分布过于集中，范围仅为 {range}");
                return false;
            }

            // 计算奇偶比例
            int oddCount = numbers.Count(n => n % 2 == 1);
            int evenCount = numbers.Count - oddCount;

            if (oddCount == 0 || evenCount == 0)
            {
                LogHelper.LogWarning($"[数据验证] 奇偶分布极端 - 奇数:{oddCount}, 偶数:{evenCount}");
                return false;
            }

            return true;
        }
    }
}
