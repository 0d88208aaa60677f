/*
 * Wraps common System.IO file and directory calls behind a lazily created singleton that holds no
 * state. Most operations catch exceptions, log them through LogHelper and report failure through
 * the return value (false, null or DateTime.MinValue), so callers must check results rather than
 * expect exceptions. Read and write methods fall back to Encoding.Default when no encoding is
 * given, which keeps files written and read here consistent with each other.
 */
using System;
using System.IO;
using System.Text;
using CP_ChartAnalysis.Data.Services;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 文件操作服务
    /// 提供文件读写、目录操作等功能
    /// </summary>
    public class FileOperationService
    {
        /// <summary>
        /// Built on first access to Instance. The constructor does nothing, so there is no setup
        /// order to respect.
        /// </summary>
        private static readonly Lazy<FileOperationService> _instance = new Lazy<FileOperationService>(() => new FileOperationService());
        
        public static FileOperationService Instance => _instance.Value;

        private FileOperationService() { }

        /// <summary>
        /// 清理目录内容
        /// </summary>
        /// <param name="path">目录路径</param>
        /// <param name="recursive">是否删除子目录</param>
        /// <returns>操作是否成功</returns>
        public bool DeleteDirectory(string path, bool recursive = true)
        {
            // Despite the name, only the directory's contents are removed and the directory itself
            // stays. With recursive false, top-level files are deleted and subdirectories are left
            // in place, and the call still returns true.
            try
            {
                if (!Directory.Exists(path))
                {
                    LogHelper.LogWarning($"【文件操作】- 目录不存在: {path}");
                    // A missing directory only logs a warning and returns false.
                    return false;
                }

                // 删除目录下的内容
                var dirInfo = new DirectoryInfo(path);
                foreach (var fileInfo in dirInfo.GetFileSystemInfos())
                {
                    if (fileInfo is DirectoryInfo directory)
                    {
                        if (recursive)
                        {
                            // Delete(true) removes the subdirectory together with everything
                            // beneath it.
                            directory.Delete(true);
                            LogHelper.LogInfo($"【文件操作】- 已删除子目录: {directory.FullName}");
                        }
                    } else if (fileInfo is FileInfo file)
                    {
                        file.Delete();
                        LogHelper.LogInfo($"【文件操作】- 已删除文件: {file.FullName}");
                    }
                }

                LogHelper.LogInfo($"【文件操作】- 成功清理目录: {path}");
                return true;
            }
            catch (Exception ex)
            {
                // A failure partway through leaves entries already deleted gone; the method
                // returns false without restoring them.
                LogHelper.LogException(ex, $"【文件操作】- 删除目录失败: {path}");
                return false;
            }
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <returns>操作是否成功</returns>
        public bool DeleteFile(string path)
        {
            try
            {
                // Checking existence first means a missing file logs a warning and returns false
                // instead of reaching the catch.
                if (!File.Exists(path))
                {
                    LogHelper.LogWarning($"【文件操作】- 文件不存在: {path}");
                    return false;
                }

                var fileInfo = new FileInfo(path);
                fileInfo.Delete();
                LogHelper.LogInfo($"【文件操作】- 已删除文件: {path}");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"【文件操作】- 删除文件失败: {path}");
                return false;
            }
        }

        /// <summary>
        /// 读取文本文件内容
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="encoding">文件编码格式,默认为系统默认编码</param>
        /// <returns>文件内容，失败返回null</returns>
        public string ReadTextFile(string path, Encoding encoding = null)
        {
            try
            {
                if (!File.Exists(path))
                {
                    LogHelper.LogWarning($"【文件操作】- 文件不存在: {path}");
                    return null;
                }

                // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on
                // .NET Core and later, so the fallback depends on the runtime. File.ReadAllText
                // still follows a byte order mark when the file has one.
                encoding = encoding ?? Encoding.Default;
                string content = File.ReadAllText(path, encoding);
                LogHelper.LogInfo($"【文件操作】- 成功读取文件: {path}");
                return content;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"【文件操作】- 读取文件失败: {path}");
                // Null means either a missing file or a read failure; only the log tells them
                // apart.
                return null;
            }
        }

        /// <summary>
        /// 读取文本文件（按行读取）
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="encoding">文件编码格式,默认为系统默认编码</param>
        /// <returns>文件行数组，失败返回null</returns>
        public string[] ReadTextFileLines(string path, Encoding encoding = null)
        {
            try
            {
                if (!File.Exists(path))
                {
                    LogHelper.LogWarning($"【文件操作】- 文件不存在: {path}");
                    return null;
                }

                encoding = encoding ?? Encoding.Default;
                // Lines are split on CR, LF or CRLF, and the line endings are removed.
                string[] lines = File.ReadAllLines(path, encoding);
                LogHelper.LogInfo($"【文件操作】- 成功读取文件 {lines.Length} 行: {path}");
                return lines;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"【文件操作】- 读取文件失败: {path}");
                return null;
            }
        }

        /// <summary>
        /// 写入文本文件
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="content">要写入的内容</param>
        /// <param name="encoding">文件编码格式</param>
        /// <returns>操作是否成功</returns>
        public bool WriteTextFile(string path, string content, Encoding encoding = null)
        {
            try
            {
                encoding = encoding ?? Encoding.Default;
                // Creates the file or overwrites it completely. The parent directory must already
                // exist, for example through EnsureDirectoryExists.
                File.WriteAllText(path, content, encoding);
                LogHelper.LogInfo($"【文件操作】- 成功写入文件: {path}");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"【文件操作】- 写入文件失败: {path}");
                return false;
            }
        }

        /// <summary>
        /// 写入文本文件（按行写入）
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="lines">要写入的行数组</param>
        /// <param name="encoding">文件编码格式</param>
        /// <returns>操作是否成功</returns>
        public bool WriteTextFileLines(string path, string[] lines, Encoding encoding = null)
        {
            try
            {
                encoding = encoding ?? Encoding.Default;
                // A null lines array makes WriteAllLines throw, which is caught and reported as
                // false. Each line is written followed by a line ending.
                File.WriteAllLines(path, lines, encoding);
                LogHelper.LogInfo($"【文件操作】- 成功写入文件 {lines.Length} 行: {path}");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"【文件操作】- 写入文件失败: {path}");
                return false;
            }
        }

        /// <summary>
        /// 追加内容到文本文件
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <param name="content">要追加的内容</param>
        /// <param name="encoding">文件编码格式</param>
        /// <returns>操作是否成功</returns>
        public bool AppendTextFile(string path, string content, Encoding encoding = null)
        {
            try
            {
                encoding = encoding ?? Encoding.Default;
                // AppendAllText creates the file when it does not exist, so appending to a new
                // path works.
                File.AppendAllText(path, content, encoding);
                LogHelper.LogInfo($"【文件操作】- 成功追加内容到文件: {path}");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"【文件操作】- 追加内容失败: {path}");
                return false;
            }
        }

        /// <summary>
        /// 备份文件
        /// </summary>
        /// <param name="path">源文件路径</param>
        /// <param name="backupSuffix">备份文件后缀（默认为.bak）</param>
        /// <returns>备份文件路径，失败返回null</returns>
        public string BackupFile(string path, string backupSuffix = ".bak")
        {
            try
            {
                if (!File.Exists(path))
                {
                    LogHelper.LogWarning($"【文件操作】- 文件不存在,无法备份: {path}");
                    return null;
                }

                // The suffix is added to the full name, so data.json becomes data.json.bak.
                // Overwrite is set, so each backup replaces the previous one and only one is kept.
                string backupPath = path + backupSuffix;
                File.Copy(path, backupPath, true);
                LogHelper.LogInfo($"【文件操作】- 成功备份文件: {path} -> {backupPath}");
                return backupPath;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"【文件操作】- 备份文件失败: {path}");
                return null;
            }
        }

        /// <summary>
        /// 获取文件信息
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <returns>文件信息，失败返回null</returns>
        public FileInfo GetFileInfo(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    LogHelper.LogWarning($"【文件操作】- 文件不存在: {path}");
                    return null;
                }

                // The FileInfo caches its properties on first access; call Refresh on it to see
                // later changes.
                return new FileInfo(path);
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"【文件操作】- 获取文件信息失败: {path}");
                return null;
            }
        }

        /// <summary>
        /// 检查文件是否存在
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <returns>是否存在</returns>
        public bool FileExists(string path)
        {
            // No try or logging is needed here: File.Exists returns false rather than throwing for
            // null, empty or invalid paths, and when access is denied.
            return File.Exists(path);
        }

        /// <summary>
        /// 检查目录是否存在
        /// </summary>
        /// <param name="path">目录路径</param>
        /// <returns>是否存在</returns>
        public bool DirectoryExists(string path)
        {
            // Behaves like FileExists, but for directories.
            return Directory.Exists(path);
        }

        /// <summary>
        /// 创建目录（如果不存在）
        /// </summary>
        /// <param name="path">目录路径</param>
        /// <returns>操作是否成功</returns>
        public bool EnsureDirectoryExists(string path)
        {
            try
            {
                // Returns true when the directory already existed. CreateDirectory also creates
                // any missing parent directories.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    LogHelper.LogInfo($"【文件操作】- 成功创建目录: {path}");
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"【文件操作】- 创建目录失败: {path}");
                return false;
            }
        }

        /// <summary>
        /// 获取文件最后修改时间
        /// </summary>
        /// <param name="path">文件路径</param>
        /// <returns>最后修改时间，失败返回MinValue</returns>
        public DateTime GetLastWriteTime(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    // A missing file returns MinValue without logging, the same value used for
                    // failures, so the result alone cannot tell the two apart.
                    return DateTime.MinValue;
                }
                // The time is local, as File.GetLastWriteTime reports it.
                return File.GetLastWriteTime(path);
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, $"【文件操作】- 获取文件最后修改时间失败: {path}");
                return DateTime.MinValue;
            }
        }
    }
}
