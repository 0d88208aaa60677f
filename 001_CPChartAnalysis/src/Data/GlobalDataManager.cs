/*
 * Static hub for state shared across the application: current user and lottery type, the shared
 * data container, the latest known issue, and the last prediction and recommendation results.
 * SyncDataFromIssuesAsync converts an issue batch into a new table on a worker thread and swaps it
 * into the container. It then refreshes the unified data service, starts AI processing in the
 * background and raises OnDataRefreshed. Changing CurrentLotteryType runs its own background
 * refresh followed by the same event, while SetLotteryTypeQuiet changes the type with neither.
 * GetNextIssueNumber and CalculateNextIssue derive the next issue label from the newest one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem;
using CP_ChartAnalysis.Business.Analysis;
using CP_ChartAnalysis.Data.Interfaces;
using CP_ChartAnalysis.GarravanDialog.Business;
using CP_ChartAnalysis.Models;
using System.Data;

namespace CP_ChartAnalysis.Data
{
    public static class GlobalDataManager
    {
        public static UserInfo? CurrentUser { get; set; }

        /// <summary>
        /// 数据刷新完成事件 (用于彩种切换后通知 ViewModels)
        /// </summary>
        public static event EventHandler? OnDataRefreshed;

        /// <summary>
        /// 触发数据刷新通知
        /// </summary>
        public static void NotifyDataRefreshed()
        {
            try
            {
                // Exceptions from subscribers are swallowed here. Handlers run in sequence, so one
                // that throws stops the handlers after it from being called.
                OnDataRefreshed?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception)
            {
                // 忽略事件处理异常
            }
        }

        /// <summary>
        /// 立即触发数据刷新通知 (供ViewModel同步调用)
        /// </summary>
        public static void NotifyDataRefreshedImmediate()
        {
            // Unlike NotifyDataRefreshed, an exception thrown by a handler propagates to the
            // caller.
            OnDataRefreshed?.Invoke(null, EventArgs.Empty);
        }

        private static string _currentLotteryType = AppConfig.LotteryTypes.Valrelia5Min;
        public static string CurrentLotteryType
        {
            get => _currentLotteryType;
            set
            {
                // Assigning the current value again does nothing, so no refresh starts.
                if (_currentLotteryType != value)
                {
                    _currentLotteryType = value;
                    // 彩种变化时：在后台刷新数据，完成后发出数据刷新事件通知订阅者
                    
                    // 简单防抖：如果有多个快速的连续属性调用，只需要执行最后一个调用的 Refresh
                    _typeSwitchCts?.Cancel();
                    // Cancelling the previous source means an earlier switch either never starts
                    // its task or skips the notification after its refresh. Only the latest switch
                    // raises the event.
                    _typeSwitchCts = new System.Threading.CancellationTokenSource();
                    var token = _typeSwitchCts.Token;

                    // The setter returns immediately while the refresh runs on the thread pool.
                    // Refresh failures are swallowed, and subscribers are then simply not
                    // notified.
                    Task.Run(async () =>
                    {
                        try
                        {
                            // 刷新统一数据服务
                            await CP_ChartAnalysis.Business.Services.UnifiedDataService.Instance.RefreshDataAsync();
                            if (!token.IsCancellationRequested)
                            {
                                NotifyDataRefreshed();
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Ignore cancelled tasks
                        }
                        catch (Exception)
                        {
                            // 忽略业务层拉取异常
                        }
                    }, token);
                }
            }
        }
        
        /// <summary>
        /// Token source of the most recent type switch, replaced on every change of
        /// CurrentLotteryType.
        /// </summary>
        private static System.Threading.CancellationTokenSource? _typeSwitchCts = null;

        /// <summary>
        /// 静默更新彩种类型（不触发事件）
        /// </summary>
        public static void SetLotteryTypeQuiet(string lotteryType)
        {
            // Null or empty input is ignored. No refresh or event follows, and a pending switch
            // refresh is not cancelled.
            if (!string.IsNullOrEmpty(lotteryType))
            {
                _currentLotteryType = lotteryType;
            }
        }

        private static IDataContainer? _dataContainer;
        public static IDataContainer DataContainer
        {
            // Created lazily as a DataContainer on first read if nothing was assigned.
            // SyncDataFromIssuesAsync only does work when this holds a concrete DataContainer.
            get => _dataContainer ?? (_dataContainer = new DataContainer());
            set => _dataContainer = value;
        }

        static GlobalDataManager()
        {
            LogHelper.LogInfo("【GlobalDataManager】- 全局数据管理器初始化完成");
        }

        /// <summary>
        /// 兼容性属性：获取数据表的只读引用
        /// </summary>
        public static DataTable? MainData => DataContainer.MainData;

        /// <summary>
        /// Newest issue number from the last successful sync. The sync compares against it to
        /// decide whether to clear recommendations, and GetNextIssueNumber reads it first.
        /// </summary>
        public static string LatestKnownIssueNumber { get; set; } = string.Empty;
        /// <summary>
        /// The lock guards the signature and time of the last successful sync, which are used to
        /// drop repeated identical batches.
        /// </summary>
        private static readonly object _issuesSyncSignatureLock = new();
        private static string _lastIssuesSyncSignature = string.Empty;
        private static DateTime _lastIssuesSyncUtc = DateTime.MinValue;
        public static List<long> IssueNumbers { get; set; } = new List<long>();
        public static List<List<int>> DrawNumbers { get; set; } = new List<List<int>>();
        public static string EndTime { get; set; } = string.Empty;
        public static FireworksConfig FireworksConfig { get; set; } = new FireworksConfig();
        public static SequencePredictionResult LastSmartPrediction { get; set; } = new SequencePredictionResult { Predictions = new List<NumberPrediction>(), SelectedSequence = new List<int>() };

        public static CP_ChartAnalysis.GarravanDialog.Models.FormulaAnalysisResult BestProjection
        {
            get; set;
        } = new CP_ChartAnalysis.GarravanDialog.Models.FormulaAnalysisResult();
        public static CP_ChartAnalysis.GarravanDialog.Models.FormulaAnalysisResult AIRecommendation { get; set; } = new CP_ChartAnalysis.GarravanDialog.Models.FormulaAnalysisResult();
        public static CP_ChartAnalysis.GarravanDialog.Models.FormulaAnalysisResult Top1Recommendation { get; set; } = new CP_ChartAnalysis.GarravanDialog.Models.FormulaAnalysisResult();

        /// <summary>
        /// 【Intent A】后台同步数据容器与全局快照
        /// </summary>
        public static async Task SyncDataFromIssuesAsync(IEnumerable<CP_ChartAnalysis.Data.Models.LotteryIssue> issues)
        {
            // Null or empty input returns without touching the table, the recommendations or the
            // event.
            if (issues == null) return;
            // Materialized once because the list is enumerated several times below and handed to
            // the AI step.
            var issueList = issues as List<CP_ChartAnalysis.Data.Models.LotteryIssue> ?? issues.ToList();
            if (issueList.Count == 0) return;

            // 用“物理期号 + 数据规模”指纹挡住重复刷新
            var newest = issueList
                .OrderByDescending(i => i.DrawTime)
                .ThenByDescending(i => i.IssueNumber, StringComparer.Ordinal)
                .FirstOrDefault();
            var oldest = issueList
                .OrderBy(i => i.DrawTime)
                .ThenBy(i => i.IssueNumber, StringComparer.Ordinal)
                .FirstOrDefault();
            // The signature joins the newest issue, the oldest issue and the count, as
            // newest|oldest|C120. Draw time orders the issues, with an ordinal issue-number
            // comparison breaking ties.
            var incomingSig = $"{newest?.IssueNumber}|{oldest?.IssueNumber}|C{issueList.Count}";
            var now = DateTime.UtcNow;
            lock (_issuesSyncSignatureLock)
            {
                // A batch with the same signature within eight seconds of the last successful sync
                // is dropped. After eight seconds the same batch is processed again.
                if (incomingSig == _lastIssuesSyncSignature && now - _lastIssuesSyncUtc < TimeSpan.FromSeconds(8))
                {
                    return;
                }
            }

            // Null comes back when the container is not a DataContainer or the conversion throws.
            // In that case the signature is not recorded, so an identical retry is not blocked.
            var updatedTable = await Task.Run(() =>
            {
                if (DataContainer is not DataContainer concreteContainer) return null;

                var table = concreteContainer.CloneStructure();
                // BeginLoadData suspends notifications, index upkeep and constraint checks while
                // rows are added. EndLoadData restores them, and the finally block ensures the
                // table leaves load mode even when a row fails.
                table.BeginLoadData();
                try
                {
                    // 如果最新期号与当前已知不一致，清空历史推荐
                    var oldIssue = LatestKnownIssueNumber;
                    // Recommendations are cleared whenever the newest issue differs from the
                    // stored one, including the first sync, when the stored value is empty.
                    if (newest?.IssueNumber != oldIssue)
                    {
                        CP_ChartAnalysis.Business.Services.RecommendationAggregator.Instance.ClearRecommendations();
                    }

                    foreach (var issue in issueList)
                    {
                        var row = table.NewRow();
                        // displayissue holds the friendly form, which is also the table key, while
                        // 期数 holds the issue extracted from the unified number.
                        var friendlyIssue = IssueNumberFormatter.ToFriendlyIssueFormat(issue.IssueNumber);
                        row["displayissue"] = friendlyIssue;
                        row["期数"] = IssueNumberFormatter.ExtractIssueFromUnified(issue.IssueNumber);
                        row["日期"] = issue.DrawTime;
                        row["一"] = issue.Ball1;
                        row["二"] = issue.Ball2;
                        row["三"] = issue.Ball3;
                        row["四"] = issue.Ball4;
                        row["五"] = issue.Ball5;
                        row["六"] = issue.Ball6;
                        row["特"] = issue.Ball7;
                        // Missing zodiac names are stored as empty strings, which
                        // SnapshotRecentZodiacRows later skips.
                        row["sx1"] = issue.Animal1 ?? "";
                        row["sx2"] = issue.Animal2 ?? "";
                        row["sx3"] = issue.Animal3 ?? "";
                        row["sx4"] = issue.Animal4 ?? "";
                        row["sx5"] = issue.Animal5 ?? "";
                        row["sx6"] = issue.Animal6 ?? "";
                        row["sx7"] = issue.Animal7 ?? "";
                        table.Rows.Add(row);
                    }
                    table.EndLoadData();
                    // The swap happens on the worker before it returns, and only then is the
                    // XyCalculator load cache invalidated, so nothing cached from the previous
                    // table is reused.
                    concreteContainer.UpdateMainData(table);
                    XyCalculator.Instance.InvalidateLoadCache();
                    return table;
                }
                catch (Exception ex)
                {
                    LogHelper.LogError($"[GlobalDataManager] 转换数据失败: {ex.Message}");
                    return (DataTable?)null;
                }
                finally
                {
                    table.EndLoadData();
                }
            });

            // Only a successful conversion records the signature and advances
            // LatestKnownIssueNumber.
            if (updatedTable == null) return;
            lock (_issuesSyncSignatureLock)
            {
                _lastIssuesSyncSignature = incomingSig;
                _lastIssuesSyncUtc = now;
            }

            // Update Latest Known Issue Number
            if (newest != null)
            {
                LatestKnownIssueNumber = newest.IssueNumber;
            }

            try
            {
                // A refresh failure is logged but does not stop the AI step or the event.
                await CP_ChartAnalysis.Business.Services.UnifiedDataService.Instance.RefreshDataAsync();
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[GlobalDataManager] 刷新统一数据服务失败: {ex.Message}");
            }

            // AI 智慧学习系统：数据刷新后在后台处理开奖结果
            _ = Task.Run(async () =>
            {
                try
                {
                    // Not awaited by the method, so the event below can fire before AI processing
                    // ends. Exceptions from this step are discarded.
                    await AISystemFlowController.Instance.ProcessResultArrivalAsync(issueList);
                }
                catch (Exception) { }
            });

            // Raised after the container swap and the unified refresh attempt.
            NotifyDataRefreshed();
        }

        public static string GetNextIssueNumber(bool cleanFormat = true)
        {
            string currentIssue = LatestKnownIssueNumber;
            
            // Fallback to the first row, the newest draw.
            if (string.IsNullOrEmpty(currentIssue) && MainData != null && MainData.Rows.Count > 0)
            {
                // Reads Rows directly, so the order in which rows were added decides which issue
                // is used, not the DefaultView sort.
                currentIssue = MainData.Rows[0]["displayissue"]?.ToString() ?? "";
            }

            // With no known issue and no rows, the result is today's local date in yyyyMMdd form
            // followed by -001.
            if (string.IsNullOrEmpty(currentIssue)) return DateTime.Now.ToString("yyyyMMdd") + "-001";

            return CalculateNextIssue(currentIssue, CurrentLotteryType, cleanFormat);
        }

        /// <summary>
        /// 根据当前期次和彩种类型，计算下一期期号
        /// </summary>
        public static string CalculateNextIssue(string currentIssue, string lotteryType, bool cleanFormat = true)
        {
            if (string.IsNullOrEmpty(currentIssue)) return DateTime.Now.ToString("yyyyMMdd") + "-001";

            try
            {
                // 1. 专门处理 5分彩/澳门彩 的长格式 (e.g., 20260130-9999-0117 或 20260130-288-001)
                if (!string.IsNullOrEmpty(lotteryType) && (lotteryType.Contains("5Min") || lotteryType.Contains("5分")))
                {
                    // 处理 20250130-123-001 格式
                    if (currentIssue.Contains("-"))
                    {
                        // The last segment is the rank and the segments before it must contain
                        // the eight-digit date.
                        string[] parts = currentIssue.Split('-');
                        // Only lottery types whose name contains 5Min or 5分 reach date rollover.
                        // Every other type goes straight to the trailing-digit increment.
                        if (parts.Length >= 2)
                        {
                            string issuePart = parts[parts.Length - 2];   // e.g., 9999 or 288
                            string rankPart = parts[parts.Length - 1];    // e.g., 0117 or 001

                            // Rollover needs the last segment to parse as 288 or more. For
                            // D-288-288, with D an eight-digit date, the result is the next day's
                            // date followed by -001.
                            if (long.TryParse(rankPart, out long currentRank) && currentRank >= 288)
                            {
                                // 检查是否需要跨天：找到日期部分
                                string datePart = Regex.Match(string.Join("-", parts, 0, parts.Length - 1), @"\d{8}").Value;
                                // If no valid eight-digit date is found, control falls through to
                                // the generic increment, so a rank of 288 becomes 289.
                                if (!string.IsNullOrEmpty(datePart) && DateTime.TryParseExact(datePart, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out DateTime dt))
                                {
                                    DateTime nextDate = dt.AddDays(1);
                                    // 重置序号为 001
                                    string nextIssuePart = nextDate.ToString("yyyyMMdd") + "-001";
                                    
                                    // 重构字符串：保留最前面的日期部分，替换后面的 issuePart 和 rankPart
                                    int datePos = currentIssue.LastIndexOf(datePart);
                                    // A position of 0 means the date opens the string, so only the
                                    // new date and rank are returned. A larger position keeps the
                                    // text before the last occurrence of the date.
                                    if (datePos > 0)
                                    {
                                        return currentIssue.Substring(0, datePos) + nextIssuePart;
                                    }
                                    return nextIssuePart;
                                }
                            }
                        }
                    }
                }

                // 2. 通用的数字递增逻辑
                // 找到整个字符串末尾的数字
                Match match = Regex.Match(currentIssue, @"(\d+)$");
                // Trailing digits are incremented and left-padded to their original width, so 001
                // becomes 002 and 999 becomes 1000. A string without trailing digits, or a digit
                // run too long for a long, reaches the (+1) fallback.
                if (match.Success)
                {
                    string numPart = match.Groups[1].Value;
                    if (long.TryParse(numPart, out long num))
                    {
                        long nextNum = num + 1;
                        string nextNumStr = nextNum.ToString().PadLeft(numPart.Length, '0');
                        string replaced = currentIssue.Substring(0, match.Index) + nextNumStr;
                        
                        if (cleanFormat)
                        {
                            // 对于常规彩种，尝试提取日期-序号
                            Match cleanMatch = Regex.Match(replaced, @"(\d{8}-\d+)$");
                            if (cleanMatch.Success)
                            {
                                return cleanMatch.Value;
                            }
                            return replaced;
                        }
                        return replaced;
                    }
                }
            }
            catch (Exception)
            {
                // 异常预期 - 解析失败时回退到默认逻辑
            }

            // 3. 回退：简单标识
            return currentIssue + "(+1)";
        }
    }
}
