/*
 * Imports lottery draw results from a comma-separated text file into the repository, and records
 * each import attempt as a migration log. MigrateFromTextFileAsync reads every line and builds one
 * LotteryIssue per usable line. Each issue gets padded ball numbers, an issue number made from the
 * type, draw date and short issue, and zodiac and color names filled in by FillZodiacAndColor.
 * Duplicates within the file are dropped in memory, then the whole list goes to the repository's
 * batch save, whose returned count is what the method reports. ValidateMigrationAsync only checks
 * that the repository holds at least one record, and the JSON entry point always returns 0.
 */
namespace CP_ChartAnalysis.Data.Services { using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
    using CP_ChartAnalysis.Data.Models;
    using CP_ChartAnalysis.Data.Repositories;
using Newtonsoft.Json;

    /// <summary>
    /// 数据迁移服务（从文本文件导入数据）
    /// </summary>
    public class DataMigrationService
    {
        /// <summary>
        /// Injected through the constructor and used for three things: batch saving issues, writing
        /// migration logs and counting records.
        /// </summary>
        private readonly ILotteryRepository _repository;

        public DataMigrationService(ILotteryRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// 从文本文件迁移数据
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="lotteryType">彩票类型</param>
        /// <returns>迁移的记录数</returns>
        public async Task<int> MigrateFromTextFileAsync(string filePath, string lotteryType)
        {
            // The log starts as STARTED and is written to the repository on each exit: missing
            // file, success, or an exception caught below.
            var log = new MigrationLog
            {
                SourceFile = filePath,
                MigrationDate = DateTime.Now,
                Status = "STARTED"
            };

            try
            {
                LogHelper.LogInfo($"开始从文本文件导入数据: {filePath} (类型: {lotteryType})");

                // A missing file does not throw. It is recorded as FAILED and the method returns
                // 0.
                if (!File.Exists(filePath))
                {
                    log.Status = "FAILED";
                    log.ErrorMessage = "文件不存在";
                    await _repository.AddMigrationLogAsync(log);
                    return 0;
                }

                // All lines are read at once with Encoding.Default, so the whole file is held in
                // memory before parsing starts.
                var lines = File.ReadAllLines(filePath, System.Text.Encoding.Default);
                var issues = new List<LotteryIssue>();
                var seenInMemory = new HashSet<string>(); // 内存去重：避免同一期数据重复导入
                int skippedCount = 0;

                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // An error while parsing one line is caught here, so only that line is dropped
                    // and the remaining lines are still processed.
                    try
                    {
                        var parts = line.Split(',');
                        // Lines with fewer than nine comma-separated fields are skipped without
                        // logging, and any fields past the ninth are ignored.
                        if (parts.Length < 9) continue;

                        // 解析数据
                        // 格式: DrawTime, Issue, Ball1..Ball6, SpecialBall
                        // 例如: 2025/11/26 21:17, 25035, 08,09,12,28,29,47, T 12

                        if (!DateTime.TryParse(parts[0].Trim(), out var drawTime))
                        {
                            // An unparseable draw time falls back to the current time, which also
                            // puts today's date into the issue number.
                            drawTime = DateTime.Now;
                        }

                        // PadLeft only pads short values, so "7" becomes "007" while "25035" stays
                        // unchanged. With type X and a 2025/11/26 draw, the second gives issue
                        // number "X-2025112625035".
                        string shortIssue = parts[1].Trim().PadLeft(3, '0');
                        string issueNumber = lotteryType + "-" + drawTime.ToString("yyyyMMdd") + shortIssue;

                        // Only the first line with a given issue number is kept. Later lines with
                        // the same number are counted in skippedCount and never reach the batch
                        // save.
                        if (seenInMemory.Contains(issueNumber))
                        {
                            skippedCount++;
                            continue;
                        }
                        seenInMemory.Add(issueNumber);

                        // Ball7 comes from a field such as " T 12": removing "T" and trimming
                        // gives "12". Every ball is then padded to two digits, so "8" becomes
                        // "08".
                        var issue = new LotteryIssue
                        {
                            IssueNumber = issueNumber,
                            DrawTime = drawTime,
                            Ball1 = parts[2].Trim().PadLeft(2, '0'),
                            Ball2 = parts[3].Trim().PadLeft(2, '0'),
                            Ball3 = parts[4].Trim().PadLeft(2, '0'),
                            Ball4 = parts[5].Trim().PadLeft(2, '0'),
                            Ball5 = parts[6].Trim().PadLeft(2, '0'),
                            Ball6 = parts[7].Trim().PadLeft(2, '0'),
                            Ball7 = parts[8].Replace("T", "").Trim().PadLeft(2, '0'),
                            LotteryType = lotteryType,
                            CreatedAt = DateTime.Now
                        };

                        // 补充特码和生肖
                        issue.SpecialCode = issue.Ball7;

                        // 补充波色和生肖属性 (调用私有方法)
                        FillZodiacAndColor(issue);

                        // 加入列表，而不是直接保存
                        // 数据库重复检查由 BatchSaveIssueDataAsync 统一处理，避免双重检查
                        issues.Add(issue);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogError($"解析行失败: {line}, 错误: {ex.Message}");
                    }
                }

                // 批量保存（数据库检查重复）
                int savedCount = 0;
                if (issues.Count > 0)
                {
                    // The repository decides which parsed issues already exist in the database, so
                    // savedCount can be lower than issues.Count.
                    savedCount = await _repository.BatchSaveIssueDataAsync(issues, lotteryType);
                    LogHelper.LogInfo($"[DataMigration] 成功从文本导入 {savedCount} 条新数据，" +
                        $"(解析了 {issues.Count} 条，内存去重跳过 {skippedCount} 条)");
                }
                else
                {
                    LogHelper.LogInfo($"没有新数据需要导入，跳过 {skippedCount} 条重复数据");
                }

                // RecordsMigrated stores the repository's saved count, not the number of parsed
                // lines.
                log.RecordsMigrated = savedCount;
                log.Status = "SUCCESS";
                await _repository.AddMigrationLogAsync(log);

                return savedCount;
            }
            catch (Exception ex)
            {
                log.Status = "FAILED";
                log.ErrorMessage = ex.Message;
                await _repository.AddMigrationLogAsync(log);
                LogHelper.LogError($"数据导入失败: {ex.Message}");
                // The exception is rethrown after the FAILED log is written, so callers still see
                // the failure.
                throw;
            }
        }

        /// <summary>
        /// 补充数据的生肖和波色属性
        /// </summary>
        private void FillZodiacAndColor(Models.LotteryIssue issue)
        {
            // Signs come from the library's number-to-zodiac mapping of the current lunar year.
            issue.Animal1 = CP_ChartAnalysis.Business.Helpers.ZodiacMappingHelper.GetZodiac(issue.Ball1);
            issue.Animal2 = CP_ChartAnalysis.Business.Helpers.ZodiacMappingHelper.GetZodiac(issue.Ball2);
            issue.Animal3 = CP_ChartAnalysis.Business.Helpers.ZodiacMappingHelper.GetZodiac(issue.Ball3);
            issue.Animal4 = CP_ChartAnalysis.Business.Helpers.ZodiacMappingHelper.GetZodiac(issue.Ball4);
            issue.Animal5 = CP_ChartAnalysis.Business.Helpers.ZodiacMappingHelper.GetZodiac(issue.Ball5);
            issue.Animal6 = CP_ChartAnalysis.Business.Helpers.ZodiacMappingHelper.GetZodiac(issue.Ball6);
            issue.Animal7 = CP_ChartAnalysis.Business.Helpers.ZodiacMappingHelper.GetZodiac(issue.Ball7);

            // 兼容：Zodiac 实际上就是 Animal7
            issue.Zodiac = issue.Animal7;

            // Colors are looked up from the same padded two-digit ball strings that were used for
            // the zodiac names.
            issue.Color1 = CP_ChartAnalysis.Core.Helpers.WaveColorHelper.GetColorName(issue.Ball1);
            issue.Color2 = CP_ChartAnalysis.Core.Helpers.WaveColorHelper.GetColorName(issue.Ball2);
            issue.Color3 = CP_ChartAnalysis.Core.Helpers.WaveColorHelper.GetColorName(issue.Ball3);
            issue.Color4 = CP_ChartAnalysis.Core.Helpers.WaveColorHelper.GetColorName(issue.Ball4);
            issue.Color5 = CP_ChartAnalysis.Core.Helpers.WaveColorHelper.GetColorName(issue.Ball5);
            issue.Color6 = CP_ChartAnalysis.Core.Helpers.WaveColorHelper.GetColorName(issue.Ball6);
            issue.Color7 = CP_ChartAnalysis.Core.Helpers.WaveColorHelper.GetColorName(issue.Ball7);
        }

        /// <summary>
        /// 从JSON文件迁移数据（保留旧方法以兼容）
        /// </summary>
        public async Task<int> MigrateFromJsonAsync(string jsonFilePath)
        {
            // 不再支持JSON，返回0
            await Task.Yield();
            // The file path is ignored. Task.Yield keeps the method asynchronous before it returns
            // 0.
            return 0;
        }

        /// <summary>
        /// 验证迁移结果
        /// </summary>
        public async Task<MigrationValidationResult> ValidateMigrationAsync(string filePath)
        {
            // The file path is not used. Validation depends only on the repository's total count,
            // queried with a null argument, and passes whenever that count is above zero.
            var dbCount = await _repository.GetTotalCountAsync(null);

            return new MigrationValidationResult
            {
                DatabaseRecordCount = dbCount,
                IsValid = dbCount > 0
            };
        }
    }

    /// <summary>
    /// 迁移验证结果
    /// </summary>
    public class MigrationValidationResult
    {
        public int JsonRecordCount { get; set; }
        public int DatabaseRecordCount { get; set; }
        public bool IsValid { get; set; }

        public override string ToString()
        {
            // Only the database count is reported. IsValid and JsonRecordCount are left out.
            return $"数据库记录数: {DatabaseRecordCount}";
        }
    }
}
