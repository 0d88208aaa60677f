/*
 * Loads a number-to-zodiac mapping from an INI-style text file and answers lookups against it. The
 * constructor resolves the path and reads the file once. GetZodiacForBall loads again lazily while
 * nothing has been loaded, normalizes the number to two digits, and reads the dictionary under the
 * same lock that loading and ReloadConfig take. GetAllZodiacs does not depend on the file and
 * returns a copy of a fixed list of twelve names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CP_ChartAnalysis.Business.Interfaces;
using CP_ChartAnalysis.Business.Helpers;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 生肖配置服务 - 负责读取和管理生肖.ini配置文件
    /// </summary>
    public class ZodiacConfigService : IZodiacConfigService
    {
        private readonly string _configFilePath;
        private Dictionary<string, string> _ballToZodiacMapping;
        /// <summary>
        /// True after any successful read, even of a file with no pairs; IsConfigLoaded also
        /// requires at least one entry.
        /// </summary>
        private bool _isLoaded;
        private readonly object _lockObject = new object();

        // 预定义的生肖列表
        private static readonly List<string> AllZodiacsList = new List<string>
        {
            "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪"
        };

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="configFilePath">配置文件路径</param>
        public ZodiacConfigService(string configFilePath)
        {
            if (string.IsNullOrEmpty(configFilePath))
            {
                throw new ArgumentNullException(nameof(configFilePath));
            }

            _configFilePath = configFilePath;
            _ballToZodiacMapping = new Dictionary<string, string>();
            _isLoaded = false;

            // 加载配置文件
            LoadConfig();
        }

        /// <summary>
        /// 根据号码获取对应的生肖
        /// </summary>
        /// <param name="ballNumber">号码</param>
        /// <returns>对应的生肖</returns>
        public string GetZodiacForBall(string ballNumber)
        {
            if (string.IsNullOrEmpty(ballNumber))
            {
                return string.Empty;
            }

            // 确保配置已加载
            EnsureConfigLoaded();

            // 格式化号码（补零到2位）
            string formattedBall = FormatBallNumber(ballNumber);

            lock (_lockObject)
            {
                if (_ballToZodiacMapping.ContainsKey(formattedBall))
                {
                    // Keys are stored exactly as trimmed from the file, while lookups are
                    // normalized, so a line must use the two-digit form, as in 07, to be found by
                    // 7 or 07.
                    return _ballToZodiacMapping[formattedBall];
                }
            }

            // Unknown numbers and a file that was never found both give an empty string.
            return string.Empty;
        }

        /// <summary>
        /// 获取所有生肖列表
        /// </summary>
        /// <returns>生肖列表</returns>
        public List<string> GetAllZodiacs()
        {
            // Returns a new list on each call, so callers can change it without affecting the
            // shared static list.
            return new List<string>(AllZodiacsList);
        }

        /// <summary>
        /// 重新加载配置
        /// </summary>
        public void ReloadConfig()
        {
            lock (_lockObject)
            {
                _ballToZodiacMapping.Clear();
                _isLoaded = false;
            }

            // Between the clear and the reload, concurrent lookups may find no entry and return an
            // empty string.
            LoadConfig();
        }

        /// <summary>
        /// 检查配置是否已成功加载
        /// </summary>
        /// <returns>是否已加载</returns>
        public bool IsConfigLoaded()
        {
            lock (_lockObject)
            {
                return _isLoaded && _ballToZodiacMapping.Count > 0;
            }
        }

        /// <summary>
        /// 加载生肖配置文件
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                // 尝试解析配置文件路径
                string actualPath = ResolveConfigPath();
                // A missing file leaves _isLoaded false, so every later lookup runs the path
                // search again through EnsureConfigLoaded.
                if (string.IsNullOrEmpty(actualPath))
                {
                    LogHelper.LogWarning($"【ZodiacConfigService】配置文件未找到: {_configFilePath}");
                    return;
                }

                lock (_lockObject)
                {
                    _ballToZodiacMapping.Clear();

                    // 使用GB2312编码读取文件（Windows INI格式）
                    using (var fileStream = new FileStream(actualPath, FileMode.Open, FileAccess.Read))
                    using (var reader = new StreamReader(fileStream, Encoding.GetEncoding("GB2312")))
                    {
                        string? line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Section headers are skipped rather than tracked, so pairs from every
                            // section go into one dictionary.
                            line = line.Trim();

                            // 跳过空行、节名和注释
                            if (string.IsNullOrEmpty(line) || line.StartsWith("[") || line.StartsWith(";"))
                            {
                                continue;
                            }

                            // 解析键值对
                            if (line.Contains("="))
                            {
                                // The split stops at the first '=', so "01=a=b" stores "a=b"; a
                                // repeated key keeps the last value read.
                                string[] parts = line.Split(new char[] { '=' }, 2);
                                if (parts.Length == 2)
                                {
                                    string ballNumber = parts[0].Trim();
                                    string zodiac = parts[1].Trim();

                                    _ballToZodiacMapping[ballNumber] = zodiac;
                                }
                            }
                        }
                    }

                    _isLoaded = true;
                    LogHelper.LogInfo($"【ZodiacConfigService】配置加载成功,共 {_ballToZodiacMapping.Count} 个映射");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"【ZodiacConfigService】加载配置失败: {ex.Message}");
                // A failure after the clear can leave the dictionary empty or partly filled, and
                // the false flag makes the next lookup try again.
                _isLoaded = false;
            }
        }

        /// <summary>
        /// 解析配置文件路径
        /// </summary>
        /// <returns>实际路径，如果不存在返回null</returns>
        private string? ResolveConfigPath()
        {
            // 优先检查绝对路径
            if (Path.IsPathRooted(_configFilePath) && File.Exists(_configFilePath))
            {
                // A rooted path that does not exist still goes on to the LocalAppData checks,
                // where Path.Combine returns the rooted path unchanged.
                return _configFilePath;
            }

            // 检查LocalAppData目录
            string appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                _configFilePath);

            if (File.Exists(appDataPath))
            {
                return appDataPath;
            }

            // 检查LocalAppData的上两级目录
            string appDirPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"..","..",
                _configFilePath);

            if (File.Exists(appDirPath))
            {
                // Only this candidate is passed through GetFullPath, which resolves the two ".."
                // segments.
                return Path.GetFullPath(appDirPath);
            }

            return null;
        }

        /// <summary>
        /// 格式化号码（补零到2位）
        /// </summary>
        /// <param name="ballNumber">原始号码</param>
        /// <returns>格式化后的号码</returns>
        private string FormatBallNumber(string ballNumber)
        {
            // 如果是数字，格式化为2位
            if (int.TryParse(ballNumber, out int num))
            {
                // "7" gives "07", "49" stays "49" and "-1" gives "-01"; non-numeric text is only
                // left-padded.
                return num.ToString("D2");
            }

            // 如果不是数字，返回补零后的字符串
            return ballNumber.PadLeft(2, '0');
        }

        /// <summary>
        /// 确保配置已经加载
        /// </summary>
        private void EnsureConfigLoaded()
        {
            // The flag is read without the lock, so two threads can both call LoadConfig; each
            // load clears and refills the dictionary under the lock.
            if (!_isLoaded)
            {
                LoadConfig();
            }
        }
    }
}
