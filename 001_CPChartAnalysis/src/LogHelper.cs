/*
 * Logs asynchronously to a file. Level-filtered calls format a timestamped line, record the plain
 * message as the last message and enqueue the line. A background thread, started by the static
 * constructor, wakes every 150 ms, drains the queue into one string and appends it to a per-day
 * file in the log directory. LogCriticalSync writes directly on the caller's thread and falls back
 * to the queue only if that write throws. The directory defaults to a Logs folder under
 * LocalApplicationData and can be moved with SetLogDirectory. The writer reads _logDirectory on
 * each cycle, so later batches follow the new path.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Threading;
using System.Security.AccessControl; 
using System.Security.Principal;

namespace CP_ChartAnalysis
{
    public static class LogHelper
    {
        private static readonly object _logLock = new object();
        
        // 默认路径：LocalAppData
        private static string _logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
            "Logs");

        // 实时内存日志
        private static string _lastLogMessage = "System Initializing...";
        /// <summary>
        /// Holds the unformatted message from the latest WriteLog or LogCriticalSync call, or a
        /// note from SetLogDirectory, for display without reading the file.
        /// </summary>
        public static string LastLogMessage => _lastLogMessage;
        
        /// <summary>
        /// Lets LogCriticalSync skip its directory check once it has created or found the
        /// directory, or once SetLogDirectory has done so.
        /// </summary>
        private static bool _logDirChecked = false;

        // 队列相关
        private static readonly ConcurrentQueue<string> _logQueue = new ConcurrentQueue<string>();
        private static readonly Thread _logWriterThread;
        /// <summary>
        /// Volatile so the writer thread sees a change made from another thread on its next loop
        /// check.
        /// </summary>
        private static volatile bool _logWriterRunning = true;

        // 静态构造函数，启动线程和初始化
        static LogHelper()
        {
            // 1. 启动后台线程
            _logWriterThread = new Thread(BackgroundLogWriter)
            {
                IsBackground = true,
                Name = "LogWriterThread",
                Priority = ThreadPriority.BelowNormal
            };
            // Static field initializers, including _consoleOutputEnabled = false and _minLogLevel
            // = Info, have already run here even though some are declared further down.
            _logWriterThread.Start();
            
            // 2. 自动执行初始化
            Initialize();
        }

        /// <summary>
        /// Because the thread is a background thread, entries still in the queue when the process
        /// ends are not written.
        /// </summary>
        private static void BackgroundLogWriter()
        {
            var sb = new StringBuilder();
            while (_logWriterRunning)
            {
                // Sleeping between drains batches the writes: three LogInfo calls within one 150
                // ms window end up in a single AppendAllText.
                Thread.Sleep(150);
                
                if (!_logQueue.IsEmpty)
                {
                    sb.Clear();
                    // Keeps dequeuing until the queue is empty, so entries enqueued while draining
                    // join this batch.
                    while (_logQueue.TryDequeue(out string? item))
                    {
                        sb.Append(item); // item is non-null within while loop
                    }

                    if (sb.Length > 0)
                    {
                        try
                        {
                            // 确保目录存在
                            if (!Directory.Exists(_logDirectory))
                                Directory.CreateDirectory(_logDirectory);
                                
                            // The file name is computed at write time, not enqueue time, so a line
                            // queued just before midnight can land in the next day's file while
                            // keeping its earlier timestamp.
                            File.AppendAllText(GetTodayLogFilePath(), sb.ToString());
                        }
                        catch (Exception ex)
                        {
                            // 使用 Console.WriteLine 作为最后的手段
                            try { Console.WriteLine($"[FATAL] Log Write Failed: {ex.Message}"); } catch {}
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// 设置日志目录 (供Config引用)
        /// </summary>
        public static void SetLogDirectory(string path)
        {
            try
            {
                // Appends Logs to the given folder: passing D:\App gives D:\App\Logs. The field
                // changes before the directory is created, so if creation throws, later writes
                // still target the new path.
                _logDirectory = Path.Combine(path, "Logs");
                if (!Directory.Exists(_logDirectory)) Directory.CreateDirectory(_logDirectory);
                _logDirChecked = true;
                
                _lastLogMessage = "Log path set: " + _logDirectory;
                if (_consoleOutputEnabled)
                {
                    Console.WriteLine($"[INFO] 日志路径已重置为: {_logDirectory}");
                }
            }
            catch (Exception ex)
            {
                if (_consoleOutputEnabled)
                {
                    Console.WriteLine($"[ERROR] 设置日志路径失败: {ex.Message}");
                }
            }
        }
        
        /// <summary>
        /// 初始化日志系统
        /// </summary>
        public static void Initialize()
        {            
            // When console output has been enabled beforehand, this also echoes the path and
            // queues an initialization line through LogInfo.
            try
            {
                // 确保日志目录存在
                if (!Directory.Exists(_logDirectory))
                {
                    Directory.CreateDirectory(_logDirectory);
                }
                
                if (_consoleOutputEnabled)
                {
                    Console.WriteLine($"[INFO] 日志系统初始化成功。路径: {_logDirectory}");
                    LogInfo("=== Log System Initialized ===");
                }
            }
            catch (Exception ex)
            {
                if (_consoleOutputEnabled)
                {
                    Console.WriteLine($"[ERROR] 日志系统初始化失败: {ex.Message}");
                }
            }
        }

        public static void CleanupOldLogs(int daysToKeep = 7) 
        {
            // Deletes nothing; daysToKeep is not read, and the only effect is the console notice.
            if (_consoleOutputEnabled)
                Console.WriteLine("[INFO] 日志清理功能已禁用");
        }
        
        #region 日志级别管理
        /// <summary>
        /// 日志级别枚举
        /// </summary>
        public enum LogLevel
        {
            /// <summary>
            /// The numeric order matters because every filter compares with &gt;; a call is dropped
            /// when _minLogLevel is greater than its own level.
            /// </summary>
            Debug = 0,   // 调试信息
            Info = 1,    // 一般信息
            Warning = 2, // 警告
            Error = 3    // 错误
        }
        
        /// <summary>
        /// 当前日志级别（默认Info，生产环境不输出Debug）
        /// </summary>
        private static LogLevel _minLogLevel = LogLevel.Info;
        
        /// <summary>
        /// 设置最小日志输出级别
        /// </summary>
        /// <param name="level">最小日志级别</param>
        public static void SetLogLevel(LogLevel level)
        {
            _minLogLevel = level;
            // The confirmation goes through LogInfo, so it is itself dropped when the new level is
            // Warning or Error.
            LogInfo($"日志级别已设置为: {level}");
        }
        
        /// <summary>
        /// 控制台输出开关（默认关闭，防止UI阻塞）
        /// </summary>
        private static bool _consoleOutputEnabled = false; // 默认关闭，只写文件
        
        /// <summary>
        /// 启用/禁用控制台输出
        /// </summary>
        /// <param name="enabled">是否启用</param>
        public static void SetConsoleOutput(bool enabled)
        {
            _consoleOutputEnabled = enabled;
        }
        
        /// <summary>
        /// 获取当前日志级别
        /// </summary>
        public static LogLevel CurrentLogLevel => _minLogLevel;
        #endregion
        
        #region 日志方法
        /// <summary>
        /// 同步写入关键日志（不经过队列，直接写文件）
        /// </summary>
        public static void LogCriticalSync(string message)
        {
            // Ignores _minLogLevel and appends directly to today's file on the caller's thread,
            // without the queue or any lock.
            try
            {
                _lastLogMessage = message;
                var logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [CRITICAL] {message}{Environment.NewLine}";

                // Checks the directory only once per process unless SetLogDirectory runs first;
                // after that the append relies on the directory still existing.
                if (!_logDirChecked)
                {
                    if (!Directory.Exists(_logDirectory))
                        Directory.CreateDirectory(_logDirectory);
                    _logDirChecked = true;
                }

                File.AppendAllText(GetTodayLogFilePath(), logEntry);
            }
            catch (Exception ex)
            {
                try { Console.WriteLine($"[FATAL] LogCriticalSync Failed: {ex.Message}"); } catch {}

                // 直接写入失败时退回到队列
                try
                {
                    // The fallback line takes a new timestamp at the moment of failure, so it can
                    // differ slightly from the failed attempt.
                    var fallbackEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [CRITICAL] {message}{Environment.NewLine}";
                    _logQueue.Enqueue(fallbackEntry);
                }
                catch {}
            }
        }

        /// <summary>
        /// 记录调试日志（生产环境不输出）
        /// </summary>
        public static void LogDebug(string message)
        {
            // 性能优化：调试日志在非Debug级别时完全跳过
            if (_minLogLevel > LogLevel.Debug) return;
            // With the default Info level, Info(1) > Debug(0), so this line is not reached.
            WriteLog("DEBUG", message);
        }

        /// <summary>
        /// 记录一般信息
        /// </summary>
        public static void LogInfo(string message)
        {
            // For example, after SetLogLevel(Warning), Warning(2) > Info(1) and the call returns
            // here.
            if (_minLogLevel > LogLevel.Info) return;
            WriteLog("INFO", message);
        }

        /// <summary>
        /// 记录警告信息
        /// </summary>
        public static void LogWarning(string message)
        {
            if (_minLogLevel > LogLevel.Warning) return;
            WriteLog("WARNING", message);
        }

        /// <summary>
        /// 记录错误信息
        /// </summary>
        public static void LogError(string message)
        {
            // With the four defined levels this never returns early, because no level is greater
            // than Error.
            if (_minLogLevel > LogLevel.Error) return;
            WriteLog("ERROR", message);
        }

        /// <summary>
        /// 记录异常信息
        /// </summary>
        public static void LogException(Exception ex, string additionalMessage = "")
        {
            // Shares the Error threshold, so exceptions are kept at every defined level.
            if (_minLogLevel > LogLevel.Error) return;
            
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(additionalMessage))
            {
                sb.AppendLine(additionalMessage);
            }
            sb.AppendLine($"异常类型: {ex.GetType().FullName}");
            sb.AppendLine($"异常消息: {ex.Message}");
            sb.AppendLine($"堆栈跟踪: {ex.StackTrace}");
            
            // Only the first inner exception is included; deeper nested exceptions are not walked.
            if (ex.InnerException != null)
            {
                sb.AppendLine($"内部异常: {ex.InnerException.Message}");
                if (!string.IsNullOrEmpty(ex.InnerException.StackTrace))
                {
                    sb.AppendLine($"内部异常堆栈: {ex.InnerException.StackTrace}");
                }
            }
            
            // The multi-line text becomes one queued entry tagged EXCEPTION, with the timestamp
            // only on its first line.
            WriteLog("EXCEPTION", sb.ToString());
        }
        #endregion
        
        #region 私有方法
        private static void WriteLog(string logLevel, string message)
        {
            try 
            {
                // The timestamp is taken at call time, not when the background thread writes the
                // line.
                var logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{logLevel}] {message}{Environment.NewLine}";
                
                // 更新内存
                _lastLogMessage = message; // 保存纯净消息
                
                // 加入队列，不走任何锁
                _logQueue.Enqueue(logEntry);
                
                if (_consoleOutputEnabled)
                {
                    // TrimEnd removes the trailing newline that the file format needs, so the
                    // console does not print blank lines.
                    Console.WriteLine(logEntry.TrimEnd());
                }
            }
            catch 
            {
                // 将错误吞没，绝不让日志错误拖死主程序
            }
        }

        private static async Task CleanupOldLogsAsync(int daysToKeep)
        {
            await Task.CompletedTask;
        }
        #endregion

        /// <summary>
        /// 直接写入测试文件，检查日志目录是否可写。
        /// </summary>
        public static bool ForceWriteTest(string message)
        {
            // Overwrites write_test.txt in the log directory on each call and never touches the
            // daily log or the queue.
            try
            {
                if (!Directory.Exists(_logDirectory)) Directory.CreateDirectory(_logDirectory);
                var testFile = Path.Combine(_logDirectory, $"write_test.txt");
                File.WriteAllText(testFile, $"[{DateTime.Now}] {message}");
                return true;
            }
            catch (Exception ex)
            {
                // 如果连这里都报错，那就是 Config 路径本身有问题
                 Console.WriteLine($"[CRITICAL] ForceWriteTest Failed: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// 获取当前日志目录路径
        /// </summary>
        public static string GetCurrentLogDirectory() => _logDirectory;
        
        /// <summary>
        /// 获取当前日志文件路径
        /// </summary>
        public static string GetCurrentLogFilePath() => GetTodayLogFilePath();
        
        /// <summary>
        /// 获取今天的日志文件路径
        /// </summary>
        public static string GetTodayLogFilePath()
        {
            // The name comes from the local date, for example Log_yyyy-MM-dd.txt, so it rolls over
            // at local midnight and follows the current _logDirectory.
            var fileName = $"Log_{DateTime.Now:yyyy-MM-dd}.txt";
            return Path.Combine(_logDirectory, fileName);
        }
    }
}
