/*
 * Moves lottery draw history from per-type text files in the local application data folder into
 * the store behind LotteryDataManager. ExecuteMigrationAsync first copies the existing .txt files
 * into a timestamped backup folder. For each LotteryType value it then parses {type}.txt line by
 * line, saves the records, reloads them and compares counts, and finally attaches statistics to
 * the types that succeeded. Errors for one type are caught and recorded in its
 * LotteryTypeMigrationResult, so one bad file does not stop the others, and MigrationResult
 * formats a summary. CleanupOldFilesAsync moves the source files away, so it must run after
 * migration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Business.Managers;
using CP_ChartAnalysis.Business.Models.Betting;

namespace CP_ChartAnalysis.Business.Tools
{
    /// <summary>
    /// 数据迁移工具
    /// </summary>
    public class DataMigrationTool
    {
        private readonly LotteryDataManager _dataManager;
        private readonly string _baseDirectory;

        public DataMigrationTool()
        {
            _dataManager = new LotteryDataManager();
            // Both the backup and the source files are resolved under this folder, the current
            // user's local application data.
            _baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        /// <summary>
        /// 执行数据迁移
        /// </summary>
        public async Task<MigrationResult> ExecuteMigrationAsync()
        {
            var result = new MigrationResult();
            
            try
            {
                LogHelper.LogInfo("========== 开始数据迁移 ==========");

                // 1. 备份旧数据
                result.BackupPath = await BackupExistingDataAsync();
                LogHelper.LogInfo($"✓ 备份完成: {result.BackupPath}");

                // 2. 迁移各彩种数据
                var lotteryTypes = Enum.GetValues(typeof(LotteryType)).Cast<LotteryType>();
                foreach (var lotteryType in lotteryTypes)
                {
                    var typeResult = await MigrateLotteryTypeAsync(lotteryType);
                    result.TypeResults.Add(typeResult);
                    LogHelper.LogInfo($"✓ {lotteryType}: {typeResult.RecordsMigrated} 条记录已迁移");
                }

                // 3. 验证迁移结果
                await ValidateMigrationAsync(result);

                // Success here only means that no exception escaped. Types that were skipped or
                // failed still leave it true, and their outcome is in TypeResults.
                result.Success = true;
                result.Message = "数据迁移成功完成";
                LogHelper.LogInfo("========== 数据迁移完成 ==========");
                LogHelper.LogInfo(result.GetSummary());
            }
            catch (Exception ex)
            {
                // If the backup step throws, no type is migrated. In every case TypeResults holds
                // only the types processed before the failure.
                result.Success = false;
                result.Message = $"迁移失败: {ex.Message}";
                LogHelper.LogException(ex, "数据迁移失败");
            }

            return result;
        }

        /// <summary>
        /// 备份现有数据
        /// </summary>
        private async Task<string> BackupExistingDataAsync()
        {
            // The timestamp has one-second resolution, so two runs in the same second share one
            // folder, and overwrite lets the later copy replace the earlier one.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupDir = Path.Combine(_baseDirectory, "Backup", $"Migration_{timestamp}");
            Directory.CreateDirectory(backupDir);

            // 备份旧文件
            var oldFiles = Directory.GetFiles(_baseDirectory, "*.txt")
                                   .Where(f => !f.Contains("Backup") && !f.Contains("Temp"))
                                   .ToList();

            // Only .txt files directly in the base folder are copied. The exclusion tests the full
            // path for "Backup" or "Temp", so if the base folder's own path contains either word,
            // nothing is copied.
            foreach (var file in oldFiles)
            {
                var fileName = Path.GetFileName(file);
                var backupFile = Path.Combine(backupDir, fileName);
                // File.Copy is synchronous, so it runs on the thread pool, but the copies still
                // happen one after another.
                await Task.Run(() => File.Copy(file, backupFile, overwrite: true));
            }

            return backupDir;
        }

        /// <summary>
        /// 迁移单个彩种数据
        /// </summary>
        private async Task<LotteryTypeMigrationResult> MigrateLotteryTypeAsync(LotteryType lotteryType)
        {
            var result = new LotteryTypeMigrationResult { LotteryType = lotteryType };

            try
            {
                // 读取旧格式文件
                var oldFilePath = Path.Combine(_baseDirectory, $"{lotteryType}.txt");
                // A missing file leaves Success false, so a skipped type counts as a failure in
                // GetSummary.
                if (!File.Exists(oldFilePath))
                {
                    result.Message = "数据文件不存在,跳过";
                    return result;
                }

                // 解析旧格式数据
                var legacyIssues = await ParseOldDataFileAsync(oldFilePath, lotteryType);
                // Lines that could not be parsed have already been dropped, so RecordsFound counts
                // parsed records, not lines in the file.
                result.RecordsFound = legacyIssues.Count;

                if (legacyIssues.Count == 0)
                {
                    result.Message = "文件为空,跳过";
                    return result;
                }

                // 保存为新格式 - 使用 SaveLotteryDataAsync 批量保存
                await _dataManager.SaveLotteryDataAsync(lotteryType, legacyIssues);
                
                // 验证保存结果
                var savedData = await _dataManager.LoadLotteryDataAsync(lotteryType);
                // The check compares counts only. Success means the store returns as many records
                // for this type as were parsed, whatever those records contain.
                result.RecordsMigrated = savedData.Count;
                result.Success = result.RecordsMigrated == result.RecordsFound;
                result.Message = result.Success ? "迁移成功" : "记录数不匹配";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"迁移失败: {ex.Message}";
                LogHelper.LogException(ex, $"迁移 {lotteryType} 失败");
            }

            return result;
        }

        /// <summary>
        /// 解析旧格式数据文件
        /// </summary>
        private async Task<List<LotteryIssue>> ParseOldDataFileAsync(string filePath, LotteryType lotteryType)
        {
            var issues = new List<LotteryIssue>();

            try
            {
                // 按行读取文件内容
                var lines = await Task.Run(() => File.ReadAllLines(filePath, System.Text.Encoding.UTF8));

                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    // Unparsable lines are dropped without logging, because ParseLine returns null
                    // for them.
                    var issue = ParseLine(line, lotteryType);
                    if (issue != null)
                    {
                        issues.Add(issue);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"解析文件失败: {filePath}");
            }

            return issues;
        }

        /// <summary>
        /// 解析单行数据
        /// </summary>
        private LotteryIssue? ParseLine(string line, LotteryType lotteryType)
        {
            try
            {
                // Expected layout: draw time, issue number, then seven ball values, the last of
                // which is the special code. Fields beyond the ninth are ignored.
                var parts = line.Split(',');
                if (parts.Length < 9)
                    return null;

                // DateTime.Parse uses the current culture, and a format error is caught below and
                // turns the line into null. The issue number is kept untrimmed, while ball values
                // are trimmed.
                var issue = new LotteryIssue
                {
                    LotteryType = lotteryType.ToString(),
                    DrawTime = DateTime.Parse(parts[0]),
                    IssueNumber = parts[1]
                };

                // 解析号码
                if (parts.Length >= 9)
                {
                    issue.Ball1 = parts[2].Trim();
                    issue.Ball2 = parts[3].Trim();
                    issue.Ball3 = parts[4].Trim();
                    issue.Ball4 = parts[5].Trim();
                    issue.Ball5 = parts[6].Trim();
                    issue.Ball6 = parts[7].Trim();
                    issue.Ball7 = parts[8].Trim(); // 特码
                    // AttributeStrategy parses SpecialCode as an integer, so this seventh field
                    // drives its tail counts.
                    issue.SpecialCode = issue.Ball7;
                }

                return issue;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 验证迁移结果
        /// </summary>
        private async Task ValidateMigrationAsync(MigrationResult result)
        {
            // Only types whose counts matched are queried, and a null statistics result is
            // replaced by a fixed message.
            foreach (var typeResult in result.TypeResults.Where(r => r.Success))
            {
                var stats = await _dataManager.GetDataStatisticsAsync(typeResult.LotteryType);
                typeResult.ValidationMessage = stats?.ToString() ?? "无法获取统计信息";
            }
        }

        /// <summary>
        /// 清理旧文件(可选)
        /// </summary>
        public async Task CleanupOldFilesAsync()
        {
            await Task.Run(() =>
            {
                foreach (var lotteryType in Enum.GetValues(typeof(LotteryType)).Cast<LotteryType>())
                {
                    var oldFilePath = Path.Combine(_baseDirectory, $"{lotteryType}.txt");
                    if (File.Exists(oldFilePath))
                    {
                        // Files go into the shared Backup folder, not the timestamped migration
                        // folder. File.Move without overwrite throws if Backup already holds a
                        // file with that name, which ends the loop and surfaces from the returned
                        // task.
                        var backupPath = Path.Combine(_baseDirectory, "Backup", 
                                                     Path.GetFileName(oldFilePath));
                        var directory = Path.GetDirectoryName(backupPath);
                        if (!string.IsNullOrEmpty(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }
                        File.Move(oldFilePath, backupPath);
                        LogHelper.LogInfo($"旧文件已移动: {oldFilePath} -> {backupPath}");
                    }
                }
            });
        }
    }

    /// <summary>
    /// 迁移结果
    /// </summary>
    public class MigrationResult
    {
        /// <summary>是否成功</summary>
        public bool Success { get; set; }

        /// <summary>消息</summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>备份路径</summary>
        public string BackupPath { get; set; } = string.Empty;

        /// <summary>各彩种迁移结果</summary>
        public List<LotteryTypeMigrationResult> TypeResults { get; set; } = new();

        /// <summary>获取摘要信息</summary>
        public string GetSummary()
        {
            // The total sums RecordsMigrated, which comes from reloading the store. The per-type
            // lines show found and migrated counts side by side, so mismatches and skipped types
            // are visible.
            var summary = $"迁移结果: {(Success ? "成功" : "失败")}\n";
            summary += $"备份路径: {BackupPath}\n";
            summary += $"总计: {TypeResults.Count} 个彩种\n";
            summary += $"成功: {TypeResults.Count(r => r.Success)} 个\n";
            summary += $"失败: {TypeResults.Count(r => !r.Success)} 个\n";
            summary += $"总记录数: {TypeResults.Sum(r => r.RecordsMigrated)}\n\n";
            
            summary += "详细信息:\n";
            foreach (var typeResult in TypeResults)
            {
                summary += $"  {typeResult.LotteryType}: {typeResult.RecordsFound} -> {typeResult.RecordsMigrated} ({typeResult.Message})\n";
            }

            return summary;
        }
    }

    /// <summary>
    /// 彩种迁移结果
    /// </summary>
    public class LotteryTypeMigrationResult
    {
        /// <summary>彩种类型</summary>
        public LotteryType LotteryType { get; set; }

        /// <summary>是否成功</summary>
        public bool Success { get; set; }

        /// <summary>找到的记录数</summary>
        public int RecordsFound { get; set; }

        /// <summary>迁移的记录数</summary>
        public int RecordsMigrated { get; set; }

        /// <summary>消息</summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>验证消息</summary>
        public string ValidationMessage { get; set; } = string.Empty;
    }
}
