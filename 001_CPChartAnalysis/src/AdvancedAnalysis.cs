/*
 * Turns draw rows from a DataTable into number statistics, a scored ranking of 1–49, text reports
 * and a pick list for a shared recommendation aggregator. LoadDataFromDataTable must run first: it
 * copies up to DEFAULT_WINDOW rows into analyzedData as trimmed strings, and every later method
 * reads that list with column 0 as the period identifier and columns 1 onward as drawn numbers.
 * PerformComprehensiveAnalysis runs each analysis in turn and computes AnalyzeTrends once. That
 * trend list feeds the reference report, the prediction text and PushToAggregator, which all
 * select by the 🔥 and ⏳ markers that AnalyzeTrends writes into each Description. The consecutive,
 * skip, repeat and tail methods are public entry points over the same rows and are separate from
 * the comprehensive run. Most methods catch exceptions, log them and return empty or partly filled
 * results instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace CP_ChartAnalysis
{
    /// <summary>
    /// 高级分析算法服务类
    /// </summary>
    public class AdvancedAnalysis
    {
        // 分析常量
        private const int DEFAULT_WINDOW = 500; // 更加深入的统计基准（观察周期）
        /// <summary>
        /// This value also acts as the default average gap, so changing it changes that as well.
        /// </summary>
        private const int SHORT_WINDOW = 12;    // 回归检测窗口
        /// <summary>
        /// 加载开奖数据
        /// </summary>
        /// <param name="dataTable">开奖数据表</param>
        public void LoadDataFromDataTable(DataTable dataTable)
        {
            // A failure here is only logged, so analyzedData can be left empty or holding only the
            // rows copied before the exception.
            try
            {
                sourceData = dataTable;
                // The list is cleared before the null and empty checks, so loading null or an
                // empty table leaves no data and every analysis falls back to its empty or default
                // result.
                analyzedData.Clear();

                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    // 加载最近 DEFAULT_WINDOW 期（或全部）
                    int count = Math.Min(dataTable.Rows.Count, DEFAULT_WINDOW);
                    
                    // The table is newest first (row 0 is the latest draw) and is copied in that
                    // order, so analyzedData[0] is the latest draw, as every analysis below needs.
                    for (int i = 0; i < count; i++)
                    {
                        // Rows are copied in table order, and each array gets the table's full
                        // column count, so all rows have the same length.
                        DataRow row = dataTable.Rows[i];
                        string[] rowData = new string[row.ItemArray.Length];

                        for (int j = 0; j < row.ItemArray.Length; j++)
                        {
                            // A DBNull cell turns into an empty string through ToString. That
                            // string fails int.TryParse later, so every analysis skips it as a
                            // number.
                            rowData[j] = row[j]?.ToString()?.Trim() ?? string.Empty;
                        }

                        analyzedData.Add(rowData);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("【高级分析】- 加载数据时发生异常: " + ex.Message);
            }
        }

        /// <summary>
        /// 执行综合分析
        /// </summary>
        /// <param name="periodCount">分析期数</param>
        /// <returns>分析结果</returns>
        public Dictionary<string, object> PerformComprehensiveAnalysis(int periodCount)
        {
            // Steps fill this dictionary one at a time, so an exception in a later step still
            // returns the entries added before it.
            Dictionary<string, object> results = new Dictionary<string, object>();

            try
            {
                // With no data the method returns an empty dictionary and never reaches
                // PushToAggregator.
                if (analyzedData.Count == 0) {
                    LogHelper.LogWarning("【高级分析】- 没有加载数据，无法进行分析");
                    return results;
                }

                // 1. 频率统计
                results["号码频率统计"] = AnalyzeNumberFrequency(periodCount);

                // 2. 生肖频率分析
                results["生肖频率统计"] = AnalyzeZodiacFrequency(periodCount);

                // 3. 走势分析 - 多维度评分
                var trendResults = AnalyzeTrends(periodCount);
                // The same list object is passed to GenerateReferenceInfo and
                // GenerateTrendPrediction and read back by PushToAggregator from this key, so the
                // scoring pass runs once. When fewer than 10 rows are analysed the list is empty
                // and those consumers return their "not enough data" paths.
                results["走势分析"] = trendResults;

                // 4. 遗漏分析
                results["遗漏分析"] = AnalyzeMissingNumbers(periodCount);

                // 5. 参考信息
                results["参考信息"] = GenerateReferenceInfo(trendResults);

                // 6. 期号分析 (示例数据)
                results["期号分析"] = AnalyzePeriodInfo();

                // 7. 走势预测
                results["走势预测"] = GenerateTrendPrediction(trendResults);

                LogHelper.LogInfo("【高级分析】- 综合分析完成 (已应用极速缓存)");
                
                // 将各维度推荐推送至聚合器
                PushToAggregator(results);
            }
            catch (Exception ex)
            {
                LogHelper.LogError("【高级分析】- 执行综合分析时发生异常: " + ex.Message);
            }

            return results;
        }

        /// <summary>
        /// 将高级分析结果推送至聚合器
        /// </summary>
        public void PushToAggregator(Dictionary<string, object> results)
        {
            // Any exception is logged and swallowed, so a failed push never affects the results
            // already returned by PerformComprehensiveAnalysis.
            try
            {
                // Returns quietly when the key is missing or the value is not a
                // List<TrendAnalysisResult>, because the as cast then yields null.
                if (!results.ContainsKey("走势分析")) return;
                var trends = results["走势分析"] as List<TrendAnalysisResult>;
                if (trends == null || trends.Count == 0) return;

                // ==== 精英筛选层叠逻辑 ====

                // 1. 动量先锋 (🔥)
                var momentumNumbers = trends.Where(t => t.Description.Contains("🔥")).Take(3).ToList(); 

                // 2. 周期回归池 (⏳)
                var regressionNumbers = trends.Where(t => t.Description.Contains("⏳")).Take(3).ToList();

                // 3. 高能防御池 (Score) - 提取综合指标最顶尖的前三名
                var elitePicks = trends.OrderByDescending(t => t.Score).Take(3).ToList();

                // 4. 热号补偿层 (Score >= 7) - 包含所有核心热点号码
                var hotNumbers = trends.Where(t => t.Score >= 7.0).ToList();

                // 合并去重 (Momentum + Regression + Elite + Hot)
                var combinedList = new List<TrendAnalysisResult>();
                // The four groups can overlap, and a number can be in all four; the merge order
                // does not matter because duplicates are removed and the result is sorted by value
                // next.
                combinedList.AddRange(momentumNumbers);
                combinedList.AddRange(regressionNumbers);
                combinedList.AddRange(elitePicks);
                combinedList.AddRange(hotNumbers);

                // Number holds zero-padded text such as "07", which parses to 7. A failed parse
                // gives 0, and the n > 0 filter drops it.
                var uniqueNumbers = combinedList
                    .Select(t => {
                        int.TryParse(t.Number, out int n);
                        return n;
                    })
                    .Where(n => n > 0)
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();
                
                // This is reached when every merged entry fails to parse, or when there are no 🔥
                // or ⏳ entries and no score reaches 7.0 while the top three contribute nothing
                // usable.
                if (uniqueNumbers.Count == 0)
                {
                    LogHelper.LogInfo($"[高级分析] 本期未发现有效推荐号码");
                    return;
                }
                
                // 计算整体信心指数 (Scale 0.0 - 1.0)
                var allHitTrends = trends.Where(t => uniqueNumbers.Contains(int.Parse(t.Number))).ToList();
                double avgScore = allHitTrends.Any() ? allHitTrends.Average(t => t.Score) : 0;
                // Scores are clamped to 0–10 in AnalyzeTrends, so this lies between 0 and 0.99; an
                // average of 10 is cut to 0.99.
                double confidence = Math.Min(0.99, avgScore / 10.0);

                var description = new StringBuilder();
                // The group counts below are taken before de-duplication, so they can add up to
                // more than the number of unique picks.
                description.Append($"【高级分析】综合推荐 ({uniqueNumbers.Count}码)");
                if (momentumNumbers.Any()) description.Append($" | 动能:{momentumNumbers.Count}");
                if (regressionNumbers.Any()) description.Append($" | 周期:{regressionNumbers.Count}");
                if (hotNumbers.Any()) description.Append($" | 精英:{hotNumbers.Count}");
                
                // The numbers go to the shared RecommendationAggregator.Instance sorted in
                // ascending order, along with the confidence and the summary text.
                CP_ChartAnalysis.Business.Services.RecommendationAggregator.Instance.AddAdvancedAnalysisRecommendation(uniqueNumbers, confidence, description.ToString());
                LogHelper.LogInfo($"[高级分析] 已推送 {uniqueNumbers.Count} 个号码 (包含动能/周期/精英/热号) 信心:{confidence:P0}");
            }
            catch (Exception ex)
            {
                LogHelper.LogError("[高级分析] 推送至聚合器失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 分析号码频率
        /// </summary>
        private Dictionary<int, int> AnalyzeNumberFrequency(int periodCount)
        {
            // Only numbers that actually appear become keys, so a number never drawn in the window
            // is missing from the map rather than stored with 0.
            Dictionary<int, int> frequency = new Dictionary<int, int>();

            // A periodCount of zero or less means no rows are read and the map comes back empty.
            int actualPeriodCount = Math.Min(periodCount, analyzedData.Count);

            for (int i = 0; i < actualPeriodCount; i++)
            {
                string[] rowData = analyzedData[i];

                // 从第2列开始是开奖号码 (索引1开始)
                for (int j = 1; j < rowData.Length; j++)
                {
                    // The value is not range-checked, so any integer in columns 1 and up is
                    // counted, and a number repeated within one row is counted each time.
                    if (int.TryParse(rowData[j], out int number))
                    {
                        if (frequency.ContainsKey(number))
                            frequency[number]++;
                        else
                            frequency[number] = 1;
                    }
                }
            }

            return frequency;
        }

        /// <summary>
        /// 分析生肖频率
        /// </summary>
        private Dictionary<string, int> AnalyzeZodiacFrequency(int periodCount)
        {
            // All twelve zodiac keys start at 0, so zodiacs that never occur still appear in the
            // result.
            Dictionary<string, int> zodiacFreq = new Dictionary<string, int>();
            // The int-keyed map covers exactly 1–49.
            var zodiacMap = GetNumberToZodiacMapping();

            // 初始化生肖统计
            string[] zodiacs = { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };
            foreach (var zodiac in zodiacs)
            {
                zodiacFreq[zodiac] = 0;
            }

            // 从开奖号码计算生肖 - 使用特码（最后一列）来确定生肖
            int actualPeriodCount = Math.Min(periodCount, analyzedData.Count);
            // This runs again when GenerateReferenceInfo calls the method, so one comprehensive
            // analysis writes these log lines twice.
            LogHelper.LogInfo($"[高级分析] AnalyzeZodiacFrequency: analyzedCount={actualPeriodCount}, analyzedData.Count={analyzedData.Count}");
            int successCount = 0, failCount = 0;
            
            for (int i = 0; i < actualPeriodCount; i++)
            {
                string[] rowData = analyzedData[i];
                
                // Only the first five rows are logged in full, to keep the log short over windows
                // of up to 500 rows.
                if (i < 5)
                {
                    LogHelper.LogInfo($"[高级分析] 第{i}行数据: 列数={rowData.Length}, 内容=[{string.Join("|", rowData)}]");
                }

                // 优先使用最后一列作为特码
                int actualSpecialBall = -1;
                // The last column counts only when it parses to a value from 1 to 49. Anything
                // else falls through to the backward scan.
                if (rowData.Length != 0 && int.TryParse(rowData[rowData.Length - 1], out int parsedSpecial) && parsedSpecial >= 1 && parsedSpecial <= 49)
                {
                    actualSpecialBall = parsedSpecial;
                }
                
                // 如果最后一列无效，从后往前找第一个有效号码
                if (actualSpecialBall == -1)
                {
                    // The scan goes down to index 0, so the period column is also used when it
                    // parses to a value from 1 to 49 and no later column does.
                    for (int k = rowData.Length - 1; k >= 0; k--)
                    {
                        if (int.TryParse(rowData[k], out int num) && num >= 1 && num <= 49)
                        {
                            actualSpecialBall = num;
                            break;
                        }
                    }
                }

                // Because the map covers all of 1–49, any value found above is always present.
                // Only rows with no value in range land in failCount.
                if (actualSpecialBall != -1 && zodiacMap.ContainsKey(actualSpecialBall))
                {
                    string zodiac = zodiacMap[actualSpecialBall];
                    zodiacFreq[zodiac]++;
                    successCount++;
                }
                else
                {
                    failCount++;
                }
            }
            
            // Each successful row adds exactly one count, so this total equals successCount.
            int totalFreq = zodiacFreq.Values.Sum();
            LogHelper.LogInfo($"[高级分析] AnalyzeZodiacFrequency 完成: 成功解析={successCount}, 失败={failCount}, 总出现次数={totalFreq}");

            return zodiacFreq;
        }

        /// <summary>
        /// 分析走势
        /// </summary>
        public List<TrendAnalysisResult> AnalyzeTrends(int periodCount)
        {
            var results = new List<TrendAnalysisResult>();
            try
            {
                // 获取最近期数据
                int n = Math.Min(periodCount, analyzedData.Count);
                // Ten rows is the minimum for scoring, so a short window or a periodCount under 10
                // returns an empty list that the consumers treat as missing data.
                if (n < 10) return results; // 数据太少无法分析

                // 1. 构建历史数据结构
                var history = new List<HashSet<int>>(); // 每期开奖号码集合
                // latestSpecials keeps the last column of each row whenever it parses, with no
                // range check. Rows that fail to parse are skipped, so its positions do not always
                // line up with history.
                var latestSpecials = new List<int>();   // 记录近期的特码/最后一个号码
                
                for (int i = 0; i < n; i++)
                {
                    var nums = new HashSet<int>();
                    var row = analyzedData[i];
                    // Index 0 是期号，Index 1-N 是号码
                    for (int j = 1; j < row.Length; j++)
                    {
                        // The HashSet ignores a number repeated within one row, so appearCount
                        // counts rows, not occurrences.
                        if (int.TryParse(row[j], out int num)) nums.Add(num);
                    }
                    history.Add(nums);

                    // 记录最后一个有效号码作为"近特"参考
                    if (row.Length != 0 && int.TryParse(row[row.Length - 1], out int spec))
                    {
                        latestSpecials.Add(spec);
                    }
                }

                var zodiacMap = GetNumberToZodiacMapping();

                // 2. 遍历 1-49 号分析
                for (int num = 1; num <= 49; num++)
                {
                    // 基础频次 (次数)
                    int appearCount = history.Count(h => h.Contains(num));
                    
                    // 计算当前遗漏期数 (Current Missing Streak)
                    int currentMiss = 0;
                    List<int> intervals = new List<int>();
                    int lastSeenIdx = -1;

                    // The walk goes from newest to oldest. The first hit index is the current
                    // miss, meaning how many newer rows lack the number, and each later hit adds
                    // the distance from the previous hit. Hits at 2, 5 and 11 give currentMiss 2,
                    // intervals [3, 6] and avgGap 4.5.
                    for (int k = 0; k < history.Count; k++)
                    {
                        if (history[k].Contains(num))
                        {
                            if (lastSeenIdx == -1)
                            {
                                // 这是最近的一次出现
                                currentMiss = k;
                            }
                            else
                            {
                                intervals.Add(k - lastSeenIdx);
                            }
                            lastSeenIdx = k;
                        }
                    }
                    
                    // A number absent from the whole window gets currentMiss equal to n. With zero
                    // or one hit there are no intervals, so avgGap falls back to SHORT_WINDOW.
                    if (lastSeenIdx == -1)
                    {
                        // 全周期未出现
                        currentMiss = history.Count;
                    }

                    // --- 评分算法核心 (Scoring Algorithm) ---
                    
                    // A. 平均回补周期 (Average Reversion Cycle)
                    double avgGap = intervals.Count > 0 ? intervals.Average() : SHORT_WINDOW; 

                    // B. 临界点共振 (Critical Point Resonance)
                    double periodFactor = 0;
                    // A number drawn in the newest row has currentMiss 0 and gets no cycle points.
                    if (currentMiss > 0)
                    {
                        // Example: currentMiss 5 with avgGap 4.5 gives a ratio of 1.11, inside
                        // 0.8–1.2, for 3.0 points. currentMiss 7 gives 1.56 for 1.5 points, and a
                        // ratio of 2.0 or more earns nothing.
                        double ratio = currentMiss / avgGap;
                        if (ratio >= 0.8 && ratio <= 1.2) 
                            periodFactor = 3.0; // 临界点
                        else if (ratio > 1.2 && ratio < 2.0)
                            periodFactor = 1.5; // 超期老号
                    }

                    // C. 动能 (Momentum) - 近期频率与全周期频率之差
                    int shortRange = Math.Min(SHORT_WINDOW, history.Count);
                    // Momentum is the share of the newest rows (up to 12) containing the number,
                    // minus its share over all n rows. With n = 100 and 15 hits the long share is
                    // 0.15; 3 hits in the newest 12 give 0.25, so momentum is 0.10.
                    double momentum = (double)history.Take(shortRange).Count(h => h.Contains(num)) / shortRange - (double)appearCount / n;
                    // In that example a momentum of 0.10 earns 2.5 points, but the 🔥 marker needs
                    // more than 0.1, so the number scores as rising without being tagged.
                    double trendScore = momentum > 0 ? 2.5 : momentum < -0.1 ? -1.0 : 0;
                    
                    // D. 生命周期 (Life)
                    double lifeScore = (double)appearCount / n * 6.0;

                    // E. 遗漏压力系数 (Miss Pressure) - 4-12 期加分
                    double missFactor = currentMiss >= 4 && currentMiss <= SHORT_WINDOW ? 2.0 : 0;

                    // The parts can sum to at most 13.5 (6 life + 2 miss + 3 cycle + 2.5 momentum)
                    // and to as little as -1.0, which is why the total is clamped next.
                    double finalScore = lifeScore + missFactor + periodFactor + trendScore;

                    // Clamped to 0–10 and then rounded to one decimal. This range is what makes
                    // the 7.0 hot threshold and the confidence formula in PushToAggregator
                    // meaningful.
                    finalScore = Math.Max(0, Math.Min(10, finalScore));

                    // The 🔥 and ⏳ substrings in Description are the selection keys used by
                    // PushToAggregator, GenerateReferenceInfo and GenerateTrendPrediction, so
                    // changing this text changes what they pick. ⏳ appears only in the 3.0 cycle
                    // band, and 📍 marks numbers found among the first five collected last-column
                    // values.
                    results.Add(new TrendAnalysisResult
                    {
                        Number = num.ToString().PadLeft(2, '0'),
                        Zodiac = zodiacMap.ContainsKey(num) ? zodiacMap[num] : "",
                        Score = Math.Round(finalScore, 1),
                        Description = $"频:{appearCount} 漏:{currentMiss}" + 
                                      (momentum > 0.1 ? " 🔥动能强劲" : "") + 
                                      (periodFactor > 2.0 ? " ⏳临界窗" : "") +
                                      (latestSpecials.Take(5).Contains(num) ? " 📍近特(防重)" : "")
                    });
                }
                
                // Sorting by score descending is stable, so equal scores keep ascending number
                // order. Every later Take(3) over this list depends on this order.
                results = results.OrderByDescending(t => t.Score).ToList();

                return results;
            }
            catch (Exception ex)
            {
                // If an exception occurs partway, the numbers already scored are returned in
                // number order, not sorted by score.
                LogHelper.LogError($"[AdvancedAnalysis] AnalyzeTrends Error: {ex.Message}");
                return results; 
            }
        }

        /// <summary>
        /// 分析遗漏期数
        /// </summary>
        private Dictionary<int, int> AnalyzeMissingNumbers(int periodCount)
        {
            Dictionary<int, int> missing = new Dictionary<int, int>();

            try
            {
                // 初始化1-49的遗漏统计
                for (int i = 1; i <= 49; i++)
                {
                    // This default remains only when actualPeriodCount is 0. With a negative
                    // periodCount the loops below read no rows and every number ends up with that
                    // negative count instead.
                    missing[i] = periodCount; // 假设从未出现过
                }

                int actualPeriodCount = Math.Min(periodCount, analyzedData.Count);
                if (actualPeriodCount == 0) return missing;

                // 计算每个号码的实际遗漏期数
                for (int number = 1; number <= 49; number++)
                {
                    bool found = false;

                    // 计算这个号码在已加载的数据中有多少期没出现
                    for (int i = 0; i < actualPeriodCount; i++)
                    {
                        string[] rowData = analyzedData[i];
                        bool rowContainsNumber = false;

                        for (int j = 1; j < rowData.Length; j++) // 跳过期号
                        {
                            if (int.TryParse(rowData[j], out int foundNumber))
                            {
                                if (foundNumber == number)
                                {
                                    rowContainsNumber = true;
                                    break;
                                }
                            }
                        }

                        if (rowContainsNumber)
                        {
                            // 找到最近的一个包含该号码的期数索引
                            // analyzedData[0] 是最近一期
                            missing[number] = i; 
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        // A number never seen gets the number of rows actually scanned. For
                        // example, 300 loaded rows with periodCount 500 gives 300, not 500.
                        missing[number] = actualPeriodCount; // 在指定期数内未出现
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("【高级分析】- 遗漏分析失败: " + ex.Message);
            }

            return missing;
        }

        /// <summary>
        /// 生成参考信息 - 高级分析报告
        /// </summary>
        private string GenerateReferenceInfo(List<TrendAnalysisResult> trends)
        {
            // An empty trend list, for example when fewer than 10 rows were scored, produces only
            // this message.
            if (trends == null || trends.Count == 0) return "数据不足，无法生成报告";

            var report = new StringBuilder();
            report.AppendLine($"===== 高级分析·深度见解报告 =====");
            // The baseline line shows the loaded row count capped at DEFAULT_WINDOW, not the
            // periodCount used for the trend scores above.
            report.AppendLine($"分析基准: 最近{Math.Min(DEFAULT_WINDOW, analyzedData.Count)}期数据");
            report.AppendLine();

            // 1. 热门动能 (Momentum)
            var momentum = trends.Where(t => t.Description.Contains("🔥")).Take(3).ToList();
            // Because trends is sorted by score, these are the three highest-scoring 🔥 numbers.
            if (momentum.Count > 0)
            {
                report.AppendLine($"【高能预警】近期动能显著增强的号码：");
                foreach (var m in momentum) report.AppendLine($"  - 号码 {m.Number} ({m.Zodiac}): 评分 {m.Score}");
            }

            // 2. 回补窗口 (Reversion)
            var reversion = trends.Where(t => t.Description.Contains("⏳")).Take(3).ToList();
            // The three highest-scoring ⏳ numbers, each printed with its full description
            // including frequency and miss count.
            if (reversion.Count > 0)
            {
                report.AppendLine($"【周期回归】处于理想回归窗口的号码：");
                foreach (var r in reversion) report.AppendLine($"  - 号码 {r.Number} ({r.Zodiac}): {r.Description}");
            }

            // 3. 生肖统计 (Zodiac Analysis)
            var zodiacFreq = AnalyzeZodiacFrequency(DEFAULT_WINDOW).OrderByDescending(kv => kv.Value).Take(2).ToList();
            // The zodiac ranking here is recomputed over every loaded row (DEFAULT_WINDOW caps it
            // at the load limit), regardless of the periodCount used elsewhere, and only the top
            // two counts are printed.
            report.AppendLine();
            report.AppendLine($"【属性共振】当前强势生肖：");
            foreach (var z in zodiacFreq) report.AppendLine($"  - {z.Key}: 出现 {z.Value} 次");

            report.AppendLine();
            report.AppendLine($"💡 专家建议: 关注“高能”与“周期”重合的交叉点。");
            report.AppendLine($"==================================");

            return report.ToString();
        }

        /// <summary>
        /// 分析期号信息
        /// </summary>
        private string AnalyzePeriodInfo()
        {
            // The text is built entirely from the fixed arrays in GetPatternName, GetPatternScore
            // and GetPatternFeatures and never reads analyzedData, so it is the same on every
            // call.
            var sb = new StringBuilder();

            // 模拟MiniExcel中的6-8列期号分析逻辑
            for (int period = 1; period <= 8; period++)
            {
                var periodNumber = period;
                var patternName = GetPatternName(period);
                var patternScore = GetPatternScore(period);
                var patternFeatures = GetPatternFeatures(period);

                sb.AppendLine($"{periodNumber}期; 特征: {patternName}; 评分{patternScore}, {patternFeatures}");
            }

            // A fixed line added after the eight pattern rows.
            sb.AppendLine("卜期特码参考: 31(猪)");

            return sb.ToString();
        }

        /// <summary>
        /// 生成趋势预测 - 基于真实排序结果的核心号码提取
        /// </summary>
        private string GenerateTrendPrediction(List<TrendAnalysisResult> trends)
        {
            try
            {
                // Exceptions are caught below and turned into a fixed error string, so callers
                // always get text.
                if (trends == null || trends.Count == 0) return "数据不足";

                // 获取动能最强的 (🔥)
                var hotNumbers = trends.Where(t => t.Description.Contains("🔥")).Take(3).Select(t => t.Number).ToList();
                
                // 获取临界回补的 (⏳)
                var revertNumbers = trends.Where(t => t.Description.Contains("⏳")).Take(3).Select(t => t.Number).ToList();
                
                // 取得分前三的综合号码
                var topScores = trends.Take(3).Select(t => t.Number).ToList();

                // 生成组合建议 (去重并合并各层级的精华)
                var finalPicks = hotNumbers.Union(revertNumbers).Union(topScores).Distinct().Take(8).ToList();

                var report = new StringBuilder();
                // Picks are ordered with momentum numbers first, then reversion numbers, then the
                // top three scores, which relies on trends being sorted by score. Union already
                // removes duplicates. Three groups of up to three can give nine distinct numbers,
                // and Take(8) drops the ninth.
                report.Append($"核心预测建议: ");
                report.Append($"最佳组合 >> {string.Join(",", finalPicks)}; ");
                if (hotNumbers.Count > 0) report.Append($"动能爆发: {string.Join(" ", hotNumbers)}; ");
                if (revertNumbers.Count > 0) report.Append($"周期回归: {string.Join(" ", revertNumbers)}。");

                return report.ToString();
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[AdvancedAnalysis] GeneratePrediction Error: {ex.Message}");
                return "预测计算异常";
            }
        }

        /// <summary>
        /// 获取数字到生肖的映射（内部辅助方法）
        /// </summary>
        private Dictionary<int, string> GetNumberToZodiacMapping()
        {
            // The helper's table is keyed by two-digit strings; it is re-keyed here by int. A
            // missing "01"–"49" key throws KeyNotFoundException, which escapes to the caller's
            // handler.
            Dictionary<int, string> mapping = new Dictionary<int, string>();
            // The year's table: 01 takes the year's zodiac, as the rest of the library maps numbers.
            var zodiacs = CP_ChartAnalysis.Business.Helpers.ZodiacMappingHelper.GetNumberToZodiacMapping();

            for (int i = 1; i <= 49; i++)
            {
                mapping[i] = zodiacs[i.ToString("D2")];
            }
            return mapping;
        }

        /// <summary>
        /// 分析连号模式
        /// </summary>
        public Dictionary<string, object> AnalyzeConsecutiveNumbers(int periodCount)
        {
            try
            {
                // Rows go from newest to oldest, so the examples collected are from the most
                // recent rows with a consecutive pair.
                var result = new Dictionary<string, object>();
                int actualPeriodCount = Math.Min(periodCount, analyzedData.Count);
                int consecutiveOccurrences = 0;
                List<string> consecutivePairs = new List<string>();

                for (int i = 0; i < actualPeriodCount; i++)
                {
                    string[] rowData = analyzedData[i];
                    List<int> numbers = new List<int>();

                    for (int j = 1; j < rowData.Length; j++)
                    {
                        if (int.TryParse(rowData[j], out int num))
                        {
                            numbers.Add(num);
                        }
                    }

                    // Sorting puts neighbours side by side. Duplicate values in a row give a
                    // difference of 0 and never count as consecutive.
                    numbers.Sort();

                    bool hasConsecutive = false;
                    // The loop stops at the first pair per row, so each row counts at most once
                    // and gives at most one example, for example "12,13" from 5, 12, 13, 14.
                    for (int j = 0; j < numbers.Count - 1; j++)
                    {
                        if (numbers[j + 1] - numbers[j] == 1)
                        {
                            hasConsecutive = true;
                            if (consecutivePairs.Count < 5) // 限制显示数量
                            {
                                // The label uses column 0, the period identifier, and the list
                                // stops growing after five examples.
                                consecutivePairs.Add($"期号{rowData[0]}: {numbers[j]},{numbers[j + 1]}");
                            }
                            break;
                        }
                    }

                    if (hasConsecutive)
                    {
                        consecutiveOccurrences++;
                    }
                }

                result["连号出现次数"] = consecutiveOccurrences;
                // The rate is rows with any consecutive pair over rows scanned, so 37 of 100
                // becomes "37.00%".
                result["连号出现率"] = $"{(double)consecutiveOccurrences / actualPeriodCount * 100:F2}%";
                result["连号示例"] = string.Join("; ", consecutivePairs);

                LogHelper.LogInfo($"【高级分析】- 完成连号分析，共{actualPeriodCount}期");
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"【高级分析】- 连号分析失败: {ex.Message}");
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// 分析跳号模式
        /// </summary>
        public Dictionary<string, object> AnalyzeSkipNumbers(int periodCount)
        {
            try
            {
                var result = new Dictionary<string, object>();
                int actualPeriodCount = Math.Min(periodCount, analyzedData.Count);
                Dictionary<int, int> skipFrequency = new Dictionary<int, int>();

                for (int i = 0; i < actualPeriodCount; i++)
                {
                    string[] rowData = analyzedData[i];
                    List<int> numbers = new List<int>();

                    for (int j = 1; j < rowData.Length; j++)
                    {
                        if (int.TryParse(rowData[j], out int num))
                        {
                            numbers.Add(num);
                        }
                    }

                    numbers.Sort();

                    // Only gaps over 1 between sorted neighbours are counted. The numbers 3, 7, 8,
                    // 20 add one count each for gap 4 and gap 12 and skip the pair 7, 8.
                    for (int j = 0; j < numbers.Count - 1; j++)
                    {
                        int gap = numbers[j + 1] - numbers[j];
                        if (gap > 1)
                        {
                            if (skipFrequency.ContainsKey(gap))
                                skipFrequency[gap]++;
                            else
                                skipFrequency[gap] = 1;
                        }
                    }
                }

                // Only the five most frequent gap sizes are kept, keyed by labels like "间隔4".
                result["跳号模式统计"] = skipFrequency.OrderByDescending(kv => kv.Value)
                                                    .Take(5)
                                                    .ToDictionary(kv => $"间隔{kv.Key}", kv => kv.Value);

                LogHelper.LogInfo($"【高级分析】- 完成跳号分析");
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"【高级分析】- 跳号分析失败: {ex.Message}");
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// 分析重号模式 - 连续期数之间的重复号码
        /// </summary>
        public Dictionary<string, object> AnalyzeRepeatNumbers(int periodCount)
        {
            try
            {
                var result = new Dictionary<string, object>();
                int actualPeriodCount = Math.Min(periodCount, analyzedData.Count);
                int repeatOccurrences = 0;
                List<int> repeatCounts = new List<int>();

                // Row i is paired with row i + 1, so n rows give n - 1 pairs and each pair is
                // tested once.
                for (int i = 0; i < actualPeriodCount - 1; i++)
                {
                    string[] currentRow = analyzedData[i];
                    string[] nextRow = analyzedData[i + 1];

                    HashSet<int> currentNumbers = new HashSet<int>();
                    HashSet<int> nextNumbers = new HashSet<int>();

                    // 提取当前期号码
                    for (int j = 1; j < currentRow.Length; j++)
                    {
                        if (int.TryParse(currentRow[j], out int num))
                        {
                            currentNumbers.Add(num);
                        }
                    }

                    // 提取下期号码
                    for (int j = 1; j < nextRow.Length; j++)
                    {
                        if (int.TryParse(nextRow[j], out int num))
                        {
                            nextNumbers.Add(num);
                        }
                    }

                    // 找出重号
                    var repeatedNumbers = currentNumbers.Intersect(nextNumbers);
                    // The intersection is lazy and is evaluated again by Count, which gives the
                    // number of values shared by the two adjacent rows.
                    if (repeatedNumbers.Any())
                    {
                        repeatOccurrences++;
                        repeatCounts.Add(repeatedNumbers.Count());
                    }
                }

                result["重号出现次数"] = repeatOccurrences;
                // The denominator is the number of adjacent pairs, not the number of rows.
                result["重号出现率"] = $"{(double)repeatOccurrences / (actualPeriodCount - 1) * 100:F2}%";
                if (repeatCounts.Count > 0)
                {
                    // The average and maximum cover only pairs that shared at least one number, so
                    // pairs with none do not pull the average down.
                    result["平均重号个数"] = Math.Round(repeatCounts.Average(), 2);
                    result["最多重号个数"] = repeatCounts.Max();
                }

                LogHelper.LogInfo($"【高级分析】- 完成重号分析");
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"【高级分析】- 重号分析失败: {ex.Message}");
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// 分析尾数出现频率
        /// </summary>
        public Dictionary<int, int> AnalyzeTailFrequency(int periodCount)
        {
            try
            {
                int actualPeriodCount = Math.Min(periodCount, analyzedData.Count);
                Dictionary<int, int> tailFrequency = new Dictionary<int, int>();

                // 初始化0-9尾数
                for (int i = 0; i <= 9; i++)
                {
                    // All ten tails start at 0, so tails never seen still show up with a count of
                    // 0.
                    tailFrequency[i] = 0;
                }

                // 统计尾数出现频率
                for (int i = 0; i < actualPeriodCount; i++)
                {
                    string[] rowData = analyzedData[i];

                    for (int j = 1; j < rowData.Length; j++)
                    {
                        if (int.TryParse(rowData[j], out int number))
                        {
                            // The tail is the last digit, so 27 and 7 both count toward tail 7.
                            int tail = number % 10;
                            tailFrequency[tail]++;
                        }
                    }
                }

                LogHelper.LogInfo($"【高级分析】- 完成尾数频率分析");
                // The dictionary is built from a descending sort. RecommendTailCombination still
                // sorts again before taking its top five, rather than relying on this map's order.
                return tailFrequency.OrderByDescending(kv => kv.Value)
                                   .ToDictionary(kv => kv.Key, kv => kv.Value);
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"【高级分析】- 尾数频率分析失败: {ex.Message}");
                return new Dictionary<int, int>();
            }
        }

        /// <summary>
        /// 分析尾数走势
        /// </summary>
        public Dictionary<string, object> AnalyzeTailTrend(int periodCount)
        {
            try
            {
                var result = new Dictionary<string, object>();
                var tailFreq = AnalyzeTailFrequency(periodCount);

                // The denominator assumes 7 numbers per row instead of counting them. With 100
                // rows it is 700, and a tail seen 84 times gets a rate of 12.0.
                int totalOccurrences = Math.Min(periodCount, analyzedData.Count) * 7; // 每期7个号码
                Dictionary<int, double> tailRates = new Dictionary<int, double>();

                foreach (var kvp in tailFreq)
                {
                    tailRates[kvp.Key] = Math.Round((double)kvp.Value / totalOccurrences * 100, 2);
                }

                // 按出现率分析走势
                double avgRate = tailRates.Values.Average();
                // With an average rate of 10, tails above 12 are hot and tails below 8 are cold.
                // The three bands do not overlap, so each tail is in exactly one list.
                var hotTails = tailRates.Where(kv => kv.Value > avgRate * 1.2).Select(kv => kv.Key).ToList();
                var coldTails = tailRates.Where(kv => kv.Value < avgRate * 0.8).Select(kv => kv.Key).ToList();
                var warmTails = tailRates.Where(kv => kv.Value >= avgRate * 0.8 && kv.Value <= avgRate * 1.2)
                                       .Select(kv => kv.Key).ToList();

                result["尾数频率"] = tailFreq;
                result["尾数出现率"] = tailRates;
                result["热尾"] = string.Join(",", hotTails);
                result["温尾"] = string.Join(",", warmTails);
                result["冷尾"] = string.Join(",", coldTails);

                LogHelper.LogInfo($"【高级分析】- 完成尾数走势分析");
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"【高级分析】- 尾数走势分析失败: {ex.Message}");
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// 智能推荐尾数组合
        /// </summary>
        public List<int> RecommendTailCombination(int periodCount)
        {
            try
            {
                var trendResult = AnalyzeTailTrend(periodCount);
                // The recommendation is simply the five tails with the highest counts over the
                // same window.
                var hotTails = AnalyzeTailFrequency(periodCount).OrderByDescending(kv => kv.Value)
                                                               .Take(5)
                                                               .Select(kv => kv.Key)
                                                               .ToList();

                LogHelper.LogInfo($"【高级分析】- 完成尾数组合推荐: {string.Join(",", hotTails)}");
                return hotTails;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"【高级分析】- 尾数组合推荐失败: {ex.Message}");
                return new List<int>();
            }
        }

        // 辅助方法：获取模式名称（模拟MiniExcel中的数据）
        private string GetPatternName(int period)
        {
            string[] names = { "阶梯式走势", "23(牛)走势", "阶梯式走势、接近预期周期", "阶梯式走势", "阶梯式走势", "接近预期周期", "阶梯式走势、相位位置", "阶梯式走势、接近预期周期" };
            // The index is capped at the last entry, so periods above 8 reuse the final name. The
            // arrays in all three helpers have eight entries to match the 1–8 loop.
            return names[Math.Min(period - 1, names.Length - 1)];
        }

        /// <summary>
        /// Reads the same fixed-table pattern as GetPatternName, here for scores.
        /// </summary>
        private double GetPatternScore(int period)
        {
            double[] scores = { 9, 6, 5.7, 5.1, 5.1, 7.8, 8.8, 5.8 };
            return scores[Math.Min(period - 1, scores.Length - 1)];
        }

        /// <summary>
        /// Reads the same fixed-table pattern as GetPatternName, here for feature text.
        /// </summary>
        private string GetPatternFeatures(int period)
        {
            string[] features = { "历史4次, 遗漏10", "历史2次, 遗漏14", "遗漏49", "历史4次, 遗漏27", "历史3次, 遗漏3", "历史3次, 遗漏24", "相位位置", "相位位置" };
            return features[Math.Min(period - 1, features.Length - 1)];
        }

        /// <summary>
        /// analyzedData holds trimmed cell strings with row 0 as the first table row.
        /// LoadDataFromDataTable replaces its contents, and every analysis method reads it.
        /// </summary>
        private List<string[]> analyzedData = new List<string[]>();
        private DataTable sourceData = new DataTable();
    }
}
