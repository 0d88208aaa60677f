/*
 * Drives the special-number analysis page. Recent draws are fetched, or pushed in through
 * UpdateDataAsync, and turned into cold-number and odd/even recommendations for the shared
 * RecommendationAggregator, plus a hot-number list held in _hotNumbers. PerformEliteAnalysisAsync
 * then merges ranked elite-formula results from AnalysisHubService with the aggregator's
 * statistics into Recommendations and TopNumbers, so issue processing has to run before it.
 * Analysis runs are debounced per issue, cancelled and replaced by newer calls, and dropped while
 * another is in progress. DeepAnalyzeAsync separately asks the LLM service for a verdict and
 * records the numbers it mentions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Services.AI;
using CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Data.Services;
using CP_ChartAnalysis.GarravanDialog.Models;
using CP_ChartAnalysis.Models;
using TalleNia.Helpers;
using TalleNia.Views;

using System.Text.RegularExpressions;

using TalleNia.Services;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 特码全量聚合研判页面 ViewModel
    /// 集成推荐统计聚合、精英公式分析与 AI 深度研判
    /// </summary>
    public partial class TemaViewModel : BaseModuleViewModel
    {
        public override string ModuleId => "TemaModule";

        /// <summary>
        /// Bound list of recommendation cards, cleared and rebuilt on the main thread by each
        /// completed elite analysis.
        /// </summary>
        [ObservableProperty] ObservableCollection<AggregatedRecommendation> recommendations = new();
        /// <summary>
        /// Shown hot numbers, copied from _hotNumbers (at most 12 entries) at the end of each
        /// analysis rather than when draws are processed.
        /// </summary>
        [ObservableProperty] ObservableCollection<NumberStatistics> topNumbers = new();

        [ObservableProperty] private bool isRefreshing;
        [ObservableProperty] private string statusText = "正在加载特码全量数据...";
        [ObservableProperty] private string lotteryTypeName = "澳彩";

        [ObservableProperty] private string aiAnalysisResult = "点击“AI 深度研判”获取专家级建议";
        [ObservableProperty] private bool isLoadingAI;

        [ObservableProperty] private string currentPeriod = "---";
        [ObservableProperty] private string nextPeriod = "---";

        /// <summary>
        /// Admits one elite analysis at a time; a caller that finds it taken returns at once
        /// instead of queueing.
        /// </summary>
        private readonly SemaphoreSlim _analysisGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Token source of the latest analysis call; each call cancels and replaces it, and Dispose
        /// cancels it, so an older run can tell it was superseded.
        /// </summary>
        private CancellationTokenSource _analysisCts = new CancellationTokenSource();
        /// <summary>
        /// Together with the attempt time below, decides whether a new request is a repeat of the
        /// same issue inside the debounce window.
        /// </summary>
        private string _lastAnalyzedIssue = string.Empty;
        private DateTime _lastAnalysisAttemptUtc = DateTime.MinValue;
        /// <summary>热门特码：近期开出次数最多的特码，分析完成时显示</summary>
        private List<NumberStatistics> _hotNumbers = new();

        /// <summary>
        /// Starts the first load without awaiting it; LoadDataAsync catches its own errors and
        /// reports them through StatusText.
        /// </summary>
        public TemaViewModel()
        {
            Title = "特码全量深度研判";
            Icon = "local_fire_department"; // Material Symbol

            Recommendations = new ObservableCollection<AggregatedRecommendation>();
            TopNumbers = new ObservableCollection<NumberStatistics>();

            _ = LoadDataAsync();
        }

        /// <summary>
        /// Push path for fresh draws: period, aggregator inputs and hot numbers are refreshed at
        /// once, then analysis is scheduled about 350 ms later without waiting. Empty input or a
        /// disposed model is ignored, and any error is swallowed.
        /// </summary>
        public async Task UpdateDataAsync(List<LotteryIssue> issues)
        {
            if (_disposed)
            {
                return;
            }

            if (issues == null || issues.Count == 0)
            {
                return;
            }

            try
            {
                StatusText = "正在同步特码脉冲数据...";
                var type = DrawDataHelper.CurrentLotteryType;
                // Shows the display name for the lottery code, falling back to the code itself
                // when the lookup misses or yields null.
                LotteryTypeName = MobileLotteryApiClient.DisplayNames.TryGetValue(type, out var name) ? name ?? type : type;

                await ProcessIssuesInternalAsync(issues, type);
                _ = TriggerEliteAnalysisDebouncedAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Cancels any in-flight analysis token before base disposal; errors from the token source
        /// are ignored, and the _disposed check makes repeat calls return early.
        /// </summary>
        public override void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                _analysisCts.Cancel();
                _analysisCts.Dispose();
            }
            catch
            {
            }

            base.Dispose();
        }

        /// <summary>
        /// Initial and manual load: IsBusy rejects overlapping loads, the 50 most recent draws are
        /// fetched and processed off the UI thread, then elite analysis runs; the finally block
        /// clears both flags even on failure.
        /// </summary>
        [RelayCommand]
        private async Task LoadDataAsync()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            try
            {
                StatusText = "正在进行多源推荐碰撞统计...";

                var type = DrawDataHelper.CurrentLotteryType;
                LotteryTypeName = MobileLotteryApiClient.DisplayNames.TryGetValue(type, out var name) ? name ?? type : type;

                // 在后台为 RecommendationAggregator 准备数据
                await Task.Run(async () =>
                {
                    var recentIssues = await MobileLotteryApiClient.Instance.FetchRecentAsync(type, 50);

                    // A null or empty fetch skips processing, so analysis then uses whatever the
                    // aggregator and _hotNumbers already hold.
                    if (recentIssues != null && recentIssues.Count > 0)
                    {
                        await ProcessIssuesInternalAsync(recentIssues, type);
                    }
                });

                // 触发精英公式分析与统计聚合
                await PerformEliteAnalysisAsync();
            }
            catch (Exception ex)
            {
                StatusText = "加载聚合数据失败: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
                IsRefreshing = false;
            }
        }

        /// <summary>
        /// Expects draws newest first: index 0 becomes the current period, NextPeriod is derived
        /// from it, and every recommendation made here is labelled with that next issue.
        /// </summary>
        private async Task ProcessIssuesInternalAsync(List<LotteryIssue> recentIssues, string type)
        {
            if (recentIssues == null || recentIssues.Count == 0)
            {
                return;
            }

            // 同步到全局管理器；期号取自最新一期开奖（最新在前），推荐按其下一期标注
            await GlobalDataManager.SyncDataFromIssuesAsync(recentIssues);
            // Set after the global sync so the next-issue calculation sees the synced data.
            CurrentPeriod = recentIssues[0].IssueNumber;
            NextPeriod = GlobalDataManager.CalculateNextIssue(CurrentPeriod, type, true);

            // --- 推荐逻辑 1: 冷门遗漏防线 (冷号) ---
            var drawnNums = recentIssues.Select(i => int.Parse(i.Ball7)).ToList();
            // Ball7 is parsed as each draw's special number; 1–49 are then ordered by how often
            // each was drawn, fewest first, and the stable sort keeps ties ascending. Example: if
            // only 2, 9, 11, 30 and 40 never appeared, coldNums is [2, 9, 11, 30, 40]; if more
            // than five never appeared, the five smallest of them are taken.
            var coldNums = Enumerable.Range(1, 49)
                .OrderBy(n => drawnNums.Count(d => d == n))
                .Take(5).ToList();
            var coldRec = new AggregatedRecommendation
            {
                SourceModule = "❄️ 冷门遗漏防线",
                RecommendedNumbers = coldNums,
                Confidence = 0.72,
                Description = $"过去50期极少出现，随时可能触底反弹。建议防范: {string.Join(",", coldNums)}",
                Issue = NextPeriod,
                Weight = 1.1
            };
            RecommendationAggregator.Instance.AddOrUpdateRecommendation(coldRec);

            // --- 推荐逻辑 2: 奇偶区间回调 (奇偶区) ---
            bool isOdd = drawnNums.Count(n => n % 2 != 0) > 25;
            // More than 25 odd draws selects the even list: with 50 draws, 26 odd picks evens
            // while an exact 25/25 split picks odds. The threshold is fixed, so with 25 or fewer
            // draws the odd list is always chosen.
            var balanceNums = isOdd
                ? new List<int> { 2, 8, 12, 18, 26, 34, 42 } // 近期奇数偏多，下期看好偶数回调
                : new List<int> { 7, 13, 21, 29, 37, 45, 49 }; // 近期偶数偏多，下期看好奇数回调

            // Only the first five of the seven listed numbers are recommended, e.g. 2, 8, 12, 18,
            // 26 after an odd-heavy run.
            var balanceRec = new AggregatedRecommendation
            {
                SourceModule = "⚖️ 奇偶区间回调",
                RecommendedNumbers = balanceNums.Take(5).ToList(),
                Confidence = 0.65,
                Description = isOdd ? "近期奇数偏多，下期看好偶数回调补位。" : "近期偶数偏多，下期看好奇数回调补位。",
                Issue = NextPeriod,
                Weight = 0.9
            };
            RecommendationAggregator.Instance.AddOrUpdateRecommendation(balanceRec);

            // --- 推荐统计：获取当前热门号码 ---
            var topNums = recentIssues.GroupBy(i => i.Ball7)
                .OrderByDescending(g => g.Count())
                .Select(g => new NumberStatistics { Number = int.Parse(g.Key), Count = g.Count() })
                .Take(12).ToList();

            // Hot numbers are grouped by the raw Ball7 string, most frequent first, and the stable
            // sort keeps ties in order of first appearance, so the newest draw wins a tie. At most
            // 12 are kept, and they stay here until the next analysis shows them.
            _hotNumbers = topNums;
            RecommendationAggregator.Instance.UpdateStatistics();
        }

        /// <summary>
        /// A request for the same issue within 6 seconds of the last accepted attempt is treated as
        /// a repeat.
        /// </summary>
        private static readonly TimeSpan _analysisDebounceWindow = TimeSpan.FromSeconds(6);

        private async Task PerformEliteAnalysisAsync()
        {
            if (_disposed)
            {
                return;
            }

            // Example: an attempt accepted at 10:00:00; a request for the same issue at 10:00:04
            // only refreshes the status, while one at 10:00:07 runs again. An empty issue number
            // never counts as unchanged, so it always runs.
            var currentIssue = GlobalDataManager.LatestKnownIssueNumber ?? string.Empty;
            var now = DateTime.UtcNow;
            bool issueUnchanged = !string.IsNullOrEmpty(currentIssue) && string.Equals(currentIssue, _lastAnalyzedIssue, StringComparison.OrdinalIgnoreCase);
            bool withinDebounceWindow = now - _lastAnalysisAttemptUtc < _analysisDebounceWindow;

            if (issueUnchanged && withinDebounceWindow)
            {
                // The list already holds this issue's analysis, so the status says so again.
                StatusText = $"分析完成 - 已聚合 {Recommendations.Count} 个特码核心来源数据";
                return;
            }

            try
            {
                // Cancelling before the gate check marks any running analysis as superseded, even
                // when this call then finds the gate taken and returns.
                _analysisCts.Cancel();
                _analysisCts.Dispose();
            }
            catch { }
            _analysisCts = new CancellationTokenSource();
            var ct = _analysisCts.Token;

            // Zero timeout: if another run holds the gate, this call returns immediately without
            // analysing.
            if (!await _analysisGate.WaitAsync(0, ct))
            {
                return;
            }

            try
            {
                // The attempt time is stamped as soon as the gate is held, while
                // _lastAnalyzedIssue is set only after the elite fetch returns.
                _lastAnalysisAttemptUtc = now;

                // Snapshot taken before the elite call; its recommendations are appended after the
                // elite cards below.
                var stats = RecommendationAggregator.Instance.GetCurrentStatistics();

                // --- 引入 AnalysisHubService 进行精英公式分析 ---
                StatusText = "正在通过 AI 中枢评估精英方案...";
                var lotteryType = DrawDataHelper.CurrentLotteryType;
                var eliteResults = await TalleNia.Services.AnalysisHubService.Instance.GetEliteRecommendationsAsync(lotteryType, 0, 50);
            
                _lastAnalyzedIssue = currentIssue;

                // The rebuild is queued to the main thread and not awaited, so the finally block
                // below can run before it.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    Recommendations.Clear();
        
                    // 添加精英预测逻辑 - 丰富多源实力
                    if (eliteResults != null && eliteResults.Count > 0)
                    {
                        // Up to 12 formulas by descending Score, each giving up to four cards, one
                        // per distinct zodiac.
                        var topElites = eliteResults.OrderByDescending(f => f.Score).Take(12);
                        foreach (var elite in topElites)
                        {
                            // A formula without a ranked list falls back to its single
                            // NextPrediction. Predictions of one zodiac (the statistical
                            // fallback lists that zodiac's numbers) make one entry, not one per rank.
                            var preds = (elite.TopPredictions != null && elite.TopPredictions.Count > 0
                                ? elite.TopPredictions
                                : new List<int> { elite.NextPrediction })
                                .DistinctBy(p => ZodiacMappingHelper.GetZodiac(p.ToString())).ToList();

                            // 为每个精英公式源推荐多个排名的号码 (最多展示前 4 个排名)
                            for (int i = 0; i < Math.Min(preds.Count, 4); i++)
                            {
                                int predictedNumber = preds[i];
                                string zodiac = ZodiacMappingHelper.GetZodiac(predictedNumber.ToString());

                                // Each card lists every number of the predicted number's zodiac,
                                // keeping only values that parse into 1–49, sorted ascending.
                                var zodiacNums = ZodiacMappingHelper.GetNumbers(zodiac);
                                var numbers = new List<int>();
                                foreach (var zn in zodiacNums)
                                {
                                    if (int.TryParse(zn, out int n) && n >= 1 && n <= 49) numbers.Add(n);
                                }
                                numbers.Sort();
                                // Fallback example: predicted 5 with no zodiac numbers gives 5,
                                // 17, 29, 41.
                                if (numbers.Count == 0)
                                {
                                    // 找不到对应生肖号码时，按间隔 12 推算号码
                                    for (int v = predictedNumber; v <= 49; v += 12) numbers.Add(v);
                                }

                                // Rank markers: ★ for the first prediction, ☆ second, ◆ third, ◇
                                // fourth.
                                string sym = i switch { 0 => "★", 1 => "☆", 2 => "◆", _ => "◇" };

                                // Confidence converts HitRate from percent, e.g. 72 → 0.72; Weight
                                // divides Score/1000 by rank, e.g. Score 900 at the third rank
                                // gives 0.9/3 = 0.3. HitHistory reverses RecentHits and keeps ten,
                                // i.e. its last ten entries in reverse order.
                                Recommendations.Add(new AggregatedRecommendation
                                {
                                    SourceModule = $"🔥 {elite.FormulaName} {sym}{i + 1}",
                                    RecommendedNumbers = numbers,
                                    RecommendedZodiacs = new List<string> { zodiac },
                                    Confidence = elite.HitRate / 100.0,
                                    Description = $"{elite.SupportDescription} | 连准: {elite.CurLianRight}期 | 命中: {elite.Hits}/{elite.TotalChecks}",
                                    Issue = NextPeriod,
                                    Weight = (elite.Score / 1000.0) / (i + 1),
                                    HitHistory = elite.RecentHits?.Select(h => h.IsHit).Reverse().Take(10).ToList() ?? new List<bool>()
                                });
                            }
                        }
                    }

                    // 添加聚合引擎碰撞出的额外结果
                    if (stats.Recommendations != null && stats.Recommendations.Count > 0)
                    {
                        // Aggregator entries without numbers are skipped; the rest follow the
                        // elite cards in descending Weight.
                        foreach (var rec in stats.Recommendations.Where(r => r.RecommendedNumbers != null && r.RecommendedNumbers.Any()).OrderByDescending(r => r.Weight))
                        {
                            Recommendations.Add(rec);
                        }
                    }

                    // A single placeholder card keeps the list from being empty when neither
                    // source produced anything.
                    if (Recommendations.Count == 0)
                    {
                        Recommendations.Add(new AggregatedRecommendation
                        {
                            SourceModule = "📡 碰撞引擎提示",
                            Description = "当前期号暂无多源推荐数据，请尝试手动分析或等待系统下发。",
                            Issue = NextPeriod
                        });
                    }

                    TopNumbers.Clear();
                    if (_hotNumbers != null)
                    {
                        foreach (var n in _hotNumbers.Take(12))
                        {
                            TopNumbers.Add(n);
                        }
                    }

                    StatusText = $"分析完成 - 已聚合 {Recommendations.Count} 个特码核心来源数据";
                });
            }
            catch (Exception ex)
            {
                // A run whose token was cancelled by a newer call or by Dispose leaves the status
                // to that newer state.
                if (ct.IsCancellationRequested) return;
                StatusText = "加载聚合数据失败: " + ex.Message;
            }
            finally
            {
                // Flags are reset here as well as in LoadDataAsync because debounced runs reach
                // this method without going through it.
                try { _analysisGate.Release(); } catch { }
                IsBusy = false;
                IsRefreshing = false;
            }
        }

        /// <summary>
        /// Waits 350 ms, rechecks disposal after the wait, and swallows all errors since no caller
        /// awaits it. Every call still reaches PerformEliteAnalysisAsync, whose issue check and
        /// gate filter out repeats.
        /// </summary>
        private async Task TriggerEliteAnalysisDebouncedAsync()
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                await Task.Delay(350);

                if (_disposed)
                {
                    return;
                }

                await PerformEliteAnalysisAsync();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ignored while a request is in flight; with LLM disabled in config it only shows a hint.
        /// The prompt text names just the current and next periods. The reply is shown on the main
        /// thread and the numbers found in it are recorded for NextPeriod; a recording error is
        /// swallowed so the shown reply stays.
        /// </summary>
        [RelayCommand]
        private async Task DeepAnalyzeAsync()
        {
            if (IsLoadingAI) return;

            var config = ConfigService.Instance;
            if (!config.EnableLLM)
            {
                AiAnalysisResult = "⚠️ AI 功能已禁用。请前往“设置 → AI与分析”中开启。";
                return;
            }

            IsLoadingAI = true;
            AiAnalysisResult = "🚀 AI 正在深度研判：聚合多源碰撞数据、精英公式与全系统实时监控...";

            try
            {
                var prompt = $"请针对当前期号 {CurrentPeriod} 的特码走势进行深度研判。下一期预测目标为 {NextPeriod}。";

                var response = await LLMService.Instance.ExecuteChatAsync(prompt);
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    if (response != null && !string.IsNullOrEmpty(response.Text))
                    {
                        AiAnalysisResult = response.Text;

                        // --- 记录 AI 预测方式到深度学习系统 ---
                        try
                        {
                            var extractedNumbers = ExtractNumbersFromText(response.Text);
                            if (extractedNumbers.Any())
                            {
                                var aiPred = new SourcePrediction
                                {
                                    SourceName = config.LLMProvider ?? "DeepSeek",
                                    RecommendedNumbers = extractedNumbers,
                                    Confidence = 0.8
                                };
                                AISmartLearningService.Instance.RecordPrediction(NextPeriod, new List<SourcePrediction> { aiPred });
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        AiAnalysisResult = "⚠️ 研判失败：AI 未返回有效内容，请检查网络或配置。";
                    }
                });
            }
            catch (Exception ex)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    AiAnalysisResult = "❌ AI 研判异常: " + ex.Message;
                });
            }
            finally
            {
                // Reset on the main thread in finally, so the command accepts new requests again
                // after success or failure.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    IsLoadingAI = false;
                });
            }
        }

        /// <summary>
        /// Collects distinct whole-word numbers 1–49 from the reply. The pattern matches one or two
        /// digits up to 49, so "07" yields 7, "0" is matched but filtered out, and "52" is not
        /// matched at all; the set collapses duplicates.
        /// </summary>
        private List<int> ExtractNumbersFromText(string text)
        {
            var result = new HashSet<int>();
            var matches = Regex.Matches(text, @"\b([1-4]?[0-9]|49)\b");
            foreach (Match m in matches)
            {
                if (int.TryParse(m.Value, out int val) && val >= 1 && val <= 49)
                {
                    result.Add(val);
                }
            }
            return result.ToList();
        }

        [RelayCommand]
        private void ClearAI()
        {
            // Restores the same prompt text the field starts with.
            AiAnalysisResult = "点击“AI 深度研判”获取专家级建议";
        }
    }
}
