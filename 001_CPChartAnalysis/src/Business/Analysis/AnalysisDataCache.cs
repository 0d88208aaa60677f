/*
 * Keeps parsed draw records in memory per file path and reuses them while the file's content hash
 * is unchanged. GetCachedData is the single entry point: under one lock it hashes the file, then
 * either returns the stored list on a match or calls LoadFromFile. LoadFromFile parses each line
 * with ParseLine, and the result is stored unless the load threw. The singleton instance holds the
 * dictionary, so every caller in the process shares one cache. The _lastLoadFailed flag carries
 * the load outcome from LoadFromFile back to GetCachedData.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

namespace CP_ChartAnalysis.Business.Analysis
{
    /// <summary>
    /// 数据缓存服务
    /// 功能: 缓存开奖记录文件，避免每次分析时重新读取
    /// 性能优化: 减少文件IO操作，提高分析速度
    /// </summary>
    public class AnalysisDataCache
    {
        /// <summary>
        /// 缓存数据项
        /// </summary>
        public class CachedData
        {
            public DateTime CacheTime { get; set; }
            public List<DrawRecord> Records { get; set; } = new List<DrawRecord>();
            public string FileHash { get; set; } = string.Empty;
            /// <summary>
            /// Snapshot of Records.Count taken when the entry is stored; it is used only for the
            /// cache-hit log line.
            /// </summary>
            public int RecordCount { get; set; }
        }

        /// <summary>
        /// 开奖记录
        /// </summary>
        public class DrawRecord
        {
            public string Date { get; set; } = string.Empty;
            public string IssueNumber { get; set; } = string.Empty;
            /// <summary>
            /// Main numbers in file order; a token starting with T goes to SpecialCode instead,
            /// which stays 0 when the line has none.
            /// </summary>
            public int[] Numbers { get; set; } = Array.Empty<int>();
            public int SpecialCode { get; set; }
        }

        private static readonly AnalysisDataCache _instance = new AnalysisDataCache();
        public static AnalysisDataCache Instance => _instance;

        /// <summary>
        /// Keyed by the path string exactly as passed, using the default ordinal comparer, so two
        /// spellings of the same file get separate entries.
        /// </summary>
        private Dictionary<string, CachedData> _cache = new Dictionary<string, CachedData>();
        private readonly object _cacheLock = new object();
        /// <summary>
        /// Set by LoadFromFile and read by GetCachedData straight afterwards; it is only meaningful
        /// because both run inside _cacheLock.
        /// </summary>
        private bool _lastLoadFailed;

        private AnalysisDataCache()
        {
        }

        /// <summary>
        /// 获取缓存数据（如果文件未修改则直接返回缓存）
        /// 通过文件哈希验证，确保缓存的准确性
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns>缓存的数据</returns>
        public List<DrawRecord> GetCachedData(string filePath)
        {
            lock (_cacheLock)
            {
                // The whole file is read for the MD5 on every call, hit or miss. A missing file
                // hashes to an empty string, so the empty result loaded for a missing path is
                // cached and reused until the file appears and its hash differs.
                var currentHash = GetFileHash(filePath);

                if (_cache.ContainsKey(filePath) && _cache[filePath].FileHash == currentHash)
                {
                    LogHelper.LogInfo($"[缓存命中] 使用缓存数据，记录数: {_cache[filePath].RecordCount}");
                    // The cached list itself is returned, not a copy, so a caller that changes it
                    // changes what later callers get.
                    return _cache[filePath].Records;
                }

                LogHelper.LogInfo($"[缓存未命中] 重新加载数据: {filePath}");
                var records = LoadFromFile(filePath);

                // After a read exception, any older entry for this path stays in place with its
                // old, non-matching hash, so the next call misses again and retries the load.
                if (!_lastLoadFailed)
                _cache[filePath] = new CachedData
                {
                    Records = records,
                    CacheTime = DateTime.Now,
                    FileHash = currentHash,
                    RecordCount = records.Count
                };

                return records;
            }
        }

        /// <summary>
        /// 清除所有缓存
        /// </summary>
        public void ClearCache()
        {
            lock (_cacheLock)
            {
                _cache.Clear();
                LogHelper.LogInfo("[缓存清除] 所有缓存已清除");
            }
        }

        /// <summary>
        /// 清除指定文件的缓存
        /// </summary>
        /// <param name="filePath">文件路径</param>
        public void ClearCache(string filePath)
        {
            lock (_cacheLock)
            {
                if (_cache.ContainsKey(filePath))
                {
                    _cache.Remove(filePath);
                    LogHelper.LogInfo($"[缓存清除] 已清除文件缓存: {filePath}");
                }
            }
        }

        /// <summary>
        /// 从文件加载数据
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns>开奖记录列表</returns>
        private List<DrawRecord> LoadFromFile(string filePath)
        {
            var records = new List<DrawRecord>();
            // Reset first so that a failure from an earlier call does not block caching this one.
            _lastLoadFailed = false;

            try
            {
                if (!File.Exists(filePath))
                {
                    LogHelper.LogWarning($"文件不存在: {filePath}");
                    // A missing file counts as a successful empty load, not a failure.
                    return records;
                }

                // Decoded with the process default encoding; blank lines are skipped, and lines
                // ParseLine rejects are dropped without a log entry.
                var lines = File.ReadAllLines(filePath, Encoding.Default);

                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    var record = ParseLine(line);
                    if (record != null)
                    {
                        records.Add(record);
                    }
                }

                LogHelper.LogInfo($"成功加载 {records.Count} 条记录");
            }
            catch (Exception ex)
            {
                // After a read failure the empty list is returned but not cached.
                _lastLoadFailed = true;
                LogHelper.LogError($"加载文件失败: {ex.Message}");
            }

            return records;
        }

        /// <summary>
        /// 解析单行数据
        /// </summary>
        /// <param name="line">原始行数据</param>
        /// <returns>开奖记录</returns>
        private DrawRecord? ParseLine(string line)
        {
            try
            {
                // Splits on spaces only, dropping empty runs, so tabs are not separators, and
                // tokens past the third are ignored. Example: "d1 001 03,15,22,T49" gives Date
                // "d1", IssueNumber "001", Numbers [3,15,22] and SpecialCode 49.
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3)
                    return null;

                var record = new DrawRecord
                {
                    Date = parts[0],
                    IssueNumber = parts[1]
                };

                var numbersPart = parts[2].Split(',');
                var numbers = new List<int>();
                int specialCode = 0;

                foreach (var num in numbersPart)
                {
                    // A T-prefixed token sets the special code, and if several appear the last
                    // parsable one wins. Tokens that fail to parse are skipped instead of
                    // rejecting the whole line.
                    if (num.StartsWith("T"))
                    {
                        if (int.TryParse(num.Substring(1), out int special))
                        {
                            specialCode = special;
                        }
                    }
                    else
                    {
                        if (int.TryParse(num, out int n))
                        {
                            numbers.Add(n);
                        }
                    }
                }

                record.Numbers = numbers.ToArray();
                record.SpecialCode = specialCode;

                return record;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 获取文件哈希（用于检测文件是否修改）
        /// </summary>
        private string GetFileHash(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return string.Empty;

                // Produces an uppercase 32-character hex string with the dashes removed.
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(filePath))
                {
                    var hash = md5.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace("-", "");
                }
            }
            catch
            {
                // If hashing throws, the last-write time in ticks is used instead. That digit
                // string never equals a 32-character MD5 hex value, so a comparison against an
                // MD5-keyed entry misses and reloads.
                return File.GetLastWriteTime(filePath).Ticks.ToString();
            }
        }
    }
}
