/*
 * Maps ball numbers to zodiac names and derives simple zodiac statistics from the shared main data
 * table. A single lazily created instance owns a concurrent dictionary from number strings to
 * names. Initialize fills that dictionary for numbers 1 to 49 from the current Chinese lunar year,
 * and RunGetZodiacSync and ReadZodiacFromIniFile read it, starting initialization when it is still
 * empty. GetLatestDisplayZodiacs turns a draw's balls into names through ZodiacMappingHelper and
 * falls back to that dictionary. The prediction and counting methods read the sx1–sx7 columns of
 * GlobalDataManager.MainData directly, walking rows forward from index 0 and weighting row 0 most.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Interfaces;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Business.Helpers;
namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 生肖计算服务 - 负责处理生肖相关的计算和分析逻辑
    /// </summary>
    public class ZodiacCalculationService
    {
        // 现代线程安全单例模式
        private static readonly System.Lazy<ZodiacCalculationService> _instance =
            new System.Lazy<ZodiacCalculationService>(() => new ZodiacCalculationService());

        /// <summary>
        /// 获取生肖计算服务实例
        /// </summary>
        public static ZodiacCalculationService Instance => _instance.Value;

        // 静态初始化锁
        private static readonly object _initLock = new object();
        /// <summary>
        /// Set only after a map has been generated, so a failed Initialize leaves it false and the
        /// next caller tries again.
        /// </summary>
        private bool _isInitialized = false;

        // 缓存字典 - 线程安全的字典
        private System.Collections.Concurrent.ConcurrentDictionary<string, string> _syncZodiacCache =
            new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

        /// <summary>
        /// 私有构造函数，确保单例模式
        /// </summary>
        private ZodiacCalculationService()
        {
        }
        #region 公共方法

        /// <summary>
        /// 获取最新一期的生肖信息
        /// </summary>
        /// <param name="jsonDataService">JSON数据服务实例</param>
        /// <param name="ballNumbers">球号列表</param>
        /// <returns>生肖列表</returns>
        public List<string> GetLatestDisplayZodiacs(AsyncDataService jsonDataService, List<string> ballNumbers)
        {
            // Sources are tried in order: the helper's mapping, then this instance's cache, then
            // the helper once more if an exception escapes. Each success returns one name per
            // ball, in input order.
            try
            {
                LogHelper.LogInfo("【数据处理】- 开始获取最新生肖信息");

                // 创建生肖列表
                List<string> zodiacs = new List<string>();

                // 使用ZodiacMappingHelper获取生肖映射字典
                if (ballNumbers != null && ballNumbers.Count > 0)
                {
                    try
                    {

                        // Used only when it has entries; a null or empty mapping falls through to
                        // the cache without logging a failure.
                        var zodiacMapping = ZodiacMappingHelper.GetNumberToZodiacMapping();
                        if (zodiacMapping != null && zodiacMapping.Count > 0)
                        {
                            // 为每个上开结果获取生肖
                            foreach (var ball in ballNumbers)
                            {
                                // 格式化球号为两位数
                                string formattedBall;
                                // int.TryParse accepts surrounding whitespace, so " 7" becomes
                                // "07" and "49" stays "49"; non-numeric text is only left-padded,
                                // so "a" becomes "0a".
                                if (int.TryParse(ball, out int num))
                                {
                                    formattedBall = num.ToString("D2");
                                }
                                else
                                {
                                    formattedBall = ball.PadLeft(2, '0');
                                }

                                // 查找生肖
                                if (zodiacMapping.TryGetValue(formattedBall, out string zodiac))
                                {
                                    zodiacs.Add(zodiac);
                                    LogHelper.LogInfo($"【数据处理】- 成功从生肖.ini为球号{formattedBall}找到生肖{zodiac}");
                                }
                                else
                                {
                                    // A miss still adds an entry, keeping the output aligned with
                                    // the input positions.
                                    zodiacs.Add("中"); // 默认值
                                    LogHelper.LogWarning($"【数据处理】- 无法从生肖.ini为球号{formattedBall}找到对应的生肖，使用默认值");
                                }
                            }

                            LogHelper.LogInfo("【数据处理】- 成功通过ZodiacMappingHelper获取生肖数据");
                            return zodiacs;
                        }
                    }
                    catch (Exception)
                    {
                        // The exception's details are not logged, and execution continues to the
                        // cache branch.
                        LogHelper.LogError($"【数据处理】- ZodiacMappingHelper获取失败");
                        // 继续执行后续方法
                    }
                }

                // 尝试直接从缓存获取
                if (!_syncZodiacCache.IsEmpty && ballNumbers != null)
                {
                    // The cache is consulted only when it already holds entries, and this method
                    // never calls Initialize, so before any initialization this branch is skipped.
                    var cachedZodiacs = new List<string>();
                    foreach (var ball in ballNumbers)
                    {
                        // 格式化球号为两位数
                        string formattedBall;
                        if (int.TryParse(ball, out int num))
                        {
                            formattedBall = num.ToString("D2");
                        }
                        else
                        {
                            formattedBall = ball.PadLeft(2, '0');
                        }

                        // 查询缓存
                        if (_syncZodiacCache.TryGetValue(formattedBall, out string zodiac))
                        {
                            cachedZodiacs.Add(zodiac);
                        }
                        else
                        {
                            cachedZodiacs.Add("中"); // 默认值
                        }
                    }

                    // This is zero only when ballNumbers is empty; the empty case falls through to
                    // the warning and an empty result.
                    if (cachedZodiacs.Count > 0)
                    {
                        LogHelper.LogInfo("【数据处理】- 使用备用缓存获取生肖数据");
                        return cachedZodiacs;
                    }
                }

                // 跳过直接从JSON解析方法
                LogHelper.LogInfo("【数据处理】- 跳过ProcessNativeZodiacData调用，使用缓存数据");

                // 如果目前为止还没有获取到生肖数据，记录错误
                LogHelper.LogWarning("【数据处理】- 无法获取或计算生肖信息");
                // Reached when ballNumbers is null or empty, or when the helper mapping was empty
                // or failed and the cache was not yet filled.
                return new List<string>();
            }
            catch (Exception ex)
            {
                // Only exceptions thrown outside the inner try, such as in the cache branch, reach
                // here; the helper is then retried without per-ball logging.
                LogHelper.LogError($"【异常处理】- 获取最新一期生肖信息时发生异常: {ex.Message}");

                try
                {
                    // 尝试使用备用方法
                    var zodiacs = new List<string>();

                    // 尝试直接使用ZodiacMappingHelper
                    if (ballNumbers != null && ballNumbers.Count > 0)
                    {
                        var zodiacMapping = ZodiacMappingHelper.GetNumberToZodiacMapping();
                        // Unlike the first attempt, an empty mapping is accepted here, which turns
                        // every ball into "中".
                        if (zodiacMapping != null)
                        {
                            foreach (var ball in ballNumbers)
                            {
                                // 格式化球号为两位数
                                string formattedBall;
                                if (int.TryParse(ball, out int num))
                                {
                                    formattedBall = num.ToString("D2");
                                }
                                else
                                {
                                    formattedBall = ball.PadLeft(2, '0');
                                }

                                // 查找生肖
                                if (zodiacMapping.TryGetValue(formattedBall, out string zodiac))
                                {
                                    zodiacs.Add(zodiac);
                                }
                                else
                                {
                                    zodiacs.Add("中");
                                }
                            }
                        }
                    }

                    // 如果成功获取了生肖数据，返回这些数据
                    if (zodiacs.Count > 0)
                    {
                        LogHelper.LogInfo("【数据处理】- 异常情况下成功通过Helper获取生肖数据");
                        return zodiacs;
                    }
                }
                catch (Exception innerEx)
                {
                    LogHelper.LogError($"【异常处理】- Helper获取生肖数据异常: {innerEx.Message}");
                }

                // 最后返回空列表
                return new List<string>();
            }
        }

        /// <summary>
        /// 基于历史数据预测下一期最可能的生肖
        /// </summary>
        /// <returns>预测的生肖列表，按可能性降序排列</returns>
        public List<string> PredictNextPeriodZodiacs()
        {
            // Scores each of the twelve names from the sx columns of the five newest rows, scales
            // each score by a 50-row count, and returns the three highest.
            try
            {
                // 统计生肖出现频率和权重
                var zodiacWeights = new Dictionary<string, double>();
                // Only these names are scored; any other value in an sx column is dropped by the
                // ContainsKey check below.
                var allZodiacs = new List<string> { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };
                
                // 初始化权重字典
                foreach (var zodiac in allZodiacs)
                {
                    zodiacWeights[zodiac] = 0;
                }

                // 分析最近几期的生肖分布
                {
                    // With fewer than 5 rows, all of them are used; a null MainData throws, and
                    // the catch returns an empty list.
                    var recentPeriods = Math.Min(5, GlobalDataManager.MainData.Rows.Count);
                    for (int i = 0; i < recentPeriods; i++)
                    {
                        int rowIndex = i;
                        if (rowIndex >= 0)
                        {
                            var periodZodiacs = new List<string>();
                            var dataRow = GlobalDataManager.MainData.Rows[rowIndex];
                            
                            // 优先从sx1-sx7列提取生肖
                            for (int colIndex = 1; colIndex <= 7; colIndex++)
                            {
                                string sxColumnName = $"sx{colIndex}";
                                // Each sx column is tested separately, so a table lacking some of
                                // them still contributes the columns it has.
                                if (dataRow.Table.Columns.Contains(sxColumnName) && dataRow[sxColumnName] != DBNull.Value)
                                {
                                    string zodiac = dataRow[sxColumnName]?.ToString();
                                    if (!string.IsNullOrEmpty(zodiac))
                                    {
                                        periodZodiacs.Add(zodiac);
                                    }
                                }
                            }

                            // 根据最近期数给予不同权重
                            double weight = 1.0 / (i + 1); // 越近的期数权重越高
                            
                            // Rows 0 to 4 weigh 1, 0.5, 0.333, 0.25 and 0.2. A name repeated in
                            // one row adds the weight once per occurrence, so twice in row 1 gives
                            // 0.5 + 0.5 = 1.0.
                            foreach (var zodiac in periodZodiacs)
                            {
                                if (zodiacWeights.ContainsKey(zodiac))
                                {
                                    zodiacWeights[zodiac] += weight;
                                }
                            }
                        }
                    }
                
                // 分析长期趋势（最近50期）
                    foreach (var zodiac in allZodiacs)
                    {
                        // CountTotalAppearances counts matching cells rather than rows over up to
                        // 50 rows, so these totals can exceed 50.
                        int totalCount = CountTotalAppearances(zodiac, 50);
                        if (totalCount >= 10 && totalCount <= 20) // 适中频率的生肖可能性更高
                        {
                            // Example: a name found in rows 0 and 2 scores 1 + 1/3 ≈ 1.33. With 15
                            // matching cells it becomes 2.0, with 25 it becomes 1.6, and below 10
                            // it stays 1.33.
                            zodiacWeights[zodiac] *= 1.5;
                        }
                        else if (totalCount > 20) // 高频生肖也可能继续出现
                        {
                            zodiacWeights[zodiac] *= 1.2;
                        }
                    }

                    // 返回权重最高的3个生肖
                    var sortedZodiacs = zodiacWeights.OrderByDescending(x => x.Value).Take(3).Select(x => x.Key).ToList();
                    
                    // Taking three of twelve entries always yields three names, so names scoring 0
                    // fill the list when fewer than three scored; a failure yields an empty list
                    // instead.
                    return sortedZodiacs;
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"预测下一期生肖时发生异常: {ex.Message}");
                return new List<string>();
            }
        }

        /// <summary>
        /// 计算指定生肖在最近期数中的出现次数
        /// </summary>
        /// <param name="zodiac">生肖</param>
        /// <param name="periods">统计期数</param>
        /// <returns>出现次数</returns>
        public int CountRecentAppearances(string zodiac, int periods = 10)
        {
            // Counts rows, not cells: a row counts once if any of its sx values equals the given
            // name exactly.
            try
            {
                int count = 0;
                // The default is 10 rows. A request larger than the table is cut to the row count,
                // and a zero or negative request counts nothing.
                int actualPeriods = Math.Min(periods, GlobalDataManager.MainData.Rows.Count);
                
                for (int i = 0; i < actualPeriods; i++)
                {
                    int rowIndex = i;
                    if (rowIndex >= 0)
                    {
                        var periodZodiacs = new List<string>();
                        var dataRow = GlobalDataManager.MainData.Rows[rowIndex];
                        
                        // 优先从sx1-sx7列提取生肖
                        for (int colIndex = 1; colIndex <= 7; colIndex++)
                        {
                            string sxColumnName = $"sx{colIndex}";
                            if (dataRow.Table.Columns.Contains(sxColumnName) && dataRow[sxColumnName] != DBNull.Value)
                            {
                                string currentZodiac = dataRow[sxColumnName]?.ToString();
                                if (!string.IsNullOrEmpty(currentZodiac))
                                {
                                    periodZodiacs.Add(currentZodiac);
                                }
                            }
                        }

                        if (periodZodiacs.Contains(zodiac))
                        {
                            count++;
                        }
                    }
                }

                return count;
            }
            catch (Exception ex)
            {
                // Any failure, including a null MainData, is logged with the zodiac and reported
                // as 0.
                LogHelper.LogError($"统计生肖 {zodiac} 最近出现次数失败: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// 计算指定生肖在总体期数中的出现次数
        /// </summary>
        /// <param name="zodiac">生肖</param>
        /// <param name="periods">统计期数</param>
        /// <returns>出现次数</returns>
        private int CountTotalAppearances(string zodiac, int periods)
        {
            try
            {
                int count = 0;
                var mainData = GlobalDataManager.MainData;
                // Unlike the other readers, this one handles a null table without an exception.
                if (mainData == null) return 0;

                int actualPeriods = Math.Min(periods, mainData.Rows.Count);

                for (int i = 0; i < actualPeriods; i++)
                {
                    int rowIndex = i;
                    var dataRow = mainData.Rows[rowIndex];

                    // 优先从sx1-sx7列提取生肖
                    for (int colIndex = 1; colIndex <= 7; colIndex++)
                    {
                        string sxColumnName = $"sx{colIndex}";
                        // Every matching sx cell adds 1, so a row holding the name in two sx
                        // columns adds 2.
                        if (dataRow.Table.Columns.Contains(sxColumnName))
                        {
                            // A DBNull cell converts to an empty string and matches only an empty
                            // name.
                            string currentZodiac = dataRow[sxColumnName].ToString();
                            if (currentZodiac == zodiac)
                            {
                                count++;
                            }
                        }
                    }
                }

                return count;
            }
            catch
            {
                // Any exception yields 0 without logging; PredictNextPeriodZodiacs treats that as
                // a count below 10 and leaves the score unchanged.
                return 0;
            }
        }
        /// <summary>
        /// 从INI文件读取生肖
        /// </summary>
        /// <returns>生肖列表</returns>
        public List<string> ReadZodiacFromIniFile()
        {
            try
            {
                // An empty cache triggers Initialize; if that adds nothing, the result is an empty
                // list.
                if (_syncZodiacCache.IsEmpty)
                {
                    Initialize();
                }
                // Distinct reduces the 58 keys (49 two-digit plus 9 single-digit) to their names,
                // which is twelve after a full initialization because 49 consecutive numbers cover
                // the whole cycle. The order follows the dictionary's enumeration, not the zodiac
                // cycle.
                return _syncZodiacCache.Values.Distinct().ToList();
            }
            catch (Exception)
            {
                LogHelper.LogError($"从INI文件读取生肖失败(缓存)");
                return new List<string>();
            }
        }

        #endregion

        #region 私有方法
        /// <summary>
        /// Gives number 1 the anchor's name and each higher number the name one step back in the
        /// cycle, so with anchor 6, numbers 1 and 13 get index 6 and number 2 gets index 5.
        /// </summary>
        private void LoadZodiacDictFixed(int anchorZodiacIndex)
        {
            // 以01号的生肖为锚点，倒推 1-49 号的生肖
            string[] zodiacs = { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };
            for (int i = 1; i <= 49; i++)
            {
                // 01 号对应锚点生肖
                int index = (anchorZodiacIndex - (i - 1)) % 12;
                // C# % keeps the sign of the dividend, so anchor 0 and number 2 give -1, which is
                // corrected to 11.
                if (index < 0) index += 12;
                
                string key = i.ToString("D2");
                // Both "07" and "7" keys are written for 1 to 9, so lookups work with or without
                // the leading zero; entries are overwritten in place, and the cache is not cleared
                // first.
                _syncZodiacCache[key] = zodiacs[index];
                if (i < 10) _syncZodiacCache[i.ToString()] = zodiacs[index];
            }
        }

        /// <summary>
        /// 初始化生肖映射缓存 (使用日期判断)
        /// </summary>
        public void Initialize()
        {
            // Fast path without the lock, requiring both the flag and a non-empty cache; the check
            // is repeated under the lock for callers that waited.
            if (_isInitialized && !_syncZodiacCache.IsEmpty) return;

            lock (_initLock)
            {
                if (_isInitialized && !_syncZodiacCache.IsEmpty)
                {
                    LogHelper.LogInfo("[ZodiacService] 生肖映射已缓存，跳过初始化");
                    return;
                }

                try
                {
                    LogHelper.LogInfo("[ZodiacService] 开始初始化生肖映射（使用日期判断）...");

                    // 直接根据日期判断当前生肖年份，而不从JSON数据判断
                    // 因为JSON数据可能不够新或不完整
                    // 01 号是当年（农历）生肖：按干支纪年的地支取锚点，子=鼠=0 … 午=马=6（2026 马年 01=马，2025 蛇年 01=蛇）
                    var lunar = new System.Globalization.ChineseLunisolarCalendar();
                    // GetSexagenaryYear and GetTerrestrialBranch count from 1, hence the minus 1.
                    // The lunar year changes at Chinese New Year, not January 1, and the calendar
                    // throws for dates outside its supported range, which the catch logs.
                    int anchor = lunar.GetTerrestrialBranch(lunar.GetSexagenaryYear(DateTime.Now)) - 1;
                    LoadZodiacDictFixed(anchor);
                    LogHelper.LogInfo($"[ZodiacService] ✅ 生肖映射已生成 (锚点索引={anchor})");

                    // Once set, later calls return early, so DateTime.Now is read only when the
                    // map is first built.
                    _isInitialized = true;
                    return;
                }
                catch (Exception ex)
                {
                    LogHelper.LogError($"[ZodiacService] ❌ 初始化失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 尝试从MainData获取号码的生肖 (从JSON第0期数据)
        /// </summary>
        private string TryGetZodiacFromJson(string ballNumber)
        {
            // Searches only the newest row, matching the ball against columns 2 to 8 by position
            // and returning the sx column at the same position.
            try
            {
                if (GlobalDataManager.MainData == null || GlobalDataManager.MainData.Rows.Count == 0)
                {
                    LogHelper.LogInfo("[ZodiacService] MainData为空，无法从JSON获取生肖");
                    return null;
                }

                // 取第0期（最新一期）
                var latestRow = GlobalDataManager.MainData.Rows[0];

                // 遍历列查找号码（普通格式）
                for (int i = 2; i <= 8; i++) // 球号列开始于2
                {
                    if (latestRow[i] != DBNull.Value)
                    {
                        string num = latestRow[i]?.ToString()?.Trim() ?? string.Empty;
                        // Both "07" and "7" match a cell holding "7", because the input's leading
                        // zeros are also stripped; a cell holding "07" matches only "07".
                        if (num == ballNumber || num == ballNumber.TrimStart('0'))
                        {
                            // 找到对应生肖（sx1-sx7）
                            string sxCol = $"sx{i - 1}"; // i=2对应sx1
                            if (latestRow.Table.Columns.Contains(sxCol) && latestRow[sxCol] != DBNull.Value)
                            {
                                string zodiac = latestRow[sxCol]?.ToString()?.Trim();
                                LogHelper.LogInfo($"[ZodiacService] 从MainData获取：{ballNumber}号={zodiac}");
                                return zodiac ?? string.Empty;
                            }
                            else
                            {
                                // An empty sx cell does not end the search; later columns are
                                // still checked.
                                LogHelper.LogWarning($"[ZodiacService] 找到{ballNumber}号球，但{sxCol}列为空");
                            }
                        }
                    }
                }

                LogHelper.LogInfo($"[ZodiacService] 在MainData中未找到{ballNumber}号球");
                // null means there is no row, no matching ball, or an exception; a found pair
                // returns the trimmed name.
                return null;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[ZodiacService] 从JSON获取生肖失败: {ex.Message}");
                return null;
            }
        }



        /// <summary>
        /// 同步获取生肖 (初始化后调用) - 从缓存的生肖映射中查询
        /// </summary>
        public string RunGetZodiacSync(string ballNumber)
        {
            // Lookups use exact keys, so "07" and "7" can hit but " 7" or "007" cannot; "?" marks
            // a miss.
            if (string.IsNullOrEmpty(ballNumber)) return "?";
            string val;
            if (_syncZodiacCache.TryGetValue(ballNumber, out val)) return val;
            // Initialize runs here only while the flag is false; once it is set, a miss returns
            // "?" without retrying.
            if (!_isInitialized) { Initialize(); if (_syncZodiacCache.TryGetValue(ballNumber, out val)) return val; }
            return "?";
        }

        /// <summary>
        /// 从本地数据库寻找锚点，动态生成生肖映射字典
        /// </summary>
        /// <param name="searchDepth">向前追溯的期数</param>
        private void LoadZodiacDictFromDynamicSource(int searchDepth = 1)
        {
            try
            {
                var repository = DataRepository.Instance;
                // 候选区
                var history = new List<Data.Models.LotteryIssue>(); 
                
                if (history == null || history.Count == 0)
                {
                    LogHelper.LogWarning("[ZodiacService] 数据库无历史开奖数据，无法进行动态反推");
                    return;
                }

                // 在候选区里找含生肖的锚点
                Data.Models.LotteryIssue anchorIssue = null;
                string anchorBall = "";
                string anchorAnimal = "";

                foreach (var issue in history)
                {
                    // 检查每一行的每一个球号是否同时带生肖（需长度为1，即没有空格杂质）
                    string[] balls = { issue.Ball1, issue.Ball2, issue.Ball3, issue.Ball4, issue.Ball5, issue.Ball6, issue.Ball7 };
                    string[] animals = { issue.Animal1, issue.Animal2, issue.Animal3, issue.Animal4, issue.Animal5, issue.Animal6, issue.Animal7 };

                    for (int i = 0; i < 7; i++)
                    {
                        if (!string.IsNullOrEmpty(balls[i]) && !string.IsNullOrEmpty(animals[i]) && animals[i].Length == 1)
                        {
                            anchorBall = balls[i];
                            anchorAnimal = animals[i];
                            anchorIssue = issue;
                            break;
                        }
                    }
                    if (anchorIssue != null) break;
                }

                if (anchorIssue == null)
                {
                    LogHelper.LogWarning($"[ZodiacService] 搜索了 {history.Count} 期数据均未发现有效生肖锚点");
                    return;
                }

                int anchorNum;
                if (!int.TryParse(anchorBall, out anchorNum))
                {
                    LogHelper.LogWarning($"[ZodiacService] 锚点球号 {anchorBall} 无效");
                    return;
                }

                // 获取漂移后的核心生肖序号
                List<string> standardZodiac = new List<string> { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };
                // IndexOf needs an exact match with one of the twelve names; anything else stops
                // before the cache is touched.
                int anchorZodiacIndex = standardZodiac.IndexOf(anchorAnimal);
                if (anchorZodiacIndex == -1)
                {
                    LogHelper.LogWarning($"[ZodiacService] 未知生肖: {anchorAnimal}");
                    return;
                }

                // 【重新计算并重建缓存】
                _syncZodiacCache.Clear(); // 清除旧值
                
                for (int i = 1; i <= 49; i++)
                {
                    // 倒推公式：前一个号码的生肖 = 今天生肖 - (差值)
                    int diff = i - anchorNum;
                    // The anchor number keeps the anchor's name, and each step away shifts one
                    // place back in the cycle: anchor 13 at index 6 gives index 6 for numbers 1
                    // and 25, and index 5 for 14.
                    int realIndex = (anchorZodiacIndex - diff) % 12;
                    if (realIndex < 0) realIndex += 12;
                    
                    string zodiacName = standardZodiac[realIndex];
                    
                    string pad = i.ToString("D2");
                    _syncZodiacCache[pad] = zodiacName;
                    if (i < 10) _syncZodiacCache[i.ToString()] = zodiacName;
                }
                
                LogHelper.LogInfo($"[ZodiacService] 已通过期号 {anchorIssue.IssueNumber} (No.{anchorNum}={anchorAnimal}) 成功实现动态生肖对产");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[ZodiacService] 动态反推生肖失败: {ex.Message}");
            }
        }
        #endregion
    }
}
