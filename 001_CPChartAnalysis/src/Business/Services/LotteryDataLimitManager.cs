/*
 * Reads per-lottery maximum record counts from a key=value text file under the user's local
 * application data folder and answers lookups from an in-memory dictionary. The lazily created
 * single instance loads the file once, in its constructor. A missing file is replaced by a
 * template whose sample entries are all commented out, so it yields no limits. SetMaxDataLimit
 * changes the dictionary and rewrites the whole file under a fixed header. Lookups fall back to a
 * default supplied by the caller, int.MaxValue unless given, when a lottery has no entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 彩种数据量限制管理器（单例模式）
    /// 用于管理各彩种数据量配置，从配置文件读取，确保数据与API提供的数据量一致
    /// </summary>
    public class LotteryDataLimitManager
    {
        /// <summary>
        /// Lazy in its default mode creates the instance only once, even when it is first accessed
        /// from several threads at the same time.
        /// </summary>
        private static readonly Lazy<LotteryDataLimitManager> _lazyInstance = 
            new Lazy<LotteryDataLimitManager>(() => new LotteryDataLimitManager());
        
        public static LotteryDataLimitManager Instance => _lazyInstance.Value;

        private const string LimitsFileName = "config/LotteryDataLimits.txt";
        
        /// <summary>
        /// 配置文件路径
        /// </summary>
        private readonly string _limitsFilePath;
        
        /// <summary>
        /// 限制字典（彩种代码 -> 最大数据量）
        /// </summary>
        private Dictionary<string, int> _limits;

        /// <summary>
        /// 私有构造函数（单例模式）
        /// </summary>
        private LotteryDataLimitManager()
        {
            // 从 LocalApplicationData/config/LotteryDataLimits.txt 读取
            _limitsFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                LimitsFileName);
            
            // The dictionary exists before LoadLimits runs, so a failed load leaves whatever
            // entries were parsed before the error.
            _limits = new Dictionary<string, int>();
            LoadLimits();
        }

        /// <summary>
        /// 获取指定彩种的最大数据量
        /// </summary>
        /// <param name="lotteryType">彩种代码</param>
        /// <param name="defaultLimit">默认限制（如果未配置，返回此值）</param>
        /// <returns>最大数据量</returns>
        public int GetMaxDataLimit(string lotteryType, int defaultLimit = int.MaxValue)
        {
            // Keys are compared case-sensitively: after the file line CBMO5HK=1000, a lookup for
            // CBMO5HK gives 1000, while one for cbmo5hk gives the default.
            if (string.IsNullOrEmpty(lotteryType))
            {
                return defaultLimit;
            }

            if (!_limits.ContainsKey(lotteryType))
            {
                return defaultLimit;
            }

            return _limits[lotteryType];
        }

        /// <summary>
        /// 设置彩种的最大数据量限制
        /// </summary>
        /// <param name="lotteryType">彩种代码</param>
        /// <param name="maxLimit">最大数据量（0表示无限制）</param>
        public void SetMaxDataLimit(string lotteryType, int maxLimit)
        {
            if (string.IsNullOrEmpty(lotteryType))
            {
                return;
            }

            // Zero and negative values both remove the entry, matching the loader, which also
            // ignores values below 1; -5 therefore acts like 0.
            if (maxLimit <= 0)
            {
                // 0表示无限制，移除配置
                _limits.Remove(lotteryType);
            }
            else
            {
                _limits[lotteryType] = maxLimit;
            }

            // 保存到文件
            SaveLimits();
        }

        /// <summary>
        /// 获取所有彩种的限制配置
        /// </summary>
        /// <returns>限制字典的副本</returns>
        public Dictionary<string, int> GetAllLimits()
        {
            // Returns a copy, so callers cannot change the stored limits except through
            // SetMaxDataLimit.
            return new Dictionary<string, int>(_limits);
        }

        /// <summary>
        /// 检查彩种是否有数据量限制
        /// </summary>
        public bool HasLimit(string lotteryType)
        {
            return !string.IsNullOrEmpty(lotteryType) && _limits.ContainsKey(lotteryType);
        }

        /// <summary>
        /// 从配置文件加载限制配置
        /// 配置文件格式：每行一个配置，格式为 彩种代码=最大数据量
        /// </summary>
        private void LoadLimits()
        {
            try
            {
                if (!File.Exists(_limitsFilePath))
                {
                    // 如果配置文件不存在，创建默认配置文件
                    CreateDefaultLimits();
                    return;
                }

                var lines = File.ReadAllLines(_limitsFilePath, Encoding.UTF8);
                // Only a '#' in the first column marks a comment; a line that starts with spaces
                // and then '#' is parsed like an entry.
                foreach (var line in lines)
                {
                    // 跳过空行和注释行（以#开头）
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                    {
                        continue;
                    }

                    // 解析配置：彩种代码=最大数据量
                    var parts = line.Split(new[] { '=' }, StringSplitOptions.None);
                    // Exactly one '=' is required: "GDKLSF=5000" gives the key GDKLSF with 5000,
                    // while "A=1=2" splits into three parts and is skipped.
                    if (parts.Length == 2)
                    {
                        var lotteryType = parts[0].Trim();
                        if (int.TryParse(parts[1].Trim(), out var maxLimit))
                        {
                            // Zero, negative and non-numeric values are ignored, and a repeated
                            // key keeps the value from its last line.
                            if (maxLimit > 0)
                            {
                                _limits[lotteryType] = maxLimit;
                            }
                        }
                    }
                }

                LogHelper.LogInfo($"[数据限制] 已加载 {_limits.Count} 个彩种的数据量限制");
            }
            catch (Exception ex)
            {
                // Entries parsed before the error stay in the dictionary, and the file is then
                // rewritten with the default template.
                LogHelper.LogException(ex, "[数据限制] 加载限制配置失败");
                // 加载失败时，创建默认配置文件
                CreateDefaultLimits();
            }
        }

        /// <summary>
        /// 保存限制配置到文件
        /// </summary>
        private void SaveLimits()
        {
            try
            {
                var lines = new StringBuilder();
                lines.AppendLine("# 彩种数据量限制配置");
                lines.AppendLine("# 格式: 彩种代码=最大数据量");
                lines.AppendLine("# 示例: CBMO5HK=1000");
                lines.AppendLine("# 说明: 如果某个彩种的API只提供有限的历史数据，可以在这里设置限制");
                lines.AppendLine("#       避免智能补全不断尝试下载不存在的数据");
                lines.AppendLine();

                // Entries are written in the dictionary's enumeration order, and comments added by
                // hand beyond this header are not kept.
                foreach (var kvp in _limits)
                {
                    lines.AppendLine($"{kvp.Key}={kvp.Value}");
                }

                File.WriteAllText(_limitsFilePath, lines.ToString(), Encoding.UTF8);
                LogHelper.LogInfo($"[数据限制] 已保存 {_limits.Count} 个彩种的数据量限制");
            }
            catch (Exception ex)
            {
                // A failed write is only logged, so the in-memory change from SetMaxDataLimit
                // still applies for this run.
                LogHelper.LogException(ex, "[数据限制] 保存限制配置失败");
            }
        }

        /// <summary>
        /// 创建默认配置文件
        /// </summary>
        private void CreateDefaultLimits()
        {
            try
            {
                var lines = new StringBuilder();
                lines.AppendLine("# 彩种数据量限制配置");
                lines.AppendLine("# 格式: 彩种代码=最大数据量");
                lines.AppendLine("# 示例: CBMO5HK=1000");
                lines.AppendLine("# 说明: 如果某个彩种的API只提供有限的历史数据，可以在这里设置限制");
                lines.AppendLine("#       避免智能补全不断尝试下载不存在的数据");
                lines.AppendLine();
                lines.AppendLine("# 示例配置（已注释，根据实际情况取消注释并修改）:");
                lines.AppendLine("# CBMO5HK=1000");
                lines.AppendLine("# GDKLSF=5000");

                // Overwrites any file already at the path.
                File.WriteAllText(_limitsFilePath, lines.ToString(), Encoding.UTF8);
                LogHelper.LogInfo($"[数据限制] 已创建默认限制配置文件");
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "[数据限制] 创建默认配置失败");
            }
        }
    }
}
