/*
 * Builds per-lottery-type file and folder paths under the local application-data folder, using
 * Data, Backup, Logs, Cache/<type> and Data/Temp subfolders and naming each file from the
 * LotteryType enum's text. Most getters create their target folder before returning, so a caller
 * can write to the path at once. GetAllLotteryDataFiles and CleanupTempFiles only read and never
 * create folders. Temp files carry a lottery-type prefix and a _temp suffix, and CleanupTempFiles
 * matches those names when deleting.
 */
using System;
using System.IO;
using CP_ChartAnalysis.Business.Models.Betting;

namespace CP_ChartAnalysis.Business.Helpers
{
    /// <summary>
    /// 文件路径管理辅助类
    /// 业务层路径管理工具
    /// </summary>
    public static class FilePathHelper
    {
        // 应用程序数据根目录
        private static readonly string BaseDirectory = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);

        // 数据文件子目录
        private static readonly string DataDirectory = Path.Combine(BaseDirectory, "Data");

        // 备份文件子目录
        private static readonly string BackupDirectory = Path.Combine(BaseDirectory, "Backup");

        #region 彩种数据文件路径 (lotteryType.txt格式)

        /// <summary>
        /// 获取彩种开奖数据文件路径
        /// 格式: lotteryType.txt (如 DLT.txt, SSQ.txt, FC3D.txt, PL3.txt)
        /// </summary>
        public static string GetLotteryDataFilePath(LotteryType lotteryType)
        {
            EnsureDirectoryExists(DataDirectory);
            return Path.Combine(DataDirectory, $"{lotteryType}.txt");
        }

        /// <summary>
        /// 获取彩种SQLite数据库文件路径
        /// 格式: Lottery_DLT.db
        /// </summary>
        public static string GetLotteryDatabasePath(LotteryType lotteryType)
        {
            EnsureDirectoryExists(DataDirectory);
            return Path.Combine(DataDirectory, $"Lottery_{lotteryType}.db");
        }

        /// <summary>
        /// 获取备份文件路径
        /// </summary>
        public static string GetBackupFilePath(LotteryType lotteryType, DateTime? backupTime = null)
        {
            EnsureDirectoryExists(BackupDirectory);
            // Uses local time to the second, so a name looks like DLT_Backup_ followed by
            // yyyyMMdd_HHmmss. Passing backupTime gives a repeatable name.
            var timestamp = (backupTime ?? DateTime.Now).ToString("yyyyMMdd_HHmmss");
            return Path.Combine(BackupDirectory, $"{lotteryType}_Backup_{timestamp}.txt");
        }

        /// <summary>
        /// 获取彩种配置文件路径
        /// </summary>
        public static string GetConfigFilePath(LotteryType lotteryType)
        {
            EnsureDirectoryExists(DataDirectory);
            return Path.Combine(DataDirectory, $"{lotteryType}_Config.json");
        }

        /// <summary>
        /// 获取彩种日志文件路径
        /// </summary>
        public static string GetLogFilePath(LotteryType lotteryType)
        {
            var logDirectory = Path.Combine(BaseDirectory, "Logs");
            EnsureDirectoryExists(logDirectory);
            // The date part gives one log file per lottery type per local calendar day.
            var date = DateTime.Now.ToString("yyyy-MM-dd");
            return Path.Combine(logDirectory, $"{lotteryType}_{date}.log");
        }

        /// <summary>
        /// 获取彩种缓存目录
        /// </summary>
        public static string GetCacheDirectory(LotteryType lotteryType)
        {
            var cacheDir = Path.Combine(BaseDirectory, "Cache", lotteryType.ToString());
            EnsureDirectoryExists(cacheDir);
            return cacheDir;
        }

        #endregion

        #region 目录和辅助方法

        /// <summary>
        /// 获取所有彩种数据文件
        /// </summary>
        public static string[] GetAllLotteryDataFiles()
        {
            // Never creates the folder. It returns every top-level .txt in Data, not only files
            // named after a known lottery type. Files in Data/Temp are excluded because GetFiles
            // searches the top level only.
            if (!Directory.Exists(DataDirectory))
            {
                return Array.Empty<string>();
            }
            return Directory.GetFiles(DataDirectory, "*.txt");
        }

        /// <summary>
        /// 检查数据文件是否存在
        /// </summary>
        public static bool DataFileExists(LotteryType lotteryType)
        {
            // Going through GetLotteryDataFilePath creates the Data folder as a side effect, even
            // when the answer is false.
            return File.Exists(GetLotteryDataFilePath(lotteryType));
        }

        private static void EnsureDirectoryExists(string directory)
        {
            if (!Directory.Exists(directory))
            {
                // CreateDirectory also builds any missing parent folders, so a nested path like
                // Cache/<type> needs no separate step.
                Directory.CreateDirectory(directory);
            }
        }

        #endregion

        #region 临时文件管理

        /// <summary>
        /// 获取临时文件路径
        /// </summary>
        public static string GetTempFilePath(LotteryType lotteryType, string suffix = "")
        {
            var tempDir = Path.Combine(DataDirectory, "Temp");
            EnsureDirectoryExists(tempDir);
            // A null or empty suffix gives <type>_temp.txt, and a suffix of part1 gives
            // <type>_part1_temp.txt.
            var fileName = string.IsNullOrEmpty(suffix)
                ? $"{lotteryType}_temp.txt"
                : $"{lotteryType}_{suffix}_temp.txt";
            return Path.Combine(tempDir, fileName);
        }

        /// <summary>
        /// 清理临时文件
        /// </summary>
        public static void CleanupTempFiles(LotteryType? lotteryType = null)
        {
            var tempDir = Path.Combine(DataDirectory, "Temp");
            if (!Directory.Exists(tempDir)) return;

            // With a type, <type>_*.txt matches that type's temp files with or without a suffix.
            // Without a type, *_temp.txt matches temp files of every type.
            var pattern = lotteryType.HasValue
                ? $"{lotteryType.Value}_*.txt"
                : "*_temp.txt";

            foreach (var file in Directory.GetFiles(tempDir, pattern))
            {
                // Each delete is tried on its own, so a locked or vanished file is skipped and the
                // remaining files are still removed.
                try { File.Delete(file); }
                catch { /* 忽略删除失败 */ }
            }
        }

        #endregion
    }
}
