/*
 * Ranks zodiacs for the next period by scoring the seven drawn zodiacs of each of the latest 50
 * draws. The first and second ranked zodiacs become two recommendation slots, and each slot is
 * backtested over up to 10 earlier draws with the same 50-draw scoring. LoadDataAsync fetches the
 * draws, syncs them into the global data and computes the ranking, backtest, both slots and a
 * reflection result on a background thread. It then updates the bound properties on the main
 * thread. The triple-challenge texts come from slot 1's leading hit streak. DeepAnalyzeAsync is
 * separate: it builds an LLM prompt from the displayed state and records any zodiac names found in
 * the reply as a prediction.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Services.AI;
using CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Data.Services;
using CP_ChartAnalysis.Models;
using Microsoft.Maui.ApplicationModel;
using TalleNia.Helpers;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 平肖研判页面 ViewModel：用库的生肖智囊评分（ZodiacThinkTankScorer，按 7 个开奖生肖计）给出下期平肖排行，
    /// 双推荐位（System1/System2）各带近 10 期回测命中，外加三连挑战状态与 AI 深度研判。
    /// </summary>
    public partial class PingxiaoViewModel : BaseModuleViewModel
    {
        /// <summary>
        /// Scoring window. Adding BacktestDepth makes the fetch size 60, so the tenth backtest (k =
        /// 9) still has rows 10–59, i.e. 50 earlier draws.
        /// </summary>
        private const int Window = 50;
        /// <summary>
        /// Number of past draws backtested. More than this many draws must be fetched, or loading
        /// stops early.
        /// </summary>
        private const int BacktestDepth = 10;

        public override string ModuleId => "PingxiaoModule";

        public ObservableCollection<string> TopZodiacs { get; } = new();

        [ObservableProperty] private bool isRefreshing;
        [ObservableProperty] private string statusText = "正在加载平肖数据...";
        [ObservableProperty] private string currentPeriod = "---";
        [ObservableProperty] private string nextPeriod = "---";

        [ObservableProperty] private string aiAnalysisResult = "点击“AI 深度研判”获取平肖专家建议";
        [ObservableProperty] private bool isLoadingAI;

        [ObservableProperty] private PingxiaoDualSlot? recommendation1;
        [ObservableProperty] private PingxiaoDualSlot? recommendation2;
        [ObservableProperty] private string tripleChallengeStatusText = string.Empty;
        [ObservableProperty] private string tripleChallengeAdviceText = string.Empty;
        [ObservableProperty] private string weightProfileName = string.Empty;

        public PingxiaoViewModel()
        {
            Title = "平肖深度研判";
            Icon = "pets";
            // Fire-and-forget; LoadDataAsync reports its own errors in StatusText.
            _ = LoadDataAsync();
        }

        [RelayCommand]
        private async Task LoadDataAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                StatusText = "正在获取开奖历史...";
                var type = DrawDataHelper.CurrentLotteryType;
                var issues = await MobileLotteryApiClient.Instance.FetchRecentAsync(type, Window + BacktestDepth, _cts.Token);
                // Passing this guard means at least 11 rows. BacktestRankings therefore always
                // yields 10 rankings, although with only 11 rows the oldest one is scored from a
                // single draw.
                if (issues == null || issues.Count <= BacktestDepth)
                {
                    StatusText = "开奖数据不足，无法研判平肖";
                    return;
                }

                // The fetched draws are synced into the shared data before the next issue is
                // derived from the newest issue number.
                await GlobalDataManager.SyncDataFromIssuesAsync(issues);
                var current = issues[0].IssueNumber;
                var next = GlobalDataManager.CalculateNextIssue(current, type, true);
                // One entry per draw, holding that draw's zodiacs, newest first in the same order
                // as issues.
                var rows = issues.Select(i => i.Animals).ToList<IReadOnlyList<string>>();

                var (ranked, slot1, slot2, reflection) = await Task.Run(() =>
                {
                    // BuildSlot indexes ranks 0 and 1 of this ranking, so the scorer must return
                    // at least two zodiacs.
                    var r = ZodiacThinkTankScorer.Compute(rows.Take(Window).ToList(), 1);
                    var past = BacktestRankings(rows);
                    return (r,
                            BuildSlot("System1", "BlackHorse_System1", 0, r, past, rows, next),
                            BuildSlot("System2", "BlackHorse_System2", 1, r, past, rows, next),
                            ZodiacReflectionService.Instance.PerformReflection(type));
                });

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    CurrentPeriod = current;
                    NextPeriod = next;
                    TopZodiacs.Clear();
                    foreach (var z in ranked.Take(6))
                        TopZodiacs.Add($"{z.Zodiac}  {z.TotalScore:F1} 分 · {z.RecommendationLevel}");
                    Recommendation1 = slot1;
                    Recommendation2 = slot2;
                    // Any dimension missing from the reflection weights is shown as 0.00 through
                    // Weight.
                    WeightProfileName = $"{ProfileName(reflection.GameState)} · 概率 {Weight(reflection, "Probability"):F2} / 遗漏 {Weight(reflection, "Omission"):F2} / 热度 {Weight(reflection, "Heat"):F2}";
                    // Only slot 1 drives the triple-challenge texts.
                    UpdateTripleChallenge(slot1);
                    // Math.Min reports the real window size when fewer than 50 draws came back.
                    StatusText = $"研判完成 - 基于近 {Math.Min(Window, rows.Count)} 期开奖生肖";
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                StatusText = "加载平肖数据失败: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
                // Both flags are cleared on every path through the try, including cancellation and
                // failure. An early return taken because IsBusy was already set does not reach
                // this block.
                IsRefreshing = false;
            }
        }

        /// <summary>
        /// 最近 10 期的回测评分：[k] 为用第 k 期之前的 50 期算出的排行（[0] 为最新一期），两个推荐位共用。
        /// </summary>
        private static List<List<ZodiacThinkTankResult>> BacktestRankings(List<IReadOnlyList<string>> rows)
        {
            var rankings = new List<List<ZodiacThinkTankResult>>();
            // Ranking k is scored from rows k+1 onward, strictly before draw k, so a draw never
            // scores itself. The loop also stops when no earlier rows remain.
            for (int k = 0; k < BacktestDepth && k + 1 < rows.Count; k++)
                rankings.Add(ZodiacThinkTankScorer.Compute(rows.Skip(k + 1).Take(Window).ToList(), 1));
            return rankings;
        }

        /// <summary>
        /// 第 rank 名的生肖作为推荐位；HitHistory 为同一方法在最近 10 期的回测：
        /// 看第 k 期之前 50 期评分（past[k]）的第 rank 名是否出现在第 k 期的 7 个生肖中（[0] 为最新一期）。
        /// </summary>
        private static PingxiaoDualSlot BuildSlot(string slotName, string sourceModule, int rank,
            List<ZodiacThinkTankResult> ranked, List<List<ZodiacThinkTankResult>> past,
            List<IReadOnlyList<string>> rows, string nextIssue)
        {
            // The slot's own pick comes from the current ranking. Its backtest uses the same rank
            // position in each past ranking.
            var pick = ranked[rank];
            var history = new List<bool>();
            for (int k = 0; k < past.Count; k++)
                history.Add(rows[k].Contains(past[k][rank].Zodiac));

            var window = rows.Take(Window).ToList();
            return new PingxiaoDualSlot
            {
                SlotName = slotName,
                SourceModule = sourceModule,
                RecommendedZodiac = pick.Zodiac,
                SupportCount = window.Count(r => r.Contains(pick.Zodiac)),
                Confidence = pick.Confidence,
                HotnessScore = pick.Contributions.FirstOrDefault(c => c.AlgorithmName == "近况热度")?.Score ?? 0,
                StabilityScore = history.Count == 0 ? 0 : (double)history.Count(h => h) / history.Count,
                HitHistory = history,
                PeriodTag = $"第 {nextIssue} 期 · {slotName}",
                Description = pick.Description,
                Issue = nextIssue,
            };
        }

        private void UpdateTripleChallenge(PingxiaoDualSlot slot)
        {
            // Counts consecutive hits from the newest draw only. For example, [true, true, false,
            // true] gives a streak of 2.
            int streak = slot.HitHistory.TakeWhile(h => h).Count();
            TripleChallengeStatusText = streak >= 3
                ? $"三连挑战：{slot.SlotName} 已连中 {streak} 期，挑战完成"
                : $"三连挑战：{slot.SlotName} 当前连中 {streak} 期，距三连还差 {3 - streak} 期";
            // The discard arm handles a streak of 0, the only value below 1 that
            // TakeWhile(...).Count() can produce.
            TripleChallengeAdviceText = streak switch
            {
                >= 3 => "已完成三连，注意高位回调，建议减量观望。",
                2 => $"冲击三连：主选「{slot.RecommendedZodiac}」维持跟进。",
                1 => $"首中已出：主选「{slot.RecommendedZodiac}」可小量续跟。",
                _ => $"重新起步：以「{slot.RecommendedZodiac}」为主选，次选作防守。",
            };
        }

        /// <summary>
        /// Returns 0 for any dimension key the reflection result does not contain.
        /// </summary>
        private static double Weight(ReflectionResult r, string key) =>
            r.DimensionWeights.TryGetValue(key, out var w) ? w : 0;

        /// <summary>
        /// Unrecognized game states are shown unchanged.
        /// </summary>
        private static string ProfileName(string gameState) => gameState switch
        {
            "Recovery" => "深层自愈",
            "Momentum" => "逻辑共鸣",
            "Stable" => "动态平衡",
            _ => gameState,
        };

        [RelayCommand]
        private async Task DeepAnalyzeAsync()
        {
            // This flag is separate from IsBusy, so an AI request and a data load do not block
            // each other, and repeat taps are ignored only while a request is in flight.
            if (IsLoadingAI) return;

            var config = ConfigService.Instance;
            if (!config.EnableLLM)
            {
                AiAnalysisResult = "⚠️ AI 功能已禁用。请前往“设置 → AI与分析”中开启。";
                return;
            }

            IsLoadingAI = true;
            AiAnalysisResult = "🚀 AI 正在研判平肖：综合生肖智囊评分、双推荐位回测与三连挑战...";
            try
            {
                // The prompt is built from the displayed strings. Before the first load the slots
                // are null and interpolate as empty text.
                var prompt = $"请针对下一期 {NextPeriod} 的平肖（7 个开奖号码的生肖中任意出现即中）进行深度研判。" +
                             $"当前评分排行：{string.Join("；", TopZodiacs)}。" +
                             $"推荐位1：{Recommendation1?.RecommendedZodiac}（近10期命中 {Recommendation1?.HitCount10}/{Recommendation1?.HitHistory.Count}），" +
                             $"推荐位2：{Recommendation2?.RecommendedZodiac}（近10期命中 {Recommendation2?.HitCount10}/{Recommendation2?.HitHistory.Count}）。" +
                             $"{TripleChallengeStatusText}。请给出主选与防守生肖。";

                var response = await LLMService.Instance.ExecuteChatAsync(prompt);
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    if (response != null && !string.IsNullOrEmpty(response.Text))
                    {
                        AiAnalysisResult = response.Text;
                        try
                        {
                            // Any known zodiac name appearing anywhere in the reply counts as
                            // recommended. The list keeps GetAllZodiacs order, not the order of
                            // the reply.
                            var zodiacs = ZodiacMappingHelper.GetAllZodiacs().Where(z => response.Text.Contains(z)).ToList();
                            if (zodiacs.Any())
                            {
                                // The prediction is recorded against NextPeriod with a fixed
                                // confidence of 0.8, and a fixed default source name is used when
                                // no provider is configured.
                                AISmartLearningService.Instance.RecordPrediction(NextPeriod, new List<SourcePrediction>
                                {
                                    new SourcePrediction { SourceName = config.LLMProvider ?? "DeepSeek", RecommendedZodiacs = zodiacs, Confidence = 0.8 }
                                });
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
                // Network or service exceptions are turned into the result text on the main
                // thread.
                await MainThread.InvokeOnMainThreadAsync(() => AiAnalysisResult = "❌ AI 研判异常: " + ex.Message);
            }
            finally
            {
                // Runs on the main thread after any outcome so the AI command is available again.
                await MainThread.InvokeOnMainThreadAsync(() => IsLoadingAI = false);
            }
        }

        [RelayCommand]
        private void ClearAI()
        {
            // Restores the same placeholder text the property starts with.
            AiAnalysisResult = "点击“AI 深度研判”获取平肖专家建议";
        }
    }
}
