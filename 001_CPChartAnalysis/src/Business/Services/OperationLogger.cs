/*
 * Keeps a process-wide record of operation events in two places. One is an in-memory list read
 * back by GetRecentLogs; the other is one text line per event appended to a dated file in a Logs
 * folder under local application data. The file path is fixed when the single instance is built,
 * so later entries all go to that date's file. Writing and listing share one lock, and
 * ClearOldLogs works on the folder alone without touching the in-memory list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 操作记录条目
    /// </summary>
    public class OperationLogEntry
    {
        public DateTime Timestamp { get; set; }
        public string OperationType { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
    }

    /// <summary>
    /// 操作记录器单例
    /// 用于记录系统运行时的重要事件
    /// </summary>
    public class OperationLogger
    {
        private static OperationLogger? _instance;
        public static OperationLogger Instance => _instance ??= new OperationLogger();

        private List<OperationLogEntry> _logs = new();
        private readonly string _logFilePath;
        private readonly object _lock = new();

        private OperationLogger()
        {
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Logs");
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }
            _logFilePath = Path.Combine(logDir, $"operations_{DateTime.Now:yyyyMMdd}.log");
        }

        /// <summary>
        /// 记录操作
        /// </summary>
        public void LogOperation(string operationType, string description, string details = "")
        {
            var entry = new OperationLogEntry
            {
                Timestamp = DateTime.Now,
                OperationType = operationType,
                Description = description,
                Details = details
            };

            // Adding to the list and appending to the file under the same lock keeps file lines in
            // list order and stops writes from this instance interleaving.
            lock (_lock)
            {
                _logs.Add(entry);
                WriteToFile(entry);
            }
        }

        private void WriteToFile(OperationLogEntry entry)
        {
            try
            {
                string logLine = $"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss}] [{entry.OperationType}] {entry.Description}";
                if (!string.IsNullOrEmpty(entry.Details))
                {
                    logLine += $" | {entry.Details}";
                }
                // Any file error is swallowed, so the entry stays in memory even when it never
                // reaches disk.
                File.AppendAllText(_logFilePath, logLine + Environment.NewLine);
            }
            catch { /* Ignore file errors */ }
        }

        /// <summary>
        /// 获取最近的操作记录
        /// </summary>
        public List<OperationLogEntry> GetRecentLogs(int count = 100)
        {
            lock (_lock)
            {
                // Returns a new list, newest first, so callers can enumerate it after the lock is
                // released. The entries themselves are the same objects that the log holds.
                return _logs.OrderByDescending(l => l.Timestamp).Take(count).ToList();
            }
        }

        /// <summary>
        /// 清理旧记录
        /// </summary>
        public void ClearOldLogs(int daysToKeep = 30)
        {
            try
            {
                var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Logs");
                if (Directory.Exists(logDir))
                {
                    var files = Directory.GetFiles(logDir, "operations_*.log");
                    foreach (var file in files)
                    {
                        var fi = new FileInfo(file);
                        // Age comes from the file's creation time, not the date in its name.
                        // Because one try wraps the whole loop, the first failing file ends the
                        // pass for any remaining files.
                        if ((DateTime.Now - fi.CreationTime).TotalDays > daysToKeep)
                        {
                            File.Delete(file);
                        }
                    }
                }
            }
            catch { /* Ignore errors */ }
        }
    }
}
