/*
 * Persists each lottery type's draws as one UTF-8 CSV file whose path comes from FilePathHelper.
 * Saving rewrites the whole file after copying the old one to a backup path. Loading parses each
 * line back into a LotteryIssue. Appending loads the file, merges in unseen issue numbers and
 * saves everything again, so it depends on both other paths. A single static lock serialises the
 * file read and write across all instances; the backup copy is not taken under that lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.Business.Models.Betting;

namespace CP_ChartAnalysis.Business.Managers
{
    /// <summary>
    /// 开奖数据管理类
    /// 负责开奖数据的本地存储、加载和管理
    /// </summary>
    public class LotteryDataManager
    {
        // 使用锁对象确保线程安全
        private static readonly object _lockObject = new object();

        /// <summary>
        /// 保存开奖数据到本地文件
        /// </summary>
        /// <param name="lotteryType">彩种类型</param>
        /// <param name="issues">期号列表</param>
        /// <returns>保存是否成功</returns>
        public async Task<bool> SaveLotteryDataAsync(LotteryType lotteryType, List<LotteryIssue> issues)
        {
            // An empty list returns false without touching the file, so this method can never
            // write an empty data file.
            if (issues == null || issues.Count == 0)
            {
                LogHelper.LogWarning($"[数据保存] {lotteryType} 数据为空,跳过保存");
                return false;
            }

            try
            {
                // 获取文件路径
                string filePath = FilePathHelper.GetLotteryDataFilePath(lotteryType);

                // 创建备份
                await CreateBackupAsync(lotteryType);

                // 序列化数据
                var lines = new List<string>();
                // Sorts by issue number as a string, not as a number. For example, "202499" sorts
                // above "2024100" because '9' > '1' at the sixth character.
                foreach (var issue in issues.OrderByDescending(i => i.IssueNumber))
                {
                    string line = FormatIssueLine(issue);
                    lines.Add(line);
                }

                // 写入文件
                await Task.Run(() =>
                {
                    lock (_lockObject)
                    {
                        // Replaces the whole file rather than adding to it, which is why the
                        // append path must first load the existing lines.
                        File.WriteAllLines(filePath, lines, Encoding.UTF8);
                    }
                });

                LogHelper.LogInfo($"[数据保存] 成功保存 {lotteryType} 数据: {issues.Count} 条记录");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"[数据保存] 保存 {lotteryType} 数据失败");
                return false;
            }
        }

        /// <summary>
        /// 从本地文件加载开奖数据
        /// </summary>
        /// <param name="lotteryType">彩种类型</param>
        /// <returns>期号列表</returns>
        public async Task<List<LotteryIssue>> LoadLotteryDataAsync(LotteryType lotteryType)
        {
            return await LoadLotteryDataAsync(lotteryType, false);
        }

        /// <summary>
        /// The public overload passes false, so read errors only reach the caller through the
        /// append path.
        /// </summary>
        private async Task<List<LotteryIssue>> LoadLotteryDataAsync(LotteryType lotteryType, bool rethrowOnError)
        {
            var issues = new List<LotteryIssue>();

            // Unless rethrowOnError is set, any failure here is logged and returns whatever was
            // parsed so far, so callers cannot tell an error from an empty file.
            try
            {
                string filePath = FilePathHelper.GetLotteryDataFilePath(lotteryType);

                if (!File.Exists(filePath))
                {
                    LogHelper.LogInfo($"[数据加载] {lotteryType} 数据文件不存在: {filePath}");
                    return issues;
                }

                // 读取文件
                var lines = await Task.Run(() =>
                {
                    lock (_lockObject)
                    {
                        return File.ReadAllLines(filePath, Encoding.UTF8);
                    }
                });

                // 解析数据
                foreach (var line in lines)
                {
                    // Blank lines are skipped, and lines that ParseIssueLine rejects drop out
                    // silently, so the returned count can be lower than the file's line count.
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        var issue = ParseIssueLine(line, lotteryType);
                        if (issue != null)
                        {
                            issues.Add(issue);
                        }
                    }
                }

                LogHelper.LogInfo($"[数据加载] 成功加载 {lotteryType} 数据: {issues.Count} 条记录");
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"[数据加载] 加载 {lotteryType} 数据失败");
                if (rethrowOnError)
                {
                    throw;
                }
            }

            return issues;
        }

        /// <summary>
        /// 追加新的开奖数据
        /// </summary>
        /// <param name="lotteryType">彩种类型</param>
        /// <param name="newIssues">新的期号列表</param>
        /// <returns>追加是否成功</returns>
        public async Task<bool> AppendLotteryDataAsync(LotteryType lotteryType, List<LotteryIssue> newIssues)
        {
            if (newIssues == null || newIssues.Count == 0)
            {
                return false;
            }

            try
            {
                // 加载现有数据
                var existingIssues = await LoadLotteryDataAsync(lotteryType, true);

                // 过滤重复数据
                var existingIssueNumbers = new HashSet<string>(existingIssues.Select(i => i.IssueNumber));
                // Filters only against numbers already on file. Two entries sharing a number
                // inside newIssues both pass through.
                var uniqueNewIssues = newIssues.Where(i => !existingIssueNumbers.Contains(i.IssueNumber)).ToList();

                // Nothing new counts as success, and the file is not rewritten.
                if (uniqueNewIssues.Count == 0)
                {
                    LogHelper.LogInfo($"[数据追加] {lotteryType} 没有新数据需要追加");
                    return true;
                }

                // 合并数据
                existingIssues.AddRange(uniqueNewIssues);

                // 保存
                if (!await SaveLotteryDataAsync(lotteryType, existingIssues))
                {
                    return false;
                }

                LogHelper.LogInfo($"[数据追加] {lotteryType} 成功追加 {uniqueNewIssues.Count} 条新记录");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"[数据追加] 追加 {lotteryType} 数据失败");
                return false;
            }
        }

        /// <summary>
        /// 创建数据备份
        /// </summary>
        private async Task CreateBackupAsync(LotteryType lotteryType)
        {
            try
            {
                string sourceFile = FilePathHelper.GetLotteryDataFilePath(lotteryType);
                if (!File.Exists(sourceFile))
                {
                    return;
                }

                string backupFile = FilePathHelper.GetBackupFilePath(lotteryType);

                await Task.Run(() =>
                {
                    // Overwrites any earlier backup, so only the copy from just before the latest
                    // save is kept.
                    File.Copy(sourceFile, backupFile, true);
                });

                LogHelper.LogInfo($"[数据备份] {lotteryType} 备份成功: {backupFile}");
            }
            catch (Exception ex)
            {
                LogHelper.LogWarning($"[数据备份] {lotteryType} 备份失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 格式化期号行为CSV格式
        /// </summary>
        private string FormatIssueLine(LotteryIssue issue)
        {
            // 格式: 开奖时间,期号,号码1,号码2,号码3,号码4,号码5,号码6,特码
            string numbers = string.Join(",", issue.Numbers);
            // 使用 DrawTime（含时分秒）作为第一列
            return $"{issue.DrawTime:yyyy-MM-dd HH:mm:ss},{issue.IssueNumber},{numbers}";
        }

        /// <summary>
        /// 解析期号行数据
        /// </summary>
        private LotteryIssue ParseIssueLine(string line, LotteryType lotteryType)
        {
            try
            {
                string[] parts = line.Split(',');
                // Requires the time, the issue number and seven numbers. Any fields beyond the
                // ninth are ignored.
                if (parts.Length < 9)
                {
                    return null;
                }

                return new LotteryIssue
                {
                    LotteryType = lotteryType.ToString(),
                    DrawTime = DateTime.Parse(parts[0]), // 目前 CSV 中第一列是日期
                    IssueNumber = parts[1],
                    Ball1 = parts[2].Trim(),
                    Ball2 = parts[3].Trim(),
                    Ball3 = parts[4].Trim(),
                    Ball4 = parts[5].Trim(),
                    Ball5 = parts[6].Trim(),
                    Ball6 = parts[7].Trim(),
                    Ball7 = parts[8].Trim(),
                    SpecialCode = parts[8].Trim() // 最后一位是特码
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 获取数据统计信息
        /// </summary>
        public async Task<DataStatistics> GetDataStatisticsAsync(LotteryType lotteryType)
        {
            // Uses the error-swallowing load, so a read failure shows up as zero records with null
            // latest and oldest issues.
            var issues = await LoadLotteryDataAsync(lotteryType);

            var statistics = new DataStatistics
            {
                LotteryType = lotteryType,
                TotalRecords = issues.Count,
                LatestIssue = issues.OrderByDescending(i => i.IssueNumber).FirstOrDefault()?.IssueNumber,
                OldestIssue = issues.OrderBy(i => i.IssueNumber).FirstOrDefault()?.IssueNumber,
                LastUpdateTime = File.Exists(FilePathHelper.GetLotteryDataFilePath(lotteryType))
                    ? File.GetLastWriteTime(FilePathHelper.GetLotteryDataFilePath(lotteryType))
                    : (DateTime?)null
            };

            return statistics;
        }
    }
}
