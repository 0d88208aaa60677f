/*
 * Predicts the next special code by finding past stretches of draws whose trend resembles the
 * latest stretch, then counting which special code came right after each one. RefreshData copies
 * rows from the shared GlobalDataManager.MainData table into a list of SevenBallIssue sorted by
 * issue number. Predict takes the last N issues as the target and slides an N-wide window over
 * that list, scoring each window with SimilarityCalculator. It then tallies the special code of
 * the issue that followed every window at or above the threshold. RefreshData must run before
 * Predict; until then the list is empty, and with a positive period count Predict returns only a
 * reason.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Analysis
{
    /// <summary>
    /// 预测引擎 - 基于历史走势相似度预测
    /// </summary>
    public class PredictionEngine
    {
        /// <summary>
        /// Time-ordered history, oldest first; every load replaces it with a new list, so it is
        /// never null.
        /// </summary>
        private List<SevenBallIssue> _historyData;
        private SimilarityCalculator _calculator;

        /// <summary>
        /// 构造函数
        /// </summary>
        public PredictionEngine()
        {
            _calculator = new SimilarityCalculator();
            _historyData = new List<SevenBallIssue>();
        }

        /// <summary>
        /// 获取列值
        /// </summary>
        private string? GetColumnValue(DataRow row, params string[] columnNames)
        {
            // Names are tried in the order given, and the first existing column with non-empty
            // text wins, so "期号" beats "Issue" when both are filled; null means no listed column
            // had a value.
            foreach (var colName in columnNames)
            {
                if (row.Table.Columns.Contains(colName))
                {
                    // A DBNull cell gives an empty string here, so it counts as missing and the
                    // next name is tried.
                    var val = row[colName]?.ToString();
                    if (!string.IsNullOrEmpty(val)) return val;
                }
            }
            return null;
        }

        /// <summary>
        /// 加载历史数据
        /// </summary>
        private void LoadHistoryData()
        {
            try
            {
                var data = GlobalDataManager.MainData;
                LogHelper.LogInfo($"[DeepPrediction] Accessing MainData. IsNull={data == null}, RowCount={data?.Rows.Count ?? 0}");
                if (data == null || data.Rows.Count == 0)
                {
                    _historyData = new List<SevenBallIssue>();
                    LogHelper.LogWarning("[DeepPrediction] MainData is empty.");
                    return;
                }

                // Starts from a new list so rows from an earlier load never mix with this one.
                _historyData = new List<SevenBallIssue>();
                int loadedCount = 0;

                foreach (DataRow row in data.Rows)
                {
                    // Each row has its own try, so one malformed row is silently skipped instead
                    // of ending the whole load.
                    try
                    {
                        // Use helper to find values by multiple possible names
                        var sblItem = new LotteryIssue
                        {
                            IssueNumber = GetColumnValue(row, "期号", "Issue", "IssueNumber", "Number", "qishu") ?? string.Empty,
                            Ball1 = GetColumnValue(row, "一", "No1", "Ball1", "P1", "ball_1") ?? string.Empty,
                            Ball2 = GetColumnValue(row, "二", "No2", "Ball2", "P2", "ball_2") ?? string.Empty,
                            Ball3 = GetColumnValue(row, "三", "No3", "Ball3", "P3", "ball_3") ?? string.Empty,
                            Ball4 = GetColumnValue(row, "四", "No4", "Ball4", "P4", "ball_4") ?? string.Empty,
                            Ball5 = GetColumnValue(row, "五", "No5", "Ball5", "P5", "ball_5") ?? string.Empty,
                            Ball6 = GetColumnValue(row, "六", "No6", "Ball6", "P6", "ball_6") ?? string.Empty,
                            Ball7 = GetColumnValue(row, "特", "特码", "No7", "Ball7", "Special", "ball_7", "te") ?? string.Empty
                        };
                        var issue = SevenBallIssue.FromLotteryIssue(sblItem);
                        // Only issues that convert and pass IsValid are kept, so the logged count
                        // can be lower than the row count.
                        if (issue != null && issue.IsValid())
                        {
                            _historyData.Add(issue);
                            loadedCount++;
                        }
                    }
                    catch { }
                }

                // Both ExtractRecentTrend and SearchSimilarTrends treat list position as time, so
                // the last element must be the newest issue.
                _historyData = _historyData.OrderBy(i => i.IssueNumber).ToList();
                LogHelper.LogInfo($"[DeepPrediction] Data loaded. Valid items: {loadedCount}/{data.Rows.Count}");
            }
            catch (Exception ex)
            {
                LogHelper.LogError("[DeepPrediction] LoadHistoryData Error: " + ex.Message + "\n" + ex.StackTrace);
                // Any failure outside the row loop leaves history empty rather than half loaded.
                _historyData = new List<SevenBallIssue>();
            }
        }

        /// <summary>
        /// 执行预测
        /// </summary>
        /// <param name="periodCount">期数（默认5）</param>
        /// <param name="threshold">相似度阈值（默认0.85）</param>
        /// <returns>预测结果</returns>
        public PredictionResult Predict(int periodCount = 5, double threshold = 0.85)
        {
            var result = new PredictionResult();

            try
            {
                // 提取目标走势
                var targetTrend = ExtractRecentTrend(periodCount);
                // A null trend means there are fewer loaded issues than periodCount.
                if (targetTrend == null || targetTrend.Periods.Count == 0)
                {
                    result.Reason = "数据不足，无法预测";
                    return result;
                }

                // 搜索相似走势
                var matches = SearchSimilarTrends(targetTrend, threshold);
                result.Matches = matches;

                if (matches.Count == 0)
                {
                    // The threshold is shown as a percent, e.g. 0.85 prints as 85.
                    result.Reason = $"未找到相似度>{threshold * 100}%的历史走势";
                    return result;
                }

                // 统计特码出现频率
                var codeStats = new Dictionary<int, int>();
                foreach (var match in matches)
                {
                    if (!codeStats.ContainsKey(match.NextSpecialCode))
                    {
                        codeStats[match.NextSpecialCode] = 0;
                    }
                    codeStats[match.NextSpecialCode]++;
                }

                // 找出出现次数最多的特码
                var totalCount = matches.Count;
                var sortedCodes = codeStats.OrderByDescending(kv => kv.Value).ToList();

                if (sortedCodes.Count > 0)
                {
                    result.RecommendedCode = sortedCodes[0].Key;
                    // Confidence is the winner's share of all matches: for the tally above, 2/3 ≈
                    // 0.667.
                    result.Confidence = (double)sortedCodes[0].Value / totalCount;
                    result.Reason = $"找到{totalCount}条相似走势，特码{result.RecommendedCode}出现{sortedCodes[0].Value}次";

                    // 添加备选特码
                    for (int i = 1; i < Math.Min(5, sortedCodes.Count); i++)
                    {
                        result.Alternatives.Add(new AlternativeCode
                        {
                            Code = sortedCodes[i].Key,
                            Count = sortedCodes[i].Value,
                            Probability = (double)sortedCodes[i].Value / totalCount
                        });
                    }
                }

                LogHelper.LogInfo($"[预测引擎] 预测完成: 推荐{result.RecommendedCode}, 置信度{result.Confidence:P1}");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[预测引擎] 预测失败: {ex.Message}");
                result.Reason = $"预测失败: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// 提取最近N期的走势
        /// </summary>
        private MultiPeriodTrend? ExtractRecentTrend(int count)
        {
            // No trend is built from a partial window.
            if (_historyData.Count < count)
            {
                return null;
            }

            // Takes the final count items, e.g. 100 issues with count 5 gives indices 95 to 99.
            var recentData = _historyData
                .Skip(_historyData.Count - count)
                .Take(count)
                .ToList();

            return new MultiPeriodTrend(recentData);
        }

        /// <summary>
        /// 搜索相似走势
        /// </summary>
        private List<HistoricalMatch> SearchSimilarTrends(MultiPeriodTrend targetTrend, double threshold)
        {
            var matches = new List<HistoricalMatch>();
            int periodCount = targetTrend.Periods.Count;

            // 遍历历史数据，寻找相似模式
            // 需要预留足够的后续数据来获取下一期的特码
            for (int i = 0; i <= _historyData.Count - periodCount - 1; i++)
            {
                // 提取一段历史数据
                var historicalPeriods = _historyData
                    .Skip(i)
                    .Take(periodCount)
                    .ToList();

                var historicalTrend = new MultiPeriodTrend(historicalPeriods);

                // 计算相似度
                double similarity = _calculator.Calculate(targetTrend, historicalTrend);

                if (similarity >= threshold)
                {
                    // 获取下一期的特码
                    var nextIssue = _historyData[i + periodCount]; // 下一期

                    matches.Add(new HistoricalMatch
                    {
                        IssueNumber = historicalPeriods[0].IssueNumber,
                        Similarity = similarity,
                        Balls = historicalPeriods.Last().Balls, // 这是历史期的号码
                        NextSpecialCode = nextIssue.SpecialCode // 这是下一期的特码
                    });
                }
            }

            // Highest similarity first; Predict counts every match equally, whatever its order.
            return matches.OrderByDescending(m => m.Similarity).ToList();
        }

        /// <summary>
        /// 刷新数据
        /// </summary>
        public void RefreshData()
        {
            // Reloads from MainData, replacing all history used by later Predict calls.
            LoadHistoryData();
        }
    }
}
