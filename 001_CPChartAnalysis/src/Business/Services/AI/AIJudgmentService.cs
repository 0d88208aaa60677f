/*
 * Builds the AI zodiac judgment report for the next draw. It runs three formula analyses (special
 * zodiac, ping-xiao and ping-wei) and turns their predictions into weighted votes. It adds a
 * normalised trajectory score taken from recent draws, dampens the previous draw's zodiac, and
 * ranks the twelve zodiacs into nested top 9/7/5/3/1 lists, from which a balanced set of codes is
 * picked. Live runs (endIndex 0) share one singleton whose fields cache the last report, number
 * votes, rhythm weights and the trajectory tuning chosen by replaying recent periods; replays pass
 * a positive endIndex and leave that state alone. Live runs are shared per cache key, serialised
 * by a global semaphore and bounded to 60 seconds, then record predictions for learning and
 * accuracy tracking and ask the LLM service for an opinion. RunBacktestAsync replays past periods
 * with the same dampening and code builder to score hits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.GarravanDialog.Business;
using CP_ChartAnalysis.GarravanDialog.Models;

namespace CP_ChartAnalysis.Business.Services.AI
{
    /// <summary>
    /// Singleton whose instance fields hold the results of the latest live judgment (cache key,
    /// report, number votes, rhythm weights) and the latest tuning selection. The static helpers
    /// work on their arguments plus the shared draw rows returned by XyCalculator.
    /// </summary>
    public class AIJudgmentService
    {
        /// <summary>
        /// Multiplier for the score of the previous draw's special zodiac before re-ranking. A
        /// score of 100 becomes 38, subject to the clamp in ApplyPreviousTeXiaoDampening.
        /// </summary>
        private const double PreviousTeXiaoVoteMultiplier = 0.38;
        // V1.6.8 [MOD]: 统一口径参数（AI研判 ≡ 最终推荐九肖）
        // 背景：
        // - 旧版最终链路曾由 XyFormulaRunnerService 进行“线性融合”，
        //   导致 AI研判 与 最终推荐九肖 顺序可能不一致。
        // V1.6.8 [MOD]:
        // - XyFormulaRunnerService 的“取前9 + history 前置 3”逻辑已下线，
        //   因此本服务不再为了补齐 history 配额而刻意扩大/缩小轨迹影响。
        // - V1.6.8.2 最小微调：保持主公式链构成，只把轨迹基线权重从 0.30
        //   回调到 0.42，作为 V1.6.7 的近期稳态参考；不引入新特征源，
        //   也不调整 LongWindow/MidWindow/ShortWindow 周期；上一期特肖降权
        //   与 AI 特码泛用度修复仍在内。
        private const double TrajectoryBaseWeight = 0.42;
        
        /// <summary>
        /// Guards the check-then-add on _inFlightJudgments so that two callers with the same key
        /// cannot both start a task. The dictionary is also touched without this lock by the
        /// completion continuation and by InvalidateJudgmentCache.
        /// </summary>
        private readonly object _inFlightLock = new object();
        /// <summary>
        /// Maps a live cache key to its running judgment task. Entries are removed when the task
        /// completes, so a later call with the same key either hits the cached report or starts
        /// fresh.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task<AIJudgmentReport>>
            _inFlightJudgments = new();
        
        // V2.9.27: 缓存相关备份，用于 Confidence Score 评估
        private double _lastVolatilityIndex = 0;
        /// <summary>
        /// These volatility and tuning summary fields are written under _tuningLock during tuning
        /// selection and read by the tuning info and the recommendation text. Replays never update
        /// them, so a replay's text reflects the last live selection.
        /// </summary>
        private bool _lastAggressiveAllowed = false;
        private double _lastTuningBestScore = 0;
        // V1.0.5: 验证型调参汇总字段（供 UI 展示）
        private string _lastObjectiveMode = "Stable";

        /// <summary>
        /// Key of the report held in LastReport: lotteryType_latestKnown_targetIssue, followed by
        /// _codeCount_endIndex for a live judgment and by nothing for an adopted report. Empty
        /// means no cached report.
        /// </summary>
        private string _lastCacheKey = string.Empty;
        /// <summary>
        /// Number votes of the last live run, reused by RebuildCodesAfterTeXiaoCuts. Each live run
        /// assigns a new dictionary instead of changing this one.
        /// </summary>
        private Dictionary<int, double> _lastNumberVotes = new Dictionary<int, double>();
        private Dictionary<string, double> _lastZodiacRhythmWeights = new Dictionary<string, double>(StringComparer.Ordinal);

        /// <summary>
        /// Protects the tuning cache fields and the volatility summary fields; a lock statement
        /// cannot span an await, so it is held only for the field reads and writes.
        /// </summary>
        private readonly object _tuningLock = new object();
        /// <summary>
        /// Caches the last tuning selection under lotteryType_latestKnown. The costly backtest
        /// selection therefore runs once per newly known issue, and later judgments for the same
        /// issue reuse the primary tuning, lookback and soft-blend pair.
        /// </summary>
        private string _lastTuningCacheKey = string.Empty;
        private TrajectoryTuning _lastTuning = TrajectoryTuning.Balanced;
        private int _lastTuningLookback = 10;
        private (TrajectoryTuning Secondary, double Ratio) _lastTuningBlend = (TrajectoryTuning.Balanced, 0.0);
        private double _lastTuningGapRatio = 1.0;

        /// <summary>
        /// Lazy creates the single instance thread-safely on the first access to Instance.
        /// </summary>
        private static readonly Lazy<AIJudgmentService> _lazy = new(() => new AIJudgmentService());
        public static AIJudgmentService Instance => _lazy.Value;

        /// <summary>
        /// Fixed iteration order of the twelve zodiacs. Score dictionaries are built in this order,
        /// and the backtest filler appends missing zodiacs in the same sequence.
        /// </summary>
        private static readonly string[] AllZodiacsOrdered =
            ["鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪"];

        // V2.9.24: 全局计算互斥锁，防止 UI 和 脚本 之间由于高并发导致的原生代码重入崩溃
        private static readonly SemaphoreSlim _globalAnalysisLock = new(1, 1);

        /// <summary>
        /// Private, so Instance is the only way to obtain the service.
        /// </summary>
        private AIJudgmentService() { }

        /// <summary>
        /// Report of the last live judgment or the one passed to AdoptReport. GetCachedReport hands
        /// it out only while _lastCacheKey still matches the current issue.
        /// </summary>
        public AIJudgmentReport LastReport { get; private set; }
        /// <summary>
        /// Resets every cached result and the tuning cache to their defaults, so the next live
        /// judgment recomputes both tuning and formulas. Running tasks are not cancelled; they keep
        /// going and store their own report and key when they finish.
        /// </summary>
        public void InvalidateJudgmentCache()
        {
            _lastCacheKey = string.Empty;
            LastReport = null;
            _lastNumberVotes = new Dictionary<int, double>();
            _lastZodiacRhythmWeights = new Dictionary<string, double>(StringComparer.Ordinal);
            lock (_tuningLock)
            {
                _lastTuningCacheKey = string.Empty;
                _lastTuning = TrajectoryTuning.Balanced;
                _lastTuningLookback = 10;
                _lastTuningBlend = (TrajectoryTuning.Balanced, 0.0);
                _lastVolatilityIndex = 0;
                _lastAggressiveAllowed = false;
                _lastTuningBestScore = 0;
                _lastTuningGapRatio = 1.0;
                _lastObjectiveMode = "Stable";
            }
            // Only drops the map entries, so the next live call with an existing key starts a new
            // task even if the old one is still running.
            _inFlightJudgments.Clear();
        }

        /// <summary>
        /// Recomputes the code list after the caller removes some zodiacs from the ranked nine. It
        /// reuses the number votes and rhythm weights of the last live run, and removed zodiacs
        /// simply contribute no pool numbers. Before any live run the vote dictionary is empty, so
        /// the picks rest only on coverage penalties and tie keys.
        /// </summary>
        public List<int> RebuildCodesAfterTeXiaoCuts(IReadOnlyList<string> fullZodiac9Ordered,
            IEnumerable<string> excluded,
            int codeCount = 20)
        {
            // A null exclusion list removes nothing, and null or empty names inside it are
            // ignored. Example: nine zodiacs with two excluded leave seven, in their original
            // ranked order.
            var ex = excluded == null ? new HashSet<string>() : new HashSet<string>(excluded.Where(z => !string.IsNullOrEmpty(z)));
            var filtered = fullZodiac9Ordered.Where(z => !ex.Contains(z)).ToList();
            if (filtered.Count == 0)
                return new List<int>();
            return BuildDistinctCodesFromZodiacs(filtered, _lastNumberVotes, _lastZodiacRhythmWeights, codeCount);
        }

        public void AdoptReport(AIJudgmentReport report, string lotteryType)
        {
            if (report == null) return;
            string latestKnown = GlobalDataManager.LatestKnownIssueNumber ?? string.Empty;
            // The report's own target issue wins. Only when it is missing is the next issue
            // derived from the latest known one.
            string targetIssue = !string.IsNullOrEmpty(report.TargetIssue) ? report.TargetIssue : GlobalDataManager.CalculateNextIssue(latestKnown, lotteryType, true);
            // Stored without the code-count and endIndex suffix. GetCachedReport accepts this
            // form, but the exact-key fast path in PerformAdvancedJudgmentAsync does not match it,
            // so a live call recomputes.
            _lastCacheKey = $"{lotteryType}_{latestKnown}_{targetIssue}";
            LastReport = report;
        }

        public AIJudgmentReport GetCachedReport(string lotteryType)
        {
            string latestKnown = GlobalDataManager.LatestKnownIssueNumber ?? string.Empty;
            string targetIssue = GlobalDataManager.CalculateNextIssue(latestKnown, lotteryType, true);
            string currentKey = $"{lotteryType}_{latestKnown}_{targetIssue}";
            // Returns null as soon as a newer issue is known, so a report is never reused for the
            // wrong draw. A live judgment caches under this key followed by its code count and
            // endIndex; an adopted report under this key alone.
            if (_lastCacheKey != currentKey && !_lastCacheKey.StartsWith(currentKey + "_", StringComparison.Ordinal)) return null;
            return LastReport;
        }

        /// <summary>
        /// Returns the stored dictionary itself. Each live run replaces the field with a new
        /// dictionary, so a reference the caller already holds keeps the older votes.
        /// </summary>
        public Dictionary<int, double> GetLastNumberVotes()
        {
            return _lastNumberVotes;
        }

        public Dictionary<string, double> GetLastZodiacRhythmWeights()
        {
            return _lastZodiacRhythmWeights;
        }

        /// <summary>
        /// Entry point for a judgment. endIndex 0 means the live next draw: the result is cached
        /// per key, concurrent callers with the same key share one task, and the work runs under
        /// the global semaphore with a 60 second limit. A positive endIndex replays the draw after
        /// that row, bypassing the cache, the sharing and the timeout, and uses the caller's token.
        /// </summary>
        public async Task<AIJudgmentReport> PerformAdvancedJudgmentAsync(string lotteryType,
            int codeCount = 20,
            int backtestPeriods = 20,
            int endIndex = 0,
            System.Threading.CancellationToken ct = default)
        {
            string latestKnown = string.Empty;
            string targetIssue = string.Empty;
            // For a replay the issue numbers come from the data rows: with endIndex 100, row 100
            // is the latest known issue and row 101 is the target. If row 101 does not exist, the
            // live issue numbers are used instead.
            if (endIndex > 0)
            {
                var dataList = XyCalculator.Instance.GetInternalData();
                if (dataList != null && (endIndex + 1 < dataList.Count))
                {
                    targetIssue = dataList[endIndex + 1].m_nQihao;
                    latestKnown = dataList[endIndex].m_nQihao;
                }
            }
            if (string.IsNullOrEmpty(targetIssue))
            {
                latestKnown = GlobalDataManager.LatestKnownIssueNumber ?? string.Empty;
                targetIssue = GlobalDataManager.CalculateNextIssue(latestKnown, lotteryType, true);
            }
            
            // Example key: lotteryType_latest_target_20_0. Because codeCount is part of the key, a
            // request for a different code count does not reuse a report built for another count.
            string currentKey = $"{lotteryType}_{latestKnown}_{targetIssue}_{codeCount}_{endIndex}";

            // Fast path, taken only for live requests whose exact key produced the cached report.
            if (endIndex == 0 && currentKey == _lastCacheKey && LastReport != null)
            {
                return LastReport;
            }

            // Linked to the caller's token, so either the caller or the 60 second limit ends the
            // wait.
            using var timeoutCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(60));
            var token = timeoutCts.Token;

            if (endIndex == 0)
            {
                Task<AIJudgmentReport> inFlight;
                lock (_inFlightLock)
                {
                    // A missing or null entry starts a new task; otherwise this caller joins the
                    // running one.
                    if (!_inFlightJudgments.TryGetValue(currentKey, out inFlight) || inFlight == null)
                    {
                        // The shared task is bound to the token of the caller that started it, so
                        // later joiners wait on work that the first caller's cancellation or
                        // timeout can stop. The semaphore serialises live judgments across all
                        // keys.
                        inFlight = Task.Run(async () =>
                        {
                            await _globalAnalysisLock.WaitAsync(token);
                            try
                            {
                                return await PerformAdvancedJudgmentCoreAsync(lotteryType, codeCount, backtestPeriods, endIndex, latestKnown, targetIssue, currentKey, token);
                            }
                            finally
                            {
                                _globalAnalysisLock.Release();
                            }
                        }, token);
                        _inFlightJudgments[currentKey] = inFlight;
                        // Removes the entry once the task ends in any state, so a failed or
                        // cancelled run does not block later attempts with the same key. The
                        // continuation runs synchronously on completion.
                        _ = inFlight.ContinueWith(_ =>
                        {
                            _inFlightJudgments.TryRemove(currentKey, out _);
                        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                    }
                }

                try
                {
                    // WaitAsync 允许调用者取消等待，而不会丢失底层的核心计算（除非真正到达 token 抛出 OCE）
                    return await inFlight.WaitAsync(timeoutCts.Token);
                }
                catch (OperationCanceledException)
                {
                    // A cancellation of this caller's wait or of the shared task falls back to the
                    // last report, which may belong to an earlier issue. If there is none, a
                    // placeholder report with a timeout status and the target issue is returned.
                    LogHelper.LogWarning($"[AIJudgment] Analysis timed out or cancelled for {targetIssue}");
                    return LastReport ?? new AIJudgmentReport { Status = "Analysis Timed Out", TargetIssue = targetIssue };
                }
            }

            // Replays run directly on the caller's token, without the semaphore, the in-flight map
            // or the timeout.
            return await PerformAdvancedJudgmentCoreAsync(lotteryType, codeCount, backtestPeriods, endIndex, latestKnown, targetIssue, currentKey, ct);
        }

        /// <summary>
        /// Builds the report in a fixed order: formula analyses, weighted votes, tuning (live
        /// only), full zodiac scores, previous-draw dampening, ranking, codes, ping-xiao and
        /// ping-wei. Live runs then cache the report and run the learning, accuracy, sandbox and
        /// LLM steps. Each of those steps has its own catch, so a failure there leaves the report
        /// in place.
        /// </summary>
        private async Task<AIJudgmentReport> PerformAdvancedJudgmentCoreAsync(string lotteryType,
            int codeCount, int backtestPeriods, int endIndex,
            string latestKnown, string targetIssue, string currentKey, System.Threading.CancellationToken ct = default)
        {
            // V2.9.24: 核心串行化：所有 UI 触发的研判必须排队，防止 Native 崩溃
            // 调参循环内部已切换为直接调用 Analyzer.AnalyzeBestSchemesAsync（跳过全局锁互斥），避免了 NeuralNetwork.Fit 的死锁

            // 1. 获取核心数据 (自动应用学习系统权重)
            // V2.9.26 Fix: 强制只取 Top 50 公式，防止读取所有文件（24700+）导致卡死
            string formulaFolder = ""; // V3.0.3 [FIX]: Use empty string to let Analyzer use its default formula folder
            
            // The three analyses differ in sectionType, score floor and codeCount. The special run
            // uses historical validation and a minimum score of 8; the other two skip validation
            // and require 50. All three start before any is awaited.
            var specialTask = GarravanDialog.Business.XySmartAnalyzer.Instance.AnalyzeBestSchemesAsync(
                formulaFolder, topResults: 50, sectionType: 0, minScore: 8.0, codeCount: 0, ct: ct, endIndex: endIndex, useHistoricalValidation: true);
            var pxTask = GarravanDialog.Business.XySmartAnalyzer.Instance.AnalyzeBestSchemesAsync(
                formulaFolder, topResults: 50, sectionType: 1, minScore: 50.0, codeCount: 1, ct: ct, endIndex: endIndex, useHistoricalValidation: false);
            var pwTask = GarravanDialog.Business.XySmartAnalyzer.Instance.AnalyzeBestSchemesAsync(
                formulaFolder, topResults: 50, sectionType: 2, minScore: 50.0, codeCount: 2, ct: ct, endIndex: endIndex, useHistoricalValidation: false);

            // After WhenAll, the three awaits below only read completed results. A fault in any of
            // the analyses propagates from here.
            await Task.WhenAll(specialTask, pxTask, pwTask);

            var specialResults = await specialTask;
            var pxResults = await pxTask;
            var pwResults = await pwTask;

            // Step 2: 合成报告 (保留原有九肖逻辑，可作为内部研判分供参考)
            var report = new AIJudgmentReport();
            report.TargetIssue = targetIssue;

            // 2. 特肖统计 (计算公式得分)
            var formulaVotes = CalculateWeightedVotes(specialResults, 1.0);

            // V2.9.27: 历史性能回溯驱动的自适应调参 (2-Layer Loop: Volatility + Walk-Forward)
            TrajectoryTuning primaryTuning = TrajectoryTuning.Balanced;
            TrajectoryTuning secondaryTuning = TrajectoryTuning.Balanced;
            double blendRatio = 0;
            int appliedLookback = 0;

            // Tuning is chosen only for live runs. A replay scores the trajectory with Balanced
            // and no secondary blend, so it never starts the backtest-based selection.
            if (endIndex == 0)
            {
                var tuningRes = await GetOrSelectBestTuningForCurrentIssueAsync(lotteryType, latestKnown, ct).ConfigureAwait(false);
                primaryTuning = tuningRes.Primary;
                secondaryTuning = tuningRes.Secondary;
                blendRatio = tuningRes.Ratio;
                appliedLookback = tuningRes.Lookback;
            }

            // 2) Layer-A: 用历史打分选参数（带波动门控）
            // 3) 研判评分：公式得分 + 轨迹评分（遗漏回补/动量/均衡）
            // V1.6.8 [MOD]: 统一特肖排序锚点（AI研判 ≡ 最终推荐九肖）
            var fullZodiacScores = BuildFullZodiacScores(formulaVotes, endIndex, primaryTuning, secondaryTuning, blendRatio);

            // V1.6.7 [MOD]: 上一期相同特肖降权（仅作用于研判用 fullZodiacScores / 九肖解析源）
            // 不改变其他基础特码/平特/平尾的数据计算与选取逻辑，只影响本链路上的特肖排序。
            ApplyPreviousTeXiaoDampening(fullZodiacScores, endIndex);

            // 同分时现有顺序保留（OrderByDescending 稳定排序），不引入新的偶发波动。
            // 上一期相同特肖视为惩罚态：同分时排在其他特肖之后，只影响 AI 研判输出结构，
            // 不改变公式计算、权重学习与其他链路排序。
            string prevTeXiaoZodiac = TryGetPreviousDrawTeXiaoZodiacName(endIndex);

            // Only the twelve zodiac names take part in the ranking; odd labels kept in
            // fullZodiacScores for display are filtered out here. On equal scores the previous
            // draw's zodiac is placed after the others.
            var sortedZodiacs = fullZodiacScores
                .Where(x => AllZodiacsOrdered.Contains(x.Key))
                .OrderByDescending(x => x.Value)
                .ThenBy(x => IsPreviousTeXiaoZodiac(x.Key, prevTeXiaoZodiac) ? 1 : 0)
                .Select(x => x.Key)
                .ToList();

            // 主输出保持历史结构兼容：九/七/五/三/一
            report.Zodiac9 = sortedZodiacs.Take(9).ToList();
            // All five lists are prefixes of one ranking, so each smaller set is contained in the
            // larger ones.
            report.Zodiac7 = sortedZodiacs.Take(7).ToList();
            report.Zodiac5 = sortedZodiacs.Take(5).ToList();
            report.Zodiac3 = sortedZodiacs.Take(3).ToList();
            report.Zodiac1 = sortedZodiacs.Take(1).ToList();

            // 数值侧：复用特肖公式结果中的数字分布，生成最终主号
            var accumulatedNumberVotes = AccumulateNumberVotesFromSpecialResults(specialResults);

            // V1.6.8 [MOD]: 用最终解析顺序（Top9）参与码源，保证“代码池来源”与特肖排序语义一致
            // Rhythm weights come from the dampened full scores, so last draw's zodiac, if it
            // stays in the nine, also gets a lower number boost.
            var rhythmWeights = BuildZodiacRhythmWeights(report.Zodiac9, fullZodiacScores);
            // Only live runs publish the votes and rhythm weights that RebuildCodesAfterTeXiaoCuts
            // uses later. The copy keeps the published votes apart from this run's local
            // dictionary.
            if (endIndex == 0)
            {
                _lastNumberVotes = new Dictionary<int, double>(accumulatedNumberVotes);
                _lastZodiacRhythmWeights = rhythmWeights;
            }
            // Codes are drawn only from the numbers of the ranked nine zodiacs. If that pool is
            // smaller than codeCount, the list comes back shorter.
            report.MainRecommendedCodes = BuildDistinctCodesFromZodiacs(report.Zodiac9, accumulatedNumberVotes, rhythmWeights, codeCount);
            // Codes5 and Codes3 are prefixes of the main list, so their order is the pick order:
            // one code per zodiac in rank order first, then the best remaining scores.
            report.Codes5 = report.MainRecommendedCodes.Take(Math.Min(5, report.MainRecommendedCodes.Count)).ToList();
            report.Codes3 = report.MainRecommendedCodes.Take(Math.Min(3, report.MainRecommendedCodes.Count)).ToList();

            // 6. 生成动态评语
            report.Recommendation = GenerateSystemRecommendation(report, fullZodiacScores, endIndex);

            // 5. 平肖 & 平尾
            // 统一格式：输出按数值降序，只保留头部候选，显示/推荐共用同一份
            var pxVotes = CalculateWeightedVotes(pxResults, 1.0);
            // Ping-xiao keeps the three highest-voted zodiac names, or fewer if the analysis
            // produced fewer zodiac labels.
            report.Pingxiao = pxVotes.Where(x => AllZodiacsOrdered.Contains(x.Key))
                                    .OrderByDescending(x => x.Value)
                                    .Select(x => x.Key)
                                    .Take(3)
                                    .ToList();

            // Ping-wei keeps the top three keys that are made only of digits or end in the tail
            // marker. Empty keys cannot reach this filter, because the vote builder skips empty
            // predictions.
            var pwVotes = CalculateWeightedVotes(pwResults, 1.0);
            // 平尾：尾数特征 + 个位数字特征（上游可能输出为单数补全 01/02）
            report.Pingwei = pwVotes.Where(x => x.Key.All(char.IsDigit) || x.Key.EndsWith("尾"))
                                   .OrderByDescending(x => x.Value)
                                   .Select(x => x.Key)
                                   .Take(3)
                                   .ToList();

            // The same top three as Zodiac3, kept as a separate list.
            report.HighStepZodiacs = sortedZodiacs.Take(3).ToList();

            // 填充调参溯源数据
            if (endIndex == 0)
            {
                // Tuning info is attached only to live reports. BestScore, GapRatio, volatility
                // and mode are read from the fields set by the latest selection, which may be a
                // cached one for this issue.
                report.Tuning = new AIJudgmentTuningInfo
                {
                    SelectedStrategy      = GetStrategyName(primaryTuning),
                    SecondaryStrategy     = blendRatio > 1e-9 ? GetStrategyName(secondaryTuning) : string.Empty,
                    SecondaryBlendRatio   = blendRatio,
                    LookbackPeriods       = appliedLookback,
                    BestScore             = _lastTuningBestScore,
                    GapRatio              = _lastTuningGapRatio,       // V1.0.5
                    VolatilityIndex       = _lastVolatilityIndex,
                    AggressiveAllowed     = _lastAggressiveAllowed,
                    ObjectiveMode         = _lastObjectiveMode,        // V1.0.5
                    ZodiacBreakdowns      = BuildZodiacBreakdowns(formulaVotes, endIndex, primaryTuning, secondaryTuning, blendRatio, sortedZodiacs),
                    RecommendedCodesStructure = BuildCodesStructureInfo(report.MainRecommendedCodes),
                    SourceWeights = SmartLearningSystem.AISmartLearningService.Instance.GetSourceWeights()
                };
            }

            // 添加 LLM 专家层分析
            if (endIndex == 0)
            {
                // The report is cached before the learning and LLM steps. GetCachedReport can
                // therefore return it while those steps still run, and the later ThoughtTrace and
                // LLMOpinion assignments land on the same object.
                _lastCacheKey = currentKey;
                LastReport = report;

                // 7. 智能学习系统：记录本期推荐供回测验证
                try
                {
                    // Records the top 15 special results as separate sources for the learning
                    // service. Confidence is the raw score divided by 100, and the applied weight
                    // is 1.
                    var sourcePredictions = new List<CP_ChartAnalysis.Business.Models.SourcePrediction>();
                    foreach (var r in specialResults.Take(15))
                    {
                        sourcePredictions.Add(new CP_ChartAnalysis.Business.Models.SourcePrediction
                        {
                            SourceName = r.UniqueId,
                            RecommendedZodiacs = new List<string> { r.NextPredictionStr },
                            RecommendedNumbers = CP_ChartAnalysis.Business.Helpers.ZodiacMappingHelper.GetNumbers(r.NextPredictionStr)
                                .Where(s => int.TryParse(s, out _)).Select(s => int.Parse(s)).ToList(),
                            Confidence = r.Score / 100.0,
                            AppliedWeight = 1.0
                        });
                    }
                    SmartLearningSystem.AISmartLearningService.Instance.RecordPrediction(targetIssue, sourcePredictions);
                }
                catch (Exception) { }

                // 7.1 关键修复：将 AI 推荐写入 AccuracyTracker ("AI_Main10")
                // 这确保了 500期复盘 能识别出 AI 的核心战斗力
                try
                {
                    // 显式记录"核心10码"
                    if (report.MainRecommendedCodes != null && report.MainRecommendedCodes.Count > 0)
                    {
                        // The first ten codes are recorded as AI_Main10 and the whole list as
                        // AI_Total. GenerateSystemRecommendation compares the accuracies of the
                        // two over 15 periods.
                        var main10 = report.MainRecommendedCodes.Take(10).ToList();
                        AccuracyTracker.Instance.RecordPrediction("AI_Main10", targetIssue, main10);

                        // 同时记录全集码 (用于统计总覆盖)
                        AccuracyTracker.Instance.RecordPrediction("AI_Total", targetIssue, report.MainRecommendedCodes);
                    }
                }
                catch (Exception) { }
                // 7.3 V2.7.2 自动化演化沙盒 (Evolution Sandbox)
                SandboxEvolutionResult sandboxResult = null;
                try
                {
                    // Any sandbox failure leaves sandboxResult null, which drops the sandbox
                    // section from the prompt.
                    sandboxResult = await AIEvolutionSandbox.Instance.EvolveAsync(lotteryType, 30);
                }
                catch {}

                // 7.4 LLM 深度研判 (向专家委员会发起最终拍板指令汇总沙盒结论)
                LLMResponse expertsSummaryResponse = null;
                try
                {
                    // 构造深度研判 Prompt，将沙盒演化结果作为核心输入喂入 LLM
                    string sandboxText = sandboxResult != null
                        ? $"\n### 演化沙盒报告 ###\n- {sandboxResult.Summary}"
                        : "";

                    // The user text and the committee instruction are concatenated and sent as one
                    // string, with null as the second argument.
                    string userPrompt = $"本期推演期号: {targetIssue}。系统研判核心肖: {string.Join("/", report.Zodiac1)}，推荐九肖: {string.Join("/", report.Zodiac9)}。\n{sandboxText}\n";
                    string systemPrompt = "### 专家委员会指令 ###\n你当前担任「虚拟专家委员会主席」。请根据沙盒演化结论与各专家报告，给出最终研判结论。";

                    expertsSummaryResponse = await CP_ChartAnalysis.Business.Services.AI.LLMService.Instance.ChatAsync(
                        userPrompt + systemPrompt,
                        null,
                        "deep_analysis",
                        ct);

                    // An unsuccessful reply leaves LLMOpinion, ThoughtTrace and LLMProvider as
                    // they were.
                    if (expertsSummaryResponse.Success)
                    {
                        string finalContent = expertsSummaryResponse.Content;
                        
                        // V2.7.0 思维链 (Chain of Thought) 提取
                        if (finalContent.Contains("<thought>") && finalContent.Contains("</thought>"))
                        {
                            // Only the first thought block is moved: for '<thought>a</thought>B',
                            // ThoughtTrace becomes 'a' and the opinion 'B'. A closing tag that
                            // comes before the opening one leaves the text untouched.
                            int startIdx = finalContent.IndexOf("<thought>") + "<thought>".Length;
                            int endIdx = finalContent.IndexOf("</thought>");
                            if (endIdx > startIdx)
                            {
                                report.ThoughtTrace = finalContent.Substring(startIdx, endIdx - startIdx).Trim();
                                // 从主输出中移除思维链
                                finalContent = finalContent.Remove(finalContent.IndexOf("<thought>"), (endIdx + "</thought>".Length) - finalContent.IndexOf("<thought>")).Trim();
                            }
                        }
                        
                        report.LLMOpinion = finalContent;
                        report.LLMProvider = expertsSummaryResponse.Provider;

                        // V2.7.0: Agent 工具权重反馈集成
                        if (expertsSummaryResponse.Content.Contains("[WEIGHT_ADJUST]"))
                        {
                            // Weight tags are searched in the full reply, including any text that
                            // was moved into ThoughtTrace.
                            ParseAndApplyLLMFeedback(expertsSummaryResponse.Content);
                        }

                        // V1.5.2.3: 触发深度回顾更新
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // The retrospective runs in the background without being awaited.
                                // Its failures are swallowed and do not affect this report.
                                await AIPlaybookService.Instance.ConductRetrospectiveAsync();
                            }
                            catch { }
                        });
                    }
                }
                catch (Exception) { }
            }

            return report;
        }

        /// <summary>
        /// V2.7.0 解析 LLM 返回内容中的 [WEIGHT_ADJUST] 标签并联动底层权重系统
        /// 格式: [WEIGHT_ADJUST] SourceId:WeightValue:Reason
        /// </summary>
        public void ParseAndApplyLLMFeedback(string content)
        {
            try
            {
                // Each line that carries the tag is handled on its own. An exception anywhere
                // stops the parsing of the remaining lines silently.
                var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    if (line.Contains("[WEIGHT_ADJUST]"))
                    {
                        int index = line.IndexOf("[WEIGHT_ADJUST]") + "[WEIGHT_ADJUST]".Length;
                        string payload = line.Substring(index).Trim();
                        // Example: '[WEIGHT_ADJUST] F1:1.25:cold' gives source F1, weight 1.25 and
                        // reason 'cold'. The split is on every colon, so a reason that contains a
                        // colon keeps only its first segment.
                        var parts = payload.Split(':');
                        
                        if (parts.Length >= 2)
                        {
                            string sourceId = parts[0].Trim();
                            // The weight is parsed with the current culture, and a line whose
                            // second field is not a number is skipped. Without a third field, the
                            // default reason text is used.
                            if (double.TryParse(parts[1], out double newWeight))
                            {
                                string reason = parts.Length > 2 ? parts[2].Trim() : "LLM 专家反馈";
                                SmartLearningSystem.AISmartLearningService.Instance.AdjustWeightManually(sourceId, newWeight, reason);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// V1.6.8 [MOD]: 在 history 集合中定位“上一期”应落的索引（与 XySmartAnalyzer 中
        /// ChronologicalLastKnownRowIndex 语义一致）：
        /// - 升序（旧期在前）：取 nTotal-1；
        /// - 降序（新期在前）：恒为 0。
        /// </summary>
        private static int GetChronologicalLastKnownRowIndex(IReadOnlyList<Tx50Data> dataList, int nTotal)
        {
            // Returns -1 for empty data or a non-positive count; nTotal is clamped to the row
            // count.
            if (dataList == null || dataList.Count == 0 || nTotal <= 0)
                return -1;
            nTotal = Math.Min(nTotal, dataList.Count);
            // The direction is found by comparing the issue strings of the first row and of row
            // nTotal-1 ordinally, which assumes that issue numbers sort as strings. With
            // '001','002','003' and nTotal 3, the rows are ascending and index 2 is returned; a
            // single row counts as ascending.
            bool isOldToNew = dataList.Count < 2 ||
                               string.Compare(dataList[0].m_nQihao, dataList[nTotal - 1].m_nQihao, StringComparison.Ordinal) < 0;
            // For newest-first data the anchor is row 0, whatever nTotal is.
            if (!isOldToNew)
                return 0;
            return nTotal - 1;
        }

        /// <summary>
        /// 解析“上一期”已开数据行的特肖名；与最终选肖侧使用的 endIndex+1 为隔期锚点同源。
        /// </summary>
        private static string TryGetPreviousDrawTeXiaoZodiacName(int endIndex)
        {
            var dataList = XyCalculator.Instance.GetInternalData();
            if (dataList == null || dataList.Count == 0)
                return null;

            // DrawnRowCount bounds the live anchor. With a replay, endIndex+1 is passed as a
            // count, so on oldest-first data endIndex 100 anchors on row 100, the last row known
            // at that point.
            int nTotal = XyCalculator.DrawnRowCount(dataList);
            // A live run (endIndex 0) anchors at the last known row; a replay anchors at the row
            // given by its endIndex.
            int targetIndex = (endIndex > 0 && endIndex < nTotal)
                ? endIndex + 1
                : nTotal;
            if (targetIndex < 1)
                return null;

            int nLastIndex = GetChronologicalLastKnownRowIndex(dataList, targetIndex);
            if (nLastIndex < 0 || nLastIndex >= dataList.Count)
                return null;

            var row = dataList[nLastIndex];
            // The anchor row must be valid and carry a special number from 1 to 49. Otherwise
            // there is no previous zodiac, and neither the dampening nor the tie rule applies.
            if (row.m_nValid != 1)
                return null;

            int specialNumber = row.m_nS1;
            if (specialNumber < 1 || specialNumber > 49)
                return null;

            // Zodiac ids outside 1..12 are treated as unknown.
            int zodiacId = CP_ChartAnalysis.GarravanDialog.Business.XyAttributeCalculator.GetZodiacOfNumber(specialNumber);
            if (zodiacId < 1 || zodiacId > 12)
                return null;

            return CP_ChartAnalysis.GarravanDialog.Business.XyAttributeCalculator.GetZodiacName(zodiacId);
        }

        /// <summary>
        /// V1.6.7：
        /// “上一期特肖惩罚”必须落在“上一期实际特肖（TeXiao）”上：
        /// - 上一期是哪一肖（例如 蛇/虎/猪），就把哪一个该肖当前分数打成惩罚态（不是把当前 Top1 惩罚掉）。
        /// - 这只作用于本 AI 研判链路内部的最终选肖排序与九肖解析源，不改变其他选取/权重计算。
        /// - 惩罚后若仍高于其它肖的最高分（但不超出 1.12 倍），则夹紧到该最高分的 0.985 倍。
        /// </summary>
        private static void ApplyPreviousTeXiaoDampening(Dictionary<string, double> zodiacVotes, int endIndex)
        {
            // Changes the given dictionary in place. Nothing changes when there is no previous
            // zodiac, when it has no score, or when its score is zero or negative.
            if (zodiacVotes == null || zodiacVotes.Count == 0)
                return;

            string prevTeXiaoZodiac = TryGetPreviousDrawTeXiaoZodiacName(endIndex);
            if (string.IsNullOrEmpty(prevTeXiaoZodiac))
                return;

            if (!zodiacVotes.TryGetValue(prevTeXiaoZodiac, out double withCurrent) || withCurrent <= 0)
                return;

            // Examples with 60 as the highest other score. A previous score of 170 gives 64.6,
            // which is above 60 but below 67.2, so it is clamped to 59.1. A score of 200 gives 76,
            // beyond 67.2, so it stays 76 and can still rank first. A score of 100 gives 38, which
            // is kept.
            double provisional = withCurrent * PreviousTeXiaoVoteMultiplier;

            // 温和夹紧：惩罚态仍略高于其它肖最高分时，压到最高分之下
            double maxOtherScore = 0;
            // The highest score among all other keys, non-zodiac labels included, bounds the
            // clamp. If no other score is positive, the plainly multiplied score is kept.
            foreach (var kv in zodiacVotes)
            {
                if (!string.Equals(kv.Key, prevTeXiaoZodiac, StringComparison.Ordinal) && kv.Value > maxOtherScore)
                    maxOtherScore = kv.Value;
            }

            if (maxOtherScore > 0)
            {
                double maxAfterFloor = maxOtherScore * 0.985;
                if (provisional > maxOtherScore && provisional < maxOtherScore * 1.12)
                    provisional = maxAfterFloor;
            }

            zodiacVotes[prevTeXiaoZodiac] = provisional;
        }

        /// <summary>
        /// A null or empty previous zodiac matches nothing, so the tie-breaker then keeps the
        /// incoming order.
        /// </summary>
        private static bool IsPreviousTeXiaoZodiac(string zodiacKey, string prevTeXiaoZodiac)
        {
            return !string.IsNullOrEmpty(prevTeXiaoZodiac)
                   && string.Equals(zodiacKey, prevTeXiaoZodiac, StringComparison.Ordinal);
        }

        /// <summary>
        /// Sums, per prediction string, the formula's RankScore (or Score when RankScore is not
        /// positive) times the list weight and the learned source weight. Example: RankScore 80,
        /// list weight 1 and learned weight 1.2 add 96; a source without a learned weight counts as
        /// 1. Empty predictions are skipped, and callers here pass only the primary list.
        /// </summary>
        private Dictionary<string, double> CalculateWeightedVotes(List<CP_ChartAnalysis.GarravanDialog.Models.FormulaAnalysisResult> primary,
            double pWeight, List<CP_ChartAnalysis.GarravanDialog.Models.FormulaAnalysisResult> secondary = null, double sWeight = 0)
        {
            var votes = new Dictionary<string, double>();
            // V2.9.26 Fix: 每次计算时重新获取学习权重，确保“立即生效”
            var learnedWeights = CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem.AISmartLearningService.Instance.GetSourceWeights();

            void Apply(List<CP_ChartAnalysis.GarravanDialog.Models.FormulaAnalysisResult> list, double w)
            {
                if (list == null) return;
                
                foreach (var r in list)
                {
                    if (string.IsNullOrEmpty(r.NextPredictionStr)) continue;
                    double weight = 1.0;
                    if (learnedWeights.TryGetValue(r.UniqueId, out double lw)) weight = lw;
                    if (!votes.ContainsKey(r.NextPredictionStr)) votes[r.NextPredictionStr] = 0;
                    // V2.9.22 Fix: 使用实时计算的 0-100 RankScore (综合分) 而非原始指征 Score (0-16.6)
                    // 这确保了公式之间具有真实的可比权重
                    votes[r.NextPredictionStr] += (r.RankScore > 0 ? r.RankScore : r.Score) * w * weight;
                }
            }

            // The primary list goes first, then the optional secondary list. A null list adds
            // nothing, so the result can be empty.
            Apply(primary, pWeight);
            Apply(secondary, sWeight);
            return votes;
        }



        /// <summary>
        /// Adds to each zodiac's formula vote its normalised trajectory score times
        /// TrajectoryBaseWeight. The trajectory part is at most 1 before weighting, so it adds at
        /// most 0.42. It therefore mostly separates zodiacs with close formula votes and ranks
        /// zodiacs that got no votes.
        /// </summary>
        private static Dictionary<string, double> BuildFullZodiacScores(Dictionary<string, double> formulaVotes, int endIndex,
            TrajectoryTuning primary, TrajectoryTuning secondary, double secondaryBlendRatio)
        {
            var score = new Dictionary<string, double>(StringComparer.Ordinal);
            // The secondary share is capped at 0.45, so the primary tuning keeps the majority. At
            // share 0 the secondary trajectory is not computed.
            secondaryBlendRatio = Math.Clamp(secondaryBlendRatio, 0, 0.45);

            var primaryTraj = CalculateTrajectoryBaseScores(endIndex, primary);
            var secondaryTraj = secondaryBlendRatio > 1e-9
                ? CalculateTrajectoryBaseScores(endIndex, secondary)
                : primaryTraj;

            foreach (var z in AllZodiacsOrdered)
            {
                // Example: primary 0.8, secondary 0.4 and share 0.12 give 0.8*0.88+0.4*0.12 =
                // 0.752, which adds 0.752*0.42 ≈ 0.316 to the formula vote.
                double trajectory = primaryTraj.GetValueOrDefault(z) * (1 - secondaryBlendRatio) + 
                                   secondaryTraj.GetValueOrDefault(z) * secondaryBlendRatio;
                double formula = formulaVotes != null && formulaVotes.TryGetValue(z, out var v) ? v : 0;
                score[z] = formula + trajectory * TrajectoryBaseWeight;
            }

            // 公式里出现的非十二生肖标签（极少数异常数据）仍计入展示，避免特肖研判页只看到九个空值
            if (formulaVotes != null)
            {
                // Labels that are not among the twelve zodiacs keep their raw formula vote with no
                // trajectory part. They stay for display and are filtered out of the ranking.
                foreach (var kv in formulaVotes)
                {
                    if (!string.IsNullOrWhiteSpace(kv.Key) && !score.ContainsKey(kv.Key))
                        score[kv.Key] = kv.Value;
                }
            }

            return score;
        }

        /// <summary>
        /// Maps the selected tuning to a primary, a secondary and a secondary share. Balanced gets
        /// no blend. AggressiveTrend and TrendBoost are mixed with Conservative at 0.12, OmitBoost
        /// with Balanced at 0.10, and any other tuning with Balanced at 0.08. Matching uses the
        /// value equality of the record struct.
        /// </summary>
        private (TrajectoryTuning Primary, TrajectoryTuning Secondary, double Ratio) GetSoftBlendTuningPair(TrajectoryTuning selected)
        {
            if (selected.Equals(TrajectoryTuning.Balanced))
                return (TrajectoryTuning.Balanced, TrajectoryTuning.Balanced, 0.0);

            // V1.6.5: 默认启用“软融合”，但保持保守比例，避免把高波动样本过度混入主参数
            if (selected.Equals(TrajectoryTuning.AggressiveTrend) || selected.Equals(TrajectoryTuning.TrendBoost))
                return (selected, TrajectoryTuning.Conservative, 0.12);

            if (selected.Equals(TrajectoryTuning.OmitBoost))
                return (selected, TrajectoryTuning.Balanced, 0.10);

            // ConservativeBalance 等成熟档位，仅注入很轻的 Balanced 扰动
            return (selected, TrajectoryTuning.Balanced, 0.08);
        }

        /// <summary>
        /// Scores each zodiac from up to longW recent valid draws ending at the anchor row. It
        /// mixes omission, momentum, trend and balance with the tuning's weights, applies the
        /// repeat penalties and min-max normalises the result to 0..1. Missing data or no anchor
        /// gives 0 for all twelve.
        /// </summary>
        private static Dictionary<string, double> CalculateTrajectoryBaseScores(int endIndex, TrajectoryTuning tuning)
        {
            var trajectory = AllZodiacsOrdered.ToDictionary(z => z, _ => 0.0, StringComparer.Ordinal);

            var dataList = XyCalculator.Instance.GetInternalData();
            if (dataList == null || dataList.Count == 0) return trajectory;

            int nTotal = XyCalculator.DrawnRowCount(dataList);
            int targetIndex = (endIndex > 0 && endIndex < nTotal)
                ? endIndex + 1
                : nTotal;
            // V1.6.8 [FIX]：与 XySmartAnalyzer.PerformAnalysis 的 nTotal 语义对齐。
            // 只在「没有任何可用已开数据」时才走兜底，不再用固定阈值误杀小样本调参。
            if (targetIndex < 1) return trajectory;

            // A replay with endIndex inside the drawn range anchors through the count endIndex+1,
            // i.e. at row endIndex on oldest-first data; otherwise the last drawn row is the
            // anchor.
            int nLastIndex = GetChronologicalLastKnownRowIndex(dataList, targetIndex);
            if (nLastIndex < 0 || nLastIndex >= dataList.Count)
                return trajectory;
            // On oldest-first data the loop moves to lower indexes, on newest-first data to higher
            // ones, so it always goes back in time from the anchor.
            bool isOldToNew = dataList.Count < 2 ||
                               string.Compare(dataList[0].m_nQihao, dataList[nTotal - 1].m_nQihao, StringComparison.Ordinal) < 0;
            int Step(int idx) => isOldToNew ? -1 : 1;

            // Window floors of 20, 10, 6 and 20 only matter for custom tunings; every preset value
            // is above them.
            int longW = Math.Max(20, tuning.LongWindow);
            int shortW = Math.Max(10, tuning.ShortWindow);
            int trendW = Math.Max(6, tuning.TrendWindow);
            int midW = Math.Max(20, tuning.MidWindow);

            var longCount = AllZodiacsOrdered.ToDictionary(z => z, _ => 0, StringComparer.Ordinal);
            var shortCount = AllZodiacsOrdered.ToDictionary(z => z, _ => 0, StringComparer.Ordinal);
            var trendCount = AllZodiacsOrdered.ToDictionary(z => z, _ => 0, StringComparer.Ordinal);
            var midCount = AllZodiacsOrdered.ToDictionary(z => z, _ => 0, StringComparer.Ordinal);
            // int.MaxValue marks a zodiac that has not been seen within the long window.
            var omit = AllZodiacsOrdered.ToDictionary(z => z, _ => int.MaxValue, StringComparer.Ordinal);

            int processed = 0;
            int omissionStep = 0;
            int idx = nLastIndex;
            string recent1 = null;
            string recent2 = null;

            // Stops after longW valid rows or at the data boundary. Invalid rows are skipped
            // without being counted, while valid rows with an out-of-range number count as
            // processed but add to no zodiac.
            while (idx >= 0 && idx < dataList.Count && processed < longW)
            {
                var row = dataList[idx];
                if (row.m_nValid == 1)
                {
                    int number = row.m_nS1;
                    if (number >= 1 && number <= 49)
                    {
                        int zodiacId = CP_ChartAnalysis.GarravanDialog.Business.XyAttributeCalculator.GetZodiacOfNumber(number);
                        if (zodiacId >= 1 && zodiacId <= 12)
                        {
                            var z = CP_ChartAnalysis.GarravanDialog.Business.XyAttributeCalculator.GetZodiacName(zodiacId);
                            if (longCount.ContainsKey(z))
                            {
                                if (processed < shortW) shortCount[z]++;
                                if (processed < trendW) trendCount[z]++;
                                if (processed < midW) midCount[z]++;
                                longCount[z]++;

                                // Omission is the number of valid steps back to the zodiac's most
                                // recent draw: the anchor's zodiac gets 0, and a zodiac last seen
                                // three valid draws earlier gets 3.
                                if (omit[z] == int.MaxValue) omit[z] = omissionStep;
                                // recent1 and recent2 are the zodiacs of the two most recent
                                // draws, used by the repeat penalty below.
                                if (processed == 0) recent1 = z;
                                else if (processed == 1) recent2 = z;
                            }
                        }
                    }

                    processed++;
                    omissionStep++;
                }

                idx += Step(idx);
            }

            // 遗漏分数归一化：未出现的赋最大遗漏
            double maxOmit = omit.Values.Where(v => v != int.MaxValue).DefaultIfEmpty(0).Max();
            // Unseen zodiacs get the largest observed omission, so they score 1, like the
            // longest-absent seen zodiac. Example: omissions 0, 3 and 15 score 0, 0.2 and 1. If
            // all seen zodiacs have 0, the divisor becomes 1.
            if (maxOmit <= 0) maxOmit = 1;

            // When the history is shorter than a window, the denominators use the number of draws
            // actually processed, with a minimum of 1. Rates therefore stay within 0..1, and a
            // short history is not diluted.
            int longDenom = Math.Max(1, Math.Min(longW, processed));
            int shortDenom = Math.Max(1, Math.Min(shortW, processed));
            int trendDenom = Math.Max(1, Math.Min(trendW, processed));
            int midDenom = Math.Max(1, Math.Min(midW, processed));
            // The weights are divided by their sum, so the weighted mix stays within 0..1 before
            // the repeat factor.
            double wSum = tuning.OmitWeight + tuning.MomentumWeight + tuning.TrendWeight + tuning.BalanceWeight;
            if (wSum <= 1e-9) wSum = 1;

            var raw = new Dictionary<string, double>(StringComparer.Ordinal);

            foreach (var z in AllZodiacsOrdered)
            {
                // 1) 遗漏回补：越久未出越高分（0~1）
                double omitScore = (omit[z] == int.MaxValue ? maxOmit : omit[z]) / maxOmit;

                // 2) 动量：短中期比长期高 -> 正动量
                double longRate = (double)longCount[z] / longDenom;
                double shortRate = (double)shortCount[z] / shortDenom;
                // Example: 5 hits in 30 short draws and 20 in 200 long draws give 0.167-0.1 =
                // 0.067. Scaled by 12 and passed through the sigmoid, this becomes about 0.69,
                // while zero momentum maps to 0.5.
                double momentum = shortRate - longRate; // [-1,1] 理论区间较稳

                // 3) 趋势偏置：近期趋势窗口出现率 - 中期窗口出现率
                double trendRate = (double)trendCount[z] / trendDenom;
                double midRate = (double)midCount[z] / midDenom;
                double trend = trendRate - midRate; // [-1,1] 理论区间较稳

                // 4) 冷热均衡：过热或极端冷都压低（1/12 基准）
                double baseline = 1.0 / 12.0;
                // Balance is 1 when the long-window rate equals one twelfth and falls to 0 at a
                // distance of one sixth or more. Example: a rate of 0.15 is 0.067 away; times 6
                // that is 0.4, so balance is 0.6.
                double balance = 1.0 - Math.Min(1.0, Math.Abs(longRate - baseline) * 6.0);

                // 5) 融合：Sigmoid归一后加权
                double nOmit = omitScore;
                // Momentum is scaled by 12 and trend by 16 before the sigmoid, so both land in
                // 0..1 and sit at 0.5 for no difference.
                double nMomentum = Sigmoid(momentum * 12.0);
                double nTrend = Sigmoid(trend * 16.0);
                double nBalance = balance;

                double trajectoryScore =
                    (tuning.OmitWeight / wSum) * nOmit +
                    (tuning.MomentumWeight / wSum) * nMomentum +
                    (tuning.TrendWeight / wSum) * nTrend +
                    (tuning.BalanceWeight / wSum) * nBalance;

                // 连开抑制：近两期同肖降权（防止重码轨迹分堆高）
                double factor = 1.0;
                // The last draw's zodiac is multiplied by Recent1Penalty and the one before it by
                // Recent2Penalty. If both draws were the same zodiac it gets both, which for
                // Balanced is 0.72*0.86 ≈ 0.62. Non-finite penalties count as 1.
                if (!string.IsNullOrEmpty(recent1) && string.Equals(recent1, z, StringComparison.Ordinal))
                    factor *= Clamp01(tuning.Recent1Penalty);
                if (!string.IsNullOrEmpty(recent2) && string.Equals(recent2, z, StringComparison.Ordinal))
                    factor *= Clamp01(tuning.Recent2Penalty);
                trajectoryScore *= factor;

                raw[z] = trajectoryScore;
            }

            // 轨迹评分统一归一化到 0~1 区间
            double min = raw.Values.Min();
            double max = raw.Values.Max();
            // When all twelve raw scores are equal, as happens with no usable rows, every zodiac
            // gets 0.5 instead of a division by zero.
            if (max - min < 1e-9)
            {
                return raw.ToDictionary(k => k.Key, _ => 0.5, StringComparer.Ordinal);
            }

            // Min-max scaling makes the best zodiac 1 and the worst 0, so the trajectory carries
            // relative spacing rather than absolute strength.
            return raw.ToDictionary(k => k.Key, k => (k.Value - min) / (max - min), StringComparer.Ordinal);
        }

        /// <summary>
        /// Logistic function that maps any real number into (0,1) and gives 0.5 at zero.
        /// </summary>
        private static double Sigmoid(double x) => 1.0 / (1.0 + Math.Exp(-x));

        /// <summary>
        /// Names the five presets by value equality; any other parameter set is reported as Custom.
        /// </summary>
        private static string GetStrategyName(TrajectoryTuning t)
        {
            if (t.Equals(TrajectoryTuning.Balanced))        return "Balanced";
            if (t.Equals(TrajectoryTuning.TrendBoost))      return "TrendBoost";
            if (t.Equals(TrajectoryTuning.OmitBoost))       return "OmitBoost";
            if (t.Equals(TrajectoryTuning.Conservative))    return "Conservative";
            if (t.Equals(TrajectoryTuning.AggressiveTrend)) return "AggressiveTrend";
            return "Custom";
        }

        /// <summary>
        /// V1.0.3 调试拆分 DTO（不影响排序，只用于 UI 解释）
        /// </summary>
        private static List<AIJudgmentZodiacScoreBreakdown> BuildZodiacBreakdowns(
            Dictionary<string, double> formulaVotes,
            int endIndex,
            TrajectoryTuning primary,
            TrajectoryTuning secondary,
            double secondaryBlendRatio,
            IReadOnlyList<string> finalSortedZodiacs)
        {
            // Uses the same clamp and blend as BuildFullZodiacScores, so TrajectoryScore and
            // FinalScore reproduce the scores before the previous-draw dampening. A dampened
            // zodiac therefore shows a FinalScore above the value it was ranked with.
            secondaryBlendRatio = Math.Clamp(secondaryBlendRatio, 0, 0.45);

            var (primaryRaw, primaryParts) = CalculateTrajectoryParts(endIndex, primary);
            var (secondaryRaw, secondaryParts) = secondaryBlendRatio > 1e-9
                ? CalculateTrajectoryParts(endIndex, secondary)
                : (primaryRaw, primaryParts);

            // Rank is the 1-based position in the final ranking. Duplicates keep their first
            // position, and zodiacs missing from the ranking get 0.
            var orderMap = new Dictionary<string, int>(StringComparer.Ordinal);
            int ordinal = 1;
            foreach (var z in finalSortedZodiacs)
                if (!orderMap.ContainsKey(z)) orderMap[z] = ordinal++;

            var list = new List<AIJudgmentZodiacScoreBreakdown>(AllZodiacsOrdered.Length);
            foreach (var z in AllZodiacsOrdered)
            {
                double formula = formulaVotes != null && formulaVotes.TryGetValue(z, out var fv) ? fv : 0;
                double trajRaw = primaryRaw.GetValueOrDefault(z) * (1 - secondaryBlendRatio) +
                                  secondaryRaw.GetValueOrDefault(z) * secondaryBlendRatio;
                double final = formula + trajRaw * TrajectoryBaseWeight;

                // The component parts are the unweighted normalised values (omission, sigmoid
                // momentum, sigmoid trend, balance) plus the repeat factor, blended with the same
                // secondary share.
                var p = primaryParts.GetValueOrDefault(z);
                var s = secondaryParts.GetValueOrDefault(z);

                // 简化混合：不改变组件分数本身，只提供近端/软融合两个口径的参考
                var blended = BlendParts(p, s, secondaryBlendRatio);

                var bd = new AIJudgmentZodiacScoreBreakdown
                {
                    Zodiac = z,
                    Rank = orderMap.GetValueOrDefault(z, 0),
                    FormulaVote = formula,
                    TrajectoryScore = trajRaw,
                    FinalScore = final,
                    OmitScore = blended.OmitScore,
                    MomentumScore = blended.MomentumScore,
                    TrendScore = blended.TrendScore,
                    BalanceScore = blended.BalanceScore,
                    RecentPenaltyFactor = blended.RecentPenaltyFactor
                };

                // 简洁文案（UI 可直接显示或作为悬浮提示）
                var pos = new List<(string Name, double Val)>
                {
                    ("遗漏回补", bd.OmitScore),
                    ("近10期趋势", bd.TrendScore),
                    ("短中期动量", bd.MomentumScore),
                    ("冷热平衡", bd.BalanceScore)
                }.OrderByDescending(x => x.Val).Take(3)
                 .Select(x => $"{x.Name}={x.Val:0.00}").ToList();

                // Reasons list the three largest components with two decimals. The suppression
                // note is added only when the repeat factor is below 0.999, for example a factor
                // of 0.72.
                if (bd.RecentPenaltyFactor < 0.999)
                    pos.Add($"连开抑制×{bd.RecentPenaltyFactor:0.00}");

                bd.Reasons = pos;
                list.Add(bd);
            }

            // Ranked zodiacs come first, in rank order; entries with rank 0 sort after them by
            // name.
            return list.OrderBy(x => x.Rank == 0 ? 999 : x.Rank).ThenBy(x => x.Zodiac).ToList();
        }

        /// <summary>
        /// 构建解释字段：基于已最终确定的码集列表（MainRecommendedCodes）
        /// </summary>
        private static AIJudgmentCodesStructureInfo BuildCodesStructureInfo(List<int> codes)
        {
            // Null or empty input returns a fresh structure object; no counts are set here.
            if (codes == null || codes.Count == 0)
                return new AIJudgmentCodesStructureInfo();

            var result = new AIJudgmentCodesStructureInfo
            {
                MainRecommendedCodes = codes.ToList()
            };

            // 大小/单双
            result.BigCount = codes.Count(n => n >= 25);
            // Numbers from 25 up count as big and the rest as small; odd numbers are detected from
            // the lowest bit.
            result.SmallCount = codes.Count - result.BigCount;
            result.OddCount = codes.Count(n => (n & 1) == 1);
            result.EvenCount = codes.Count - result.OddCount;

            // 尾数/波段（0-9 / 10-19 ...）
            foreach (var n in codes)
            {
                // Tail is the last digit and band the tens digit, so 7 falls in band 0 and 49 in
                // band 4.
                int tail = n % 10;
                result.TailCounts[tail] = result.TailCounts.GetValueOrDefault(tail) + 1;

                int band = n / 10;
                result.BandCounts[band] = result.BandCounts.GetValueOrDefault(band) + 1;
            }

            // 给一个简洁描述，便于日志/后续 UI 直接显示
            var notableTails = result.TailCounts
                .OrderByDescending(x => x.Value)
                .Take(3)
                .Where(x => x.Value > 1)
                .Select(x => $"{x.Key}尾");

            // The summary names those of the three most frequent tails that occur at least twice.
            // Example: codes 3, 13, 23 and 7 give tail 3 three times and tail 7 once, so only tail
            // 3 is mentioned. With no repeated tail, no summary is set.
            if (notableTails.Any())
                result.Summary = $"多见 {string.Join("/", notableTails)}";

            return result;
        }

        /// <summary>
        /// Blends field by field in a straight line. At a share of about zero, the primary parts
        /// are returned unchanged.
        /// </summary>
        private static TrajectoryParts BlendParts(TrajectoryParts a, TrajectoryParts b, double r)
        {
            if (r <= 1e-9) return a;
            // 最小化：按比例简单线性混合（不改变各组件数值范围）
            return new TrajectoryParts(
                OmitScore: a.OmitScore * (1 - r) + b.OmitScore * r,
                MomentumScore: a.MomentumScore * (1 - r) + b.MomentumScore * r,
                TrendScore: a.TrendScore * (1 - r) + b.TrendScore * r,
                BalanceScore: a.BalanceScore * (1 - r) + b.BalanceScore * r,
                RecentPenaltyFactor: a.RecentPenaltyFactor * (1 - r) + b.RecentPenaltyFactor * r
            );
        }

        /// <summary>
        /// Repeats the walk and scoring of CalculateTrajectoryBaseScores and also returns each
        /// zodiac's components, so the breakdown can explain the score. A change to the scoring
        /// there has to be repeated here to keep the two in step. Without data, the raw scores are
        /// 0.5 and the parts are neutral with factor 1.
        /// </summary>
        private static (Dictionary<string, double> Raw, Dictionary<string, TrajectoryParts> Parts) CalculateTrajectoryParts(int endIndex, TrajectoryTuning tuning)
        {
            var raw = AllZodiacsOrdered.ToDictionary(z => z, _ => 0.5, StringComparer.Ordinal);
            var partsNeutral = AllZodiacsOrdered.ToDictionary(z => z, _ => new TrajectoryParts(0.5, 0.5, 0.5, 0.5, 1), StringComparer.Ordinal);

            var dataList = XyCalculator.Instance.GetInternalData();
            if (dataList == null || dataList.Count == 0) return (raw, partsNeutral);

            int nTotal = XyCalculator.DrawnRowCount(dataList);
            int targetIndex = (endIndex > 0 && endIndex < nTotal)
                ? endIndex + 1
                : nTotal;
            if (targetIndex < 1) return (raw, partsNeutral);

            int nLastIndex = GetChronologicalLastKnownRowIndex(dataList, targetIndex);
            if (nLastIndex < 0 || nLastIndex >= dataList.Count) return (raw, partsNeutral);

            bool isOldToNew = dataList.Count < 2 ||
                               string.Compare(dataList[0].m_nQihao, dataList[nTotal - 1].m_nQihao, StringComparison.Ordinal) < 0;
            int Step(int idx) => isOldToNew ? -1 : 1;

            int longW = Math.Max(20, tuning.LongWindow);
            int shortW = Math.Max(10, tuning.ShortWindow);
            int trendW = Math.Max(6, tuning.TrendWindow);
            int midW = Math.Max(20, tuning.MidWindow);
            var longCount = AllZodiacsOrdered.ToDictionary(z => z, _ => 0, StringComparer.Ordinal);
            var shortCount = AllZodiacsOrdered.ToDictionary(z => z, _ => 0, StringComparer.Ordinal);
            var trendCount = AllZodiacsOrdered.ToDictionary(z => z, _ => 0, StringComparer.Ordinal);
            var midCount = AllZodiacsOrdered.ToDictionary(z => z, _ => 0, StringComparer.Ordinal);
            var omit = AllZodiacsOrdered.ToDictionary(z => z, _ => int.MaxValue, StringComparer.Ordinal);

            int processed = 0;
            int omissionStep = 0;
            int idx = nLastIndex;
            string recent1 = null;
            string recent2 = null;

            while (idx >= 0 && idx < dataList.Count && processed < longW)
            {
                var row = dataList[idx];
                if (row.m_nValid == 1)
                {
                    int number = row.m_nS1;
                    if (number >= 1 && number <= 49)
                    {
                        int zodiacId = CP_ChartAnalysis.GarravanDialog.Business.XyAttributeCalculator.GetZodiacOfNumber(number);
                        if (zodiacId >= 1 && zodiacId <= 12)
                        {
                            var z = CP_ChartAnalysis.GarravanDialog.Business.XyAttributeCalculator.GetZodiacName(zodiacId);
                            if (longCount.ContainsKey(z))
                            {
                                if (processed < shortW) shortCount[z]++;
                                if (processed < trendW) trendCount[z]++;
                                if (processed < midW) midCount[z]++;
                                longCount[z]++;

                                if (omit[z] == int.MaxValue) omit[z] = omissionStep;
                                if (processed == 0) recent1 = z;
                                else if (processed == 1) recent2 = z;
                            }
                        }
                    }

                    processed++;
                    omissionStep++;
                }

                idx += Step(idx);
            }

            double maxOmit = omit.Values.Where(v => v != int.MaxValue).DefaultIfEmpty(0).Max();
            if (maxOmit <= 0) maxOmit = 1;

            int longDenom = Math.Max(1, Math.Min(longW, processed));
            int shortDenom = Math.Max(1, Math.Min(shortW, processed));
            int trendDenom = Math.Max(1, Math.Min(trendW, processed));
            int midDenom = Math.Max(1, Math.Min(midW, processed));
            double wSum = tuning.OmitWeight + tuning.MomentumWeight + tuning.TrendWeight + tuning.BalanceWeight;
            if (wSum <= 1e-9) wSum = 1;

            var rawOut = new Dictionary<string, double>(StringComparer.Ordinal);
            var partsOut = new Dictionary<string, TrajectoryParts>(StringComparer.Ordinal);

            foreach (var z in AllZodiacsOrdered)
            {
                double omitScore = (omit[z] == int.MaxValue ? maxOmit : omit[z]) / maxOmit;
                double longRate = (double)longCount[z] / longDenom;
                double shortRate = (double)shortCount[z] / shortDenom;
                double momentum = shortRate - longRate;
                double trendRate = (double)trendCount[z] / trendDenom;
                double midRate = (double)midCount[z] / midDenom;
                double trend = trendRate - midRate;

                double baseline = 1.0 / 12.0;
                double balance = 1.0 - Math.Min(1.0, Math.Abs(longRate - baseline) * 6.0);

                double nOmit = omitScore;
                double nMomentum = Sigmoid(momentum * 12.0);
                double nTrend = Sigmoid(trend * 16.0);
                double nBalance = balance;

                // The components are weighted here to form the sum, while the parts returned below
                // hold the unweighted values.
                double omissionScore = tuning.OmitWeight / wSum * nOmit;
                double momentumScore = tuning.MomentumWeight / wSum * nMomentum;
                double trendScore = tuning.TrendWeight / wSum * nTrend;
                double balanceScore = tuning.BalanceWeight / wSum * nBalance;

                double trajectoryScore = omissionScore + momentumScore + trendScore + balanceScore;

                double factor = 1.0;
                if (!string.IsNullOrEmpty(recent1) && string.Equals(recent1, z, StringComparison.Ordinal))
                    factor *= Clamp01(tuning.Recent1Penalty);
                if (!string.IsNullOrEmpty(recent2) && string.Equals(recent2, z, StringComparison.Ordinal))
                    factor *= Clamp01(tuning.Recent2Penalty);

                trajectoryScore *= factor;

                rawOut[z] = trajectoryScore;
                // The parts store nOmit, nMomentum, nTrend, nBalance and the repeat factor as they
                // are before min-max normalisation.
                partsOut[z] = new TrajectoryParts(nOmit, nMomentum, nTrend, nBalance, factor);
            }

            double min = rawOut.Values.Min();
            double max = rawOut.Values.Max();
            if (max - min < 1e-9)
            {
                return (rawOut.ToDictionary(k => k.Key, _ => 0.5, StringComparer.Ordinal), partsOut);
            }
            return (rawOut.ToDictionary(k => k.Key, k => (k.Value - min) / (max - min), StringComparer.Ordinal), partsOut);
        }


        /// <summary>
        /// NaN or infinite penalties become 1, meaning no penalty; all other values are clamped to
        /// 0..1.
        /// </summary>
        private static double Clamp01(double x)
        {
            if (double.IsNaN(x) || double.IsInfinity(x)) return 1.0;
            return Math.Clamp(x, 0, 1);
        }

        /// <summary>
        /// Parameter set for the trajectory score: four window lengths, four component weights and
        /// the multipliers for the zodiacs of the last and second-last draw. As a record struct it
        /// compares by value. That lets presets serve as dictionary keys and be matched with
        /// Equals, even though each property returns a new instance.
        /// </summary>
        private readonly record struct TrajectoryTuning(
            int LongWindow,
            int ShortWindow,
            int TrendWindow,
            int MidWindow,
            double OmitWeight,
            double MomentumWeight,
            double TrendWeight,
            double BalanceWeight,
            double Recent1Penalty,
            double Recent2Penalty)
        {
            public static TrajectoryTuning Balanced => new(200, 30, 10, 50, 0.44, 0.22, 0.22, 0.12, 0.72, 0.86);
            public static TrajectoryTuning TrendBoost => new(220, 25, 10, 60, 0.36, 0.22, 0.32, 0.10, 0.70, 0.84);
            public static TrajectoryTuning OmitBoost => new(260, 35, 10, 70, 0.56, 0.16, 0.16, 0.12, 0.74, 0.88);
            public static TrajectoryTuning Conservative => new(240, 28, 10, 60, 0.42, 0.16, 0.16, 0.26, 0.66, 0.82);
            public static TrajectoryTuning AggressiveTrend => new(180, 18, 10, 45, 0.28, 0.26, 0.38, 0.08, 0.72, 0.86);
        }

        /// <summary>
        /// Explanation values for one zodiac. The four scores lie in 0..1, and the factor is the
        /// product of the repeat penalties that apply.
        /// </summary>
        private readonly record struct TrajectoryParts(
            double OmitScore,
            double MomentumScore,
            double TrendScore,
            double BalanceScore,
            double RecentPenaltyFactor);

        /// <summary>
        /// Returns the cached tuning for lotteryType_latestKnown, or runs the backtest selection
        /// and caches the soft-blend pair it yields. The lock covers only the cache reads and
        /// writes, not the awaited selection.
        /// </summary>
        private async Task<(TrajectoryTuning Primary, TrajectoryTuning Secondary, double Ratio, int Lookback)>
            GetOrSelectBestTuningForCurrentIssueAsync(string lotteryType, string latestKnown, System.Threading.CancellationToken ct)
        {
            var key = $"{lotteryType}_{latestKnown}";
            lock (_tuningLock)
            {
                if (_lastTuningCacheKey == key)
                    return (_lastTuning, _lastTuningBlend.Secondary, _lastTuningBlend.Ratio, _lastTuningLookback);
            }

            var (selected, bestLookback) = await SelectBestTuningByRecentBacktestAsync(ct).ConfigureAwait(false);
            var (primary, secondary, ratio) = GetSoftBlendTuningPair(selected);

            // Only the tuning fields are written here; the volatility, mode, best-score and gap
            // fields were already set inside the selection.
            lock (_tuningLock)
            {
                _lastTuningCacheKey = key;
                _lastTuning = primary;          // ← 继续存主参数
                _lastTuningLookback = bestLookback;
                _lastTuningBlend = (secondary, ratio);
            }
            return (primary, secondary, ratio, bestLookback);
        }
        /// <summary>
        /// Chooses the tuning and lookback by replaying recent periods. Recent volatility decides
        /// whether AggressiveTrend competes and which hit scoring is used; then each lookback of
        /// 10, 15 and 20 evaluates every candidate.
        /// </summary>
        private async Task<(TrajectoryTuning Tuning, int Lookback)> SelectBestTuningByRecentBacktestAsync(System.Threading.CancellationToken ct)
        {
            var dataList = XyCalculator.Instance.GetInternalData();
            // Fewer than 40 rows return Balanced with lookback 10 and leave the volatility and
            // score fields unchanged.
            if (dataList == null || dataList.Count < 40)
                return (TrajectoryTuning.Balanced, 10);

            // V1.0.4: 先内部计算波动指数（不新增参数），决定是否允许 Aggressive 进入竞争
            double volatilityIndex = ComputeRecentVolatilityIndex(dataList.Count - 2, recentPeriods: 10);
            // An index of 0.34 or more admits AggressiveTrend and switches to Aggressive scoring.
            // The index is computed with endIndex set to the row count minus two.
            bool aggressiveAllowed = volatilityIndex >= 0.34;
            string objectiveMode = aggressiveAllowed ? "Aggressive" : "Stable";

            // V2.9.27: 缓存波动状态供 Confidence 计算使用
            lock (_tuningLock)
            {
                _lastVolatilityIndex = volatilityIndex;
                _lastAggressiveAllowed = aggressiveAllowed;
                _lastObjectiveMode = objectiveMode;
            }

            // V1.0.2: 窗口扩容 5→10/15/20（向前看更久，降噪更稳）
            // V1.0.4: Lookback 候选保持 10/15/20，波动指数决定是否激活 Aggressive
            var lookbacks = new[] { 10, 15, 20 };
            // Starts at negative infinity, so any positive lookback score wins.
            var best = (Tuning: TrajectoryTuning.Balanced, BestLookback: 10, BestScore: double.NegativeInfinity, Gap: 0.0);

            // V1.0.5: 理想回溯调参 Layer A+B（不降算力）
            // 外层枚举：历史命中特码窗口 Lookback = 10/15/20
            // 内层枚举：特肖公式跑法（Balanced/Trend/Omit/Conservative/Aggressive）
            // 说明：
            // - 不同评分来源/窗口回溯可能出现多组“相同最高分”
            // - 当最高分相近时，优先“同分取小窗口”
            // V1.0.5.5: 串行化以避免底层非线程安全模型的地址冲突
            foreach (int lb in lookbacks)
            {
                // Lookbacks run one after another, and each evaluation replays its periods through
                // the analyzer.
                var eval = await EvaluateTuningCandidatesAsync(lb, aggressiveAllowed, objectiveMode, ct).ConfigureAwait(false);
                
                double score = eval.BestScore;

                // A lookback without a usable score (NaN or zero) is skipped.
                if (double.IsNaN(score) || score <= 1e-9)
                    continue;

                // 若领先更多（>1e-9），或处于非常接近的平局并且更小回溯(lb)，则推进领先
                if (score > best.BestScore + 1e-9 ||
                    (Math.Abs(score - best.BestScore) / Math.Max(1.0, best.BestScore) < 0.02 && lb < best.BestLookback))
                {
                    // A lookback replaces the current best when it scores more than 1e-9 higher,
                    // or when it is within 2 percent and shorter. Scores are totals over the
                    // replayed periods, not averages. Example: 40 at lookback 10 and 40.5 at 15
                    // selects 15.
                    best = (eval.BestTuning, lb, score, eval.GapRatio);
                }
            }

            // If every lookback was skipped, Balanced with 10 is returned, and BestScore and
            // GapRatio are not updated.
            if (double.IsNegativeInfinity(best.BestScore))
                return (TrajectoryTuning.Balanced, 10);

            // 缓存调参期望得分，供属性面板展示
            lock (_tuningLock)
            {
                _lastTuningBestScore = best.BestScore;
                _lastTuningGapRatio = best.Gap;     // V1.0.5
            }

            return (best.Tuning, best.BestLookback);
        }

        /// <summary>
        /// 在指定窗口下，对多组轨迹调参候选进行评估并返回最优参数
        /// V1.6.5: 评价函数偏向连中（TopN 命中）而非仅单匹配，减少“只吃一个高分特肖”
        /// </summary>
        private async Task<(TrajectoryTuning BestTuning, double BestScore, double GapRatio)> EvaluateTuningCandidatesAsync(
            int lookbackPeriods,
            bool aggressiveAllowed,
            string objectiveMode,
            System.Threading.CancellationToken ct)
        {
            var dataList = XyCalculator.Instance.GetInternalData();
            if (dataList == null) return (TrajectoryTuning.Balanced, double.NaN, 0.0);
            // Needs at least lookback plus 12 rows; otherwise NaN tells the caller to skip this
            // lookback.
            if (dataList.Count < lookbackPeriods + 12) return (TrajectoryTuning.Balanced, double.NaN, 0.0);

            int n = dataList.Count;
            // The replay covers endIndex values from start through end inclusive, which is
            // lookback+1 periods, each predicting row i+1. Example: 300 rows and lookback 10
            // replay i = 288..298 against rows 289..299.
            int start = Math.Max(0, n - lookbackPeriods - 2);
            int end = Math.Max(0, n - 2);

            // Four candidates always compete; AggressiveTrend joins only when volatility allows
            // it.
            var candidates = new List<TrajectoryTuning>
            {
                TrajectoryTuning.Balanced,
                TrajectoryTuning.TrendBoost,
                TrajectoryTuning.OmitBoost,
                TrajectoryTuning.Conservative
            };
            if (aggressiveAllowed) candidates.Add(TrajectoryTuning.AggressiveTrend);

            // V1.0.5: 直接对每个候选参数逐期做回测打分（特肖候选位命中累计）
            var candList = candidates.Where(c => c != default).ToList();
            // Running totals per candidate, keyed by the tuning value.
            var scores = candList.ToDictionary(c => c, _ => 0.0);

            // V1.6.8.2 [FIX]：调参回测的 endIndex 与当前回溯期同源，
            // 把调参回测置于和生产推荐相同的语义下。
            var formulaFolder = "";
            // Cancellation ends the loop early, and the partial totals are still ranked.
            for (int i = start; i <= end; i++)
            {
                if (ct.IsCancellationRequested) break;
                if (i + 1 < 0 || i + 1 >= dataList.Count) break;
                // Periods whose target row is invalid or has no zodiac for its number are skipped
                // and score nothing for any candidate.
                if (dataList[i + 1].m_nValid != 1) continue;

                int number = dataList[i + 1].m_nS1;
                if (number < 1 || number > 49) continue;
                int zodiacId = CP_ChartAnalysis.GarravanDialog.Business.XyAttributeCalculator.GetZodiacOfNumber(number);
                if (zodiacId < 1 || zodiacId > 12) continue;
                var actualZodiacName = CP_ChartAnalysis.GarravanDialog.Business.XyAttributeCalculator.GetZodiacName(zodiacId);

                // One analyzer run per period, with endIndex i, top 25 and no historical
                // validation. All candidates share its formula votes and differ only in the
                // trajectory part.
                var rAll = await GarravanDialog.Business.XySmartAnalyzer.Instance
                    .AnalyzeBestSchemesAsync(formulaFolder, topResults: 25, sectionType: 0, minScore: 8.0, codeCount: 0, endIndex: i, ct: ct,
                        useHistoricalValidation: false);

                var zodiacVotes = CalculateWeightedVotes(rAll, 1.0);

                foreach (var candidate in candList)
                {
                    // Each candidate is scored alone with no secondary blend, then dampened and
                    // tie-broken like the live ranking.
                    var fullScores = BuildFullZodiacScores(zodiacVotes, i, candidate, candidate, secondaryBlendRatio: 0);
                    ApplyPreviousTeXiaoDampening(fullScores, i);
                    string prev = TryGetPreviousDrawTeXiaoZodiacName(i);
                    var sorted = fullScores
                        .OrderByDescending(x => x.Value)
                        .ThenBy(x => IsPreviousTeXiaoZodiac(x.Key, prev) ? 1 : 0)
                        .Select(x => x.Key)
                        .ToList();

                    double vote = 0;
                    // Points add up over the nested tiers. Stable: a hit at rank 1 earns
                    // 4+2+1+0.5+0.2 = 7.7, and a hit only at rank 8 or 9 earns 4. Aggressive: rank
                    // 1 earns 3+1.5+1+1.2+0.8 = 7.5 and rank 8 or 9 only 3, so top-ranked hits
                    // weigh relatively more.
                    if (string.Equals(objectiveMode, "Aggressive", StringComparison.OrdinalIgnoreCase))
                    {
                        // Aggressive：高波动下更重视 TopN 连中
                        if (sorted.Take(9).Contains(actualZodiacName)) vote += 3.0;
                        if (sorted.Take(7).Contains(actualZodiacName)) vote += 1.5;
                        if (sorted.Take(5).Contains(actualZodiacName)) vote += 1.0;
                        if (sorted.Take(3).Contains(actualZodiacName)) vote += 1.2;
                        if (sorted.Take(1).Contains(actualZodiacName)) vote += 0.8;
                    }
                    else
                    {
                        // Stable：保持与原评价一致
                        if (sorted.Take(9).Contains(actualZodiacName)) vote += 4.0;
                        if (sorted.Take(7).Contains(actualZodiacName)) vote += 2.0;
                        if (sorted.Take(5).Contains(actualZodiacName)) vote += 1.0;
                        if (sorted.Take(3).Contains(actualZodiacName)) vote += 0.5;
                        if (sorted.Take(1).Contains(actualZodiacName)) vote += 0.2;
                    }

                    scores[candidate] += vote;
                }
            }

            // Candidates are sorted by total; ties keep the order the dictionary yields.
            var ordered = scores.OrderByDescending(k => k.Value).ToList();
            if (ordered.Count == 0) return (TrajectoryTuning.Balanced, double.NaN, 0.0);

            var top1 = ordered[0];
            var top2 = ordered.Count > 1 ? ordered[1] : top1;
            // A best total of zero means no candidate hit anything. It is reported as NaN, so the
            // lookback is skipped.
            if (top1.Value <= 1e-9) return (TrajectoryTuning.Balanced, double.NaN, 0.0);

            // V1.0.5: Gap-aware gating（Top1 与 Top2 差距很小且其中之一为 Balanced 时，回落到 Balanced）
            double gapRatio = top2.Value > 1e-9 ? (top1.Value - top2.Value) / top1.Value : 1.0;
            // The gap is the leader's margin over the runner-up, relative to the leader. Example:
            // TrendBoost 50 and Balanced 49 give 0.02, below 0.04, so Balanced is returned, still
            // with the leader's total of 50. When the runner-up's total is zero, the gap counts as
            // 1.
            if (gapRatio < 0.04 && (top1.Key.Equals(TrajectoryTuning.Balanced) || top2.Key.Equals(TrajectoryTuning.Balanced)))
                return (TrajectoryTuning.Balanced, top1.Value, gapRatio);

            return (top1.Key, top1.Value, gapRatio);
        }
        /// <summary>
        /// Measures how uneven recent draws are. It combines a concentration term (78 percent) and
        /// a repeat term (22 percent), both in 0..1, taken from up to max(3, recentPeriods) valid
        /// draws back from the anchor.
        /// </summary>
        private static double ComputeRecentVolatilityIndex(int endIndex, int recentPeriods)
        {
            var dataList = XyCalculator.Instance.GetInternalData();
            if (dataList == null || dataList.Count == 0) return 0.0;

            int nTotal = XyCalculator.DrawnRowCount(dataList);
            // Unlike the other walkers, endIndex 0 here also counts as a replay anchor. A target
            // of fewer than two rows returns 0.
            int targetIndex = (endIndex >= 0 && endIndex < nTotal) ? endIndex + 1 : nTotal;
            if (targetIndex < 2) return 0.0;

            int nLastIndex = GetChronologicalLastKnownRowIndex(dataList, targetIndex);
            if (nLastIndex < 0 || nLastIndex >= dataList.Count) return 0.0;

            bool isOldToNew = dataList.Count < 2 ||
                               string.Compare(dataList[0].m_nQihao, dataList[nTotal - 1].m_nQihao, StringComparison.Ordinal) < 0;
            int Step(int idx) => isOldToNew ? -1 : 1;

            var count = AllZodiacsOrdered.ToDictionary(z => z, _ => 0, StringComparer.Ordinal);
            int processed = 0;
            int switchCount = 0;
            int idx = nLastIndex;
            string prevZ = null;

            while (idx >= 0 && idx < dataList.Count && processed < Math.Max(3, recentPeriods))
            {
                var row = dataList[idx];
                if (row.m_nValid == 1)
                {
                    int number = row.m_nS1;
                    if (number >= 1 && number <= 49)
                    {
                        int zId = CP_ChartAnalysis.GarravanDialog.Business.XyAttributeCalculator.GetZodiacOfNumber(number);
                        if (zId >= 1 && zId <= 12)
                        {
                            string z = CP_ChartAnalysis.GarravanDialog.Business.XyAttributeCalculator.GetZodiacName(zId);
                            if (count.ContainsKey(z))
                            {
                                count[z]++;
                                // switchCount counts consecutive draws of the same zodiac, so it
                                // rises with repeats.
                                if (!string.IsNullOrEmpty(prevZ) &&
                                    string.Equals(prevZ, z, StringComparison.Ordinal))
                                {
                                    switchCount++;
                                }
                                prevZ = z;
                            }
                        }
                    }
                    processed++;
                }
                idx += Step(idx);
            }

            if (processed <= 0) return 0.0;

            // concentration volatility: 偏离均匀分布越大，窗口越“极化”
            double target = 1.0 / 12.0;
            double deviation = 0.0;
            foreach (var z in AllZodiacsOrdered)
            {
                double rate = (double)count[z] / processed;
                deviation += Math.Abs(rate - target);
            }

            // 归一化到 0~1（最大偏离为 11/6）
            double concentration = Math.Clamp(deviation / 1.8333333333333333, 0, 1);
            // 近期连开同肖的比例
            double switchRate = Math.Clamp((double)switchCount / Math.Max(1, processed - 1), 0, 1);

            // Example over ten draws where two zodiacs each appear twice in a row, six appear once
            // and four never: deviation 0.667, concentration 0.364, repeat rate 2/9 = 0.222, index
            // 0.364*0.78+0.222*0.22 ≈ 0.332, just below the 0.34 threshold. Ten draws of one
            // zodiac give 1.
            return Math.Clamp(concentration * 0.78 + switchRate * 0.22, 0, 1);
        }

        /// <summary>
        /// Replays the last `periods` draws. For each endIndex i it ranks the zodiacs from that
        /// period's formula votes, dampened and tie-broken like the live path. It then checks
        /// whether the special zodiac and number of row i+1 fall within the top tiers and within
        /// the 10, 15 and 20 code sets.
        /// </summary>
        public async Task<List<BacktestResult>> RunBacktestAsync(string lotteryType, int periods = 50, System.Threading.CancellationToken ct = default)
        {
            var dataList = XyCalculator.Instance.GetInternalData();
            // Needs at least periods+10 rows; otherwise the result is an empty list.
            if (dataList == null || dataList.Count < periods + 10) return new List<BacktestResult>();

            var results = new List<BacktestResult>();
            int nMax = dataList.Count;
            
            // 回测最近 periods 期：endIndex = i，预测目标为 dataList[i+1]
            int startIdx = nMax - periods - 1;
            if (startIdx < 0) startIdx = 0;

            // i runs from rows-periods-1 up to the second-last row. Example: 200 rows and 50
            // periods replay i = 149..198 against rows 150..199. Rows with an invalid target
            // produce no result, so the list can be shorter than periods.
            for (int i = startIdx; i < nMax - 1; i++)
            {
                if (ct.IsCancellationRequested) break;

                // endIndex = i. 预测目标是 dataList[i+1]
                if (dataList[i + 1].m_nValid == 1)
                {
                    var targetIssue = dataList[i + 1].m_nQihao;
                    var actualSpecial = (int)dataList[i + 1].m_nS1;
                    var actualZodiacId = GarravanDialog.Business.XyAttributeCalculator.GetZodiacOfNumber(actualSpecial);
                    var actualZodiacName = GarravanDialog.Business.XyAttributeCalculator.GetZodiacName(actualZodiacId);

                    // 模拟此时的预测
                    var formulaFolder = "";
                    // Unlike the tuning replay, this call uses top 50, no score floor and
                    // historical validation.
                    var rAll = await GarravanDialog.Business.XySmartAnalyzer.Instance.AnalyzeBestSchemesAsync(
                        formulaFolder, topResults: 50, sectionType: 0, minScore: 0, codeCount: 0, ct: ct, endIndex: i, useHistoricalValidation: true);

                    // 生成当时的 Top 9
                    var zodiacVotes = new Dictionary<string, double>();
                    // Votes are plain score sums per prediction string. The learned source weights
                    // and the trajectory term used by the live ranking are not added here.
                    foreach (var r in rAll)
                    {
                        double score = r.RankScore > 0 ? r.RankScore : r.Score;
                        if (!zodiacVotes.ContainsKey(r.NextPredictionStr)) zodiacVotes[r.NextPredictionStr] = 0;
                        zodiacVotes[r.NextPredictionStr] += score;
                    }
                    // V1.6.7 [FIX]：回测口径必须与 AI 研判/最终推荐保持一致。
                    // 实战侧在 PerformAdvancedJudgmentCoreAsync 里会先对特肖得分调用
                    // ApplyPreviousTeXiaoDampening(zodiacVotes, endIndex) 再排序，
                    // 这里同样应用「上一期相同特肖降权」规则。
                    ApplyPreviousTeXiaoDampening(zodiacVotes, i);
                    var prevZ = TryGetPreviousDrawTeXiaoZodiacName(i);
                    var targetZodiacs = zodiacVotes.Where(x => AllZodiacsOrdered.Contains(x.Key))
                                                   .OrderByDescending(x => x.Value)
                                                   .ThenBy(x => IsPreviousTeXiaoZodiac(x.Key, prevZ) ? 1 : 0)
                                                   .Select(x => x.Key).ToList();

                    // With fewer than nine ranked zodiacs, the missing ones are appended in the
                    // fixed zodiac order, so the top nine is always full.
                    if (targetZodiacs.Count < 9)
                    {
                        var filler = new[] { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };
                        foreach (var f in filler)
                        {
                            if (!targetZodiacs.Contains(f)) targetZodiacs.Add(f);
                        }
                    }

                    var result = new BacktestResult
                    {
                        Issue = targetIssue,
                        ActualZodiac = actualZodiacName,
                        ActualCode = actualSpecial,
                        Hit9 = targetZodiacs.Take(9).Contains(actualZodiacName),
                        Hit7 = targetZodiacs.Take(7).Contains(actualZodiacName),
                        Hit5 = targetZodiacs.Take(5).Contains(actualZodiacName),
                        Hit3 = targetZodiacs.Take(3).Contains(actualZodiacName),
                        Hit1 = targetZodiacs.Take(1).Contains(actualZodiacName)
                    };

                    // 数值码推导与实战侧一致：以当时 Top9 特肖展开号码池
                    var zodiac9 = targetZodiacs.Take(9).ToList();
                    // Codes are built as in the live path: number votes from the same results,
                    // rhythm weights from the dampened votes of the top nine, and the same builder
                    // at 10, 15 and 20.
                    var baseCodeVotes = AccumulateNumberVotesFromSpecialResults(rAll);
                    var rhythmW = BuildZodiacRhythmWeights(zodiac9, zodiacVotes);
                    var recentCodes = BuildDistinctCodesFromZodiacs(zodiac9, baseCodeVotes, rhythmW, 10);
                    result.HitCodes10 = recentCodes.Contains(actualSpecial);

                    var recentCodes15 = BuildDistinctCodesFromZodiacs(zodiac9, baseCodeVotes, rhythmW, 15);
                    result.HitCodes15 = recentCodes15.Contains(actualSpecial);

                    var recentCodes20 = BuildDistinctCodesFromZodiacs(zodiac9, baseCodeVotes, rhythmW, 20);
                    result.HitCodes20 = recentCodes20.Contains(actualSpecial);

                    results.Add(result);
                }
            }

            return results;
        }

        /// <summary>
        /// 仅用特号 NextPredictionStr 承载的数字票想（如 &quot;12&quot; 或 &quot;05|49&quot;）累计各码得分，与十二肖票从属权重同源。
        /// </summary>
        private static Dictionary<int, double> AccumulateNumberVotesFromSpecialResults(
            IEnumerable<FormulaAnalysisResult> specialResults)
        {
            // Spreads each result's score evenly over the numbers its prediction maps to. Example:
            // RankScore 60 over four numbers adds 15 to each. Predictions that yield no parseable
            // number add nothing, and learned weights are not applied.
            var dict = new Dictionary<int, double>();
            if (specialResults == null) return dict;
            foreach (var r in specialResults)
            {
                if (string.IsNullOrEmpty(r.NextPredictionStr)) continue;
                double w = r.RankScore > 0 ? r.RankScore : r.Score;
                var nums = CP_ChartAnalysis.Business.Helpers.ZodiacMappingHelper.GetNumbers(r.NextPredictionStr)
                    .Where(s => int.TryParse(s, out _)).Select(int.Parse).ToList();
                if (nums.Count == 0) continue;
                double each = w / nums.Count;
                foreach (var n in nums)
                {
                    if (!dict.ContainsKey(n)) dict[n] = 0;
                    dict[n] += each;
                }
            }

            return dict;
        }

        /// <summary>
        /// 优先展开 Zodiac9 特肖号码池；不足再从全局号码票想补全
        /// V1.6.2: 主肖组优先 (Renaming to 9-Zodiac Priority)
        /// </summary>
        private static List<int> BuildDistinctCodesFromZodiacs(IReadOnlyList<string> zodiac9,
            Dictionary<int, double> numberVotes, int count)
            => BuildDistinctCodesFromZodiacs(zodiac9, numberVotes, null, count);

        /// <summary>
        /// Greedily picks distinct codes from the numbers of the given zodiacs: first one per
        /// zodiac in the given order, then the highest remaining scores. Each score is reduced by a
        /// coverage penalty that steers the big/small, odd/even, tail and band balance.
        /// </summary>
        private static List<int> BuildDistinctCodesFromZodiacs(IReadOnlyList<string> zodiac9,
            Dictionary<int, double> numberVotes, IReadOnlyDictionary<string, double> zodiacRhythmWeights, int count)
        {
            var result = new List<int>();
            var used = new HashSet<int>();

            // A zodiac without a rhythm weight, or a null weight map as in the shorter overload,
            // gets no boost.
            double ScoreOf(string z) =>
                zodiacRhythmWeights != null && zodiacRhythmWeights.TryGetValue(z, out var s) ? s : 0;

            // The vote times 1 plus 22 percent of the rhythm weight. Example: vote 30 with weight
            // 1 gives 36.6, and with weight 0 stays 30. Numbers without votes score 0 and are then
            // ordered by penalties and tie keys alone.
            double CandidateScore(int n, string z) =>
                numberVotes.GetValueOrDefault(n, 0) * (1.0 + 0.22 * ScoreOf(z));

            // V1.3.10: 真正的边际覆盖增益 (Diversity Reward Mode)
            // 大小/单双偏离半数、同尾 ≥3、同段 ≥4 时逐步加罚
            double CoverPenalty(int candidate, IReadOnlyList<int> picked)
            {
                // The first pick has no penalty. The big and odd targets are count/2, so with
                // count 20 each aims at 10, and a distance of one is free.
                if (picked.Count == 0) return 0;

                int bigCount = picked.Count(IsBig);
                int oddCount = picked.Count(IsOdd);
                var tails = CountBy(picked, Tail);
                var bands = CountBy(picked, Band);

                double penalty = 0;
                int bigAfter = bigCount + (IsBig(candidate) ? 1 : 0);
                // Example with count 20: 13 big codes after this pick are 3 away; minus the free 1
                // that leaves 2, a penalty of 0.10.
                penalty += Math.Max(0, Math.Abs(bigAfter - count / 2) - 1) * 0.05;

                int oddAfter = oddCount + (IsOdd(candidate) ? 1 : 0);
                penalty += Math.Max(0, Math.Abs(oddAfter - count / 2) - 1) * 0.04;

                int tailAfter = tails.GetValueOrDefault(Tail(candidate)) + 1;
                // A third code with the same tail costs 0.07 and a fourth 0.14; a fourth code in
                // one band costs 0.06 and a fifth 0.12. These penalties are hundredths, so they
                // only reorder candidates whose weighted votes are close.
                if (tailAfter >= 3) penalty += (tailAfter - 2) * 0.07;

                int bandAfter = bands.GetValueOrDefault(Band(candidate)) + 1;
                if (bandAfter >= 4) penalty += (bandAfter - 3) * 0.06;

                return penalty;
            }

            // Returns -1 for an empty candidate list. Scores within 1e-12 of each other are broken
            // first by a rotating key that depends on the zodiac's position, then by the smaller
            // number.
            int SelectBestCandidate(IEnumerable<int> candidateNums, string zodiac, int tieSeed, IReadOnlyList<int> picked)
            {
                int best = -1;
                double bestScore = double.NegativeInfinity;
                int bestTie = int.MaxValue;
                foreach (var num in candidateNums)
                {
                    double score = CandidateScore(num, zodiac) - CoverPenalty(num, picked);
                    // Example: seed 2 and number 5 give (5+34) % 49 = 39.
                    int tie = (num + tieSeed * 17) % 49;
                    bool same = Math.Abs(score - bestScore) <= 1e-12;
                    if (score > bestScore + 1e-12 || (same && tie < bestTie) || (same && tie == bestTie && num < best))
                    {
                        bestScore = score;
                        best = num;
                        bestTie = tie;
                    }
                }
                return best;
            }

            // 获取对应 9 肖的所有号码池 (V1.6.2: 区别主次肖，先将主肖组(9肖)的所有可能纳入池)
            var zToNums = ZodiacMappingHelper.GetZodiacToNumbersMapping();
            // The pool is the union of the numbers mapped to the given zodiacs. Names without a
            // mapping add nothing, and an empty pool returns an empty list.
            var pool9Nums = new HashSet<int>();
            foreach (var z in zodiac9)
            {
                if (zToNums.TryGetValue(z, out var nums))
                {
                    foreach (var ns in nums) if (int.TryParse(ns, out int n)) pool9Nums.Add(n);
                }
            }

            if (pool9Nums.Count == 0) return result;

            // The seed advances for every zodiac that has a mapping, even when that zodiac is
            // skipped, so each tie key depends on the zodiac's rank position.
            int seed = 0;
            // 第一阶：每肖优先配 1 码（核心肖位优先），主肖组优先
            foreach (var z in zodiac9)
            {
                if (result.Count >= count) break;
                if (zToNums.TryGetValue(z, out var nums))
                {
                    var parsed = nums.Where(ns => int.TryParse(ns, out _)).Select(int.Parse);
                    // 搜索该肖下是否有未选择的号码
                    var unused = parsed.Where(n => !used.Contains(n)).ToList();
                    // A zodiac whose numbers are all taken gets no code in this phase. If count is
                    // below the number of zodiacs, the phase stops early and only the top-ranked
                    // zodiacs get a code.
                    if (unused.Count == 0)
                    {
                        seed++;
                        continue;
                    }

                    // best > 0 rejects the -1 no-pick result.
                    int best = SelectBestCandidate(unused, z, seed++, result);
                    if (best > 0)
                    {
                        result.Add(best);
                        used.Add(best);
                    }
                }
            }

            // 第二阶：在 9 肖号码池内按得分 - 覆盖惩罚补齐
            while (result.Count < count)
            {
                // Phase two scores every unused pool number with the rhythm weight of that
                // number's own zodiac. It stops when count is reached or the pool runs out, so the
                // result can be shorter than count.
                var candidates = pool9Nums.Where(n => !used.Contains(n)).ToList();
                if (candidates.Count == 0) break;

                int round = result.Count;
                int bestPick = -1;
                double bestPickScore = double.NegativeInfinity;
                foreach (var n in candidates)
                {
                    // The last term is a tie-breaker of at most 48e-9 that changes every round. A
                    // number whose zodiac cannot be resolved gets no rhythm boost.
                    double score = CandidateScore(n, ZodiacNameOf(ZodiacIdOf(n)))
                                   - CoverPenalty(n, result)
                                   - ((n + round * 17) % 49) * 1e-9;
                    if (score > bestPickScore)
                    {
                        bestPickScore = score;
                        bestPick = n;
                    }
                }

                if (bestPick <= 0) break;

                result.Add(bestPick);
                used.Add(bestPick);
            }

            // The list is capped at count; a count of zero or less returns an empty list.
            return result.Take(count).ToList();
        }

        /// <summary>
        /// Convenience overload that passes an empty vote map and endIndex 0.
        /// </summary>
        public string GenerateSystemRecommendation(AIJudgmentReport report)
        {
            return GenerateSystemRecommendation(report, new Dictionary<string, double>(), 0);
        }

        /// <summary>
        /// Builds the narrative text from the report and from the service's last volatility,
        /// objective mode and primary tuning, so a replay's text describes the last live selection.
        /// When there is no top zodiac, a fixed hint is returned.
        /// </summary>
        public string GenerateSystemRecommendation(AIJudgmentReport report, Dictionary<string, double> zodiacVotes, int endIndex)
        {
            if (report == null || report.Zodiac1 == null || report.Zodiac1.Count == 0)
                return "建议参考五肖/九肖核心走势。";

            var sb = new StringBuilder();
            string coreZodiac = report.Zodiac1[0];
            // The text reads as volatile when the index exceeds 0.6 or the objective mode is
            // Aggressive; any index from 0.34 up sets Aggressive in the same selection.
            bool isVolatile = _lastVolatilityIndex > 0.6 || _lastObjectiveMode == "Aggressive";
            string strategyName = GetStrategyName(_lastTuning);

            sb.Append($"【系统研判】当前探测到走势处于“{(isVolatile ? "高频波动" : "稳健期")}”，AI调参器已自动锁定「{strategyName}」核心策略。");
            sb.Append($"本期研判逻辑锚定「{coreZodiac}」为核心共振轴心。");

            if (report.MainRecommendedCodes != null && report.MainRecommendedCodes.Count > 0)
            {
                var structure = BuildCodesStructureInfo(report.MainRecommendedCodes);
                sb.Append($"针对本期派出的{report.MainRecommendedCodes.Count}个特码建议，系统通过递减筛选发现：");
                // Equal big and small counts fall to the small-number wording, and equal odd and
                // even counts add no parity phrase.
                sb.Append($"{(structure.BigCount > structure.SmallCount ? "大号段位呈现聚集效应" : "小号区间处于热出窗口")}，");
                if (structure.OddCount > structure.EvenCount)
                    sb.Append("单数球权重较高，");
                else if (structure.OddCount < structure.EvenCount)
                    sb.Append("双数球概率占优，");

                if (!string.IsNullOrEmpty(structure.Summary))
                    sb.Append($"{structure.Summary}。");
                else
                    sb.Append("号码分布整体均衡。");
            }

            // 智库共识：Top3 特肖与智库高分肖的交集
            try
            {
                // Consensus is the overlap of the top three zodiacs with the think-tank zodiacs
                // scoring 75 or more. A failure of that scorer only drops this paragraph.
                var thinkTankResults = ZodiacThinkTankScorer.ComputeFromMainData(10, 40);
                var strongExperts = thinkTankResults.Where(r => r.TotalScore >= 75).Select(r => r.Zodiac).ToHashSet();
                var top3 = report.Zodiac9?.Take(3).ToList() ?? new List<string>();
                var consensus = top3.Where(z => strongExperts.Contains(z)).ToList();
                if (consensus.Count > 0)
                {
                    sb.Append($"\n【智库共识】经多模型交叉比对，AI 深度研判与智库系统在「{string.Join("/", consensus)}」上达成共振共识（评分均处于高位），具备极强的逻辑支撑。");
                }
            }
            catch (Exception) { }

            // 战术观察：近 15 期核心位与全集位命中率对比
            try
            {
                // Compares the 15-period accuracies of AI_Main10 and AI_Total recorded by live
                // runs; the paragraph appears only when total accuracy is above 1 percent.
                // Example: main 0.4 and total 0.5 pass 0.4 > 0.35 and 0.4 > 0.3, which gives the
                // strong core-position text. Main 0.2 and total 0.45 fail that test, but 0.45 >
                // 0.3 and 0.45 > 0.4 give the defensive text.
                double mainAccuracy = AccuracyTracker.Instance.GetModelAccuracy("AI_Main10", 15);
                double totalAccuracy = AccuracyTracker.Instance.GetModelAccuracy("AI_Total", 15);
                if (totalAccuracy > 0.01)
                {
                    sb.Append("\n【战术观察】");
                    if (mainAccuracy > totalAccuracy * 0.7 && mainAccuracy > 0.3)
                        sb.Append($"系统近 15 期在「核心主攻位」表现极为强劲（命中率 {mainAccuracy:P0}），当前策略可保持激进博取。");
                    else if (totalAccuracy > mainAccuracy * 1.5 && totalAccuracy > 0.4)
                        sb.Append($"监测到近期核心位出现洗盘波动，但「防守/守护位」捕获率高达 {totalAccuracy:P0}，本期建议重心适当向防守码偏移以对冲风险。");
                    else
                        sb.Append("近段周期走势平稳，主防结合的阶梯式配置方案在本期依然适用。");
                }
            }
            catch { }

            // The ping-xiao sentence needs at least two entries. Inside
            // PerformAdvancedJudgmentCoreAsync, this text is built before Pingxiao is assigned.
            if (report.Pingxiao != null && report.Pingxiao.Count >= 2)
            {
                sb.Append($"\n【实质建议】由于「{string.Join("/", report.Pingxiao.Take(2))}」在平肖位产生逻辑纠缠，建议作为辅助核心同步关注。");
            }

            sb.Append("\n【实战提示】该方案已深度结合公式共振与历史遗漏动态权重，推荐优先覆盖 Top 3 核心肖位的高概率号段。");
            return sb.ToString();
        }

        /// <summary>
        /// 九肖节奏权重：按得分做 0~1 归一；得分无差异时按排名线性递减
        /// </summary>
        private static Dictionary<string, double> BuildZodiacRhythmWeights(IReadOnlyList<string> zodiac9Ordered,
            IReadOnlyDictionary<string, double> zodiacVotes)
        {
            // Weights for the ranked zodiacs are the min-max of their scores; for example 100, 80
            // and 60 give 1, 0.5 and 0. Zodiacs missing from the scores count as 0.
            var weights = new Dictionary<string, double>(StringComparer.Ordinal);
            if (zodiac9Ordered == null || zodiac9Ordered.Count == 0)
                return weights;

            if (zodiacVotes != null && zodiacVotes.Count > 0)
            {
                var values = zodiac9Ordered.Select(z => zodiacVotes.TryGetValue(z, out var v) ? v : 0).ToList();
                double min = values.Min();
                double max = values.Max();
                if (max - min > 1e-9)
                {
                    for (int i = 0; i < zodiac9Ordered.Count; i++)
                        weights[zodiac9Ordered[i]] = (values[i] - min) / (max - min);
                    return weights;
                }
            }

            // With no score spread or no scores, the weights fall linearly with rank: for nine
            // zodiacs 1, 0.875 and so on down to 0. A single zodiac gets 1.
            int total = zodiac9Ordered.Count;
            for (int i = 0; i < total; i++)
            {
                double w = total <= 1 ? 1.0 : 1.0 - (double)i / (total - 1);
                weights[zodiac9Ordered[i]] = Math.Clamp(w, 0, 1);
            }
            return weights;
        }


        // -------------------- Internal helpers --------------------



        internal static string BandLabel(int b) => b switch
        {
            0 => "0-9",
            1 => "10-19",
            2 => "20-29",
            3 => "30-39",
            4 => "40-49",
            _ => b.ToString()
        };
        /// <summary>
        /// Last digit of the number, also used for the tail counts in the coverage penalty.
        /// </summary>
        internal static int Tail(int n) => n % 10;
        internal static int Band(int n) => n / 10;
        /// <summary>
        /// Big means 25 and up, the same cut as in BuildCodesStructureInfo.
        /// </summary>
        internal static bool IsBig(int n) => n >= 25;
        internal static bool IsOdd(int n) => (n & 1) == 1;
        /// <summary>
        /// Counts the items by the key function; an empty input gives an empty dictionary.
        /// </summary>
        internal static Dictionary<int, int> CountBy(IEnumerable<int> list, Func<int, int> keyFn)
        {
            var d = new Dictionary<int, int>();
            foreach (var n in list)
            {
                var k = keyFn(n);
                d[k] = d.GetValueOrDefault(k) + 1;
            }
            return d;
        }

        /// <summary>
        /// Any exception from the zodiac lookup maps to 0, which ZodiacNameOf turns into an empty
        /// name.
        /// </summary>
        internal static int ZodiacIdOf(int n)
        {
            try { return CP_ChartAnalysis.GarravanDialog.Business.XyAttributeCalculator.GetZodiacOfNumber(n); } catch { return 0; }
        }

        /// <summary>
        /// Ids outside 1..12, or a failing lookup, give an empty name, which has no rhythm weight.
        /// </summary>
        internal static string ZodiacNameOf(int zid)
        {
            try { return zid >= 1 && zid <= 12 ? CP_ChartAnalysis.GarravanDialog.Business.XyAttributeCalculator.GetZodiacName(zid) : string.Empty; } catch { return string.Empty; }
        }
    }
}
