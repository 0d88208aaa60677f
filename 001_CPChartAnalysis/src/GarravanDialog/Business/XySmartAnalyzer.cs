using CP_ChartAnalysis.GarravanDialog.Models;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Analysis;
using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Net.Http;

namespace CP_ChartAnalysis.GarravanDialog.Business
{
    /// <summary>
    /// 枷依一方案智能分析器 V6.0 (C# 向量化回测引擎 + 大数据生肖汇总版)
    /// </summary>
    public class XySmartAnalyzer
    {
        /// <summary>
        /// Lazily created single instance; with the constructor private, Instance is the only way
        /// in, so every static cache and gate below is shared by all callers.
        /// </summary>
        private static readonly Lazy<XySmartAnalyzer> _lazy = new Lazy<XySmartAnalyzer>(() => new XySmartAnalyzer());
        public static XySmartAnalyzer Instance => _lazy.Value;

        // 调试日志控制
        private static readonly HashSet<string> _debuggedKeys = new HashSet<string>();
        /// <summary>
        /// Guards _debuggedKeys, which Parallel.For workers read and write; keys are only ever
        /// added, so the EvalDebug trace in EvaluateFormula_V3 is logged once per process.
        /// </summary>
        private static readonly object _debugLogLock = new object();

        // Enhanced formula cache: path -> (LastWriteTime, CriteriaList)
        private static readonly ConcurrentDictionary<string, (DateTime lastModified, List<ZuheGongshiTiaoxuan> criteria)> _formulaCache = new();
        /// <summary>
        /// Admits one InitializeEnvironmentAsync at a time, so concurrent analyses with different
        /// gate keys cannot start overlapping data reloads; a second caller waits and then usually
        /// takes the signature short-cut.
        /// </summary>
        private static readonly SemaphoreSlim _environmentInitGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Time of the last reload that InitializeEnvironmentAsync performed for a forced reload;
        /// the cooldown and row-jitter checks measure from it, and MinValue lets the first forced
        /// reload through.
        /// </summary>
        private static DateTime _lastForcedReloadUtc = DateTime.MinValue;
        /// <summary>
        /// Two-step lag confirmation state: the key of the last local/global issue mismatch seen
        /// and when; a reload fires only when the same key comes back more than 2 seconds after the
        /// previous sighting.
        /// </summary>
        private static string _lastLagConfirmKey = string.Empty;
        private static DateTime _lastLagConfirmUtc = DateTime.MinValue;
        /// <summary>
        /// Memo of the last full MainData scan for the global issue: which issue was searched,
        /// when, and whether it was found, reused for 5 seconds so repeated calls do not rescan
        /// every row.
        /// </summary>
        private static DateTime _lastGlobalIssueDeepScanUtc = DateTime.MinValue;
        private static string _lastGlobalIssueDeepScanKey = string.Empty;
        private static bool _lastGlobalIssueDeepScanHasNewIssue = false;
        /// <summary>
        /// Per-path time of the last "formula path missing" log line, letting ShouldLogMissingPath
        /// emit it at most once per 30 seconds for each path.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _missingPathLogTimestamps = new();
        /// <summary>
        /// Last default formula folder logged and when, so GetFormulaFiles repeats the auto-resolve
        /// log only when the folder changes or 12 seconds have passed.
        /// </summary>
        private static string _lastAutoResolvedPathLog = string.Empty;
        private static DateTime _lastAutoResolvedPathLogUtc = DateTime.MinValue;
        /// <summary>
        /// Single-flight semaphores of count 1 keyed by gate key, plus their last-use times; a gate
        /// that is free and idle longer than 45 seconds may be removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _analysisSingleFlightGates = new(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, DateTime> _analysisGateLastUsedUtc = new(StringComparer.Ordinal);
        private static readonly TimeSpan _analysisGateIdleTtl = TimeSpan.FromSeconds(45);
        /// <summary>
        /// Finished results keyed by stability key. A hit is served only within 4 seconds of being
        /// stored; the 20 second TTL is used just by PruneAnalysisCacheIfNeeded to pick what to
        /// drop.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AnalysisCacheEntry> _analysisCache = new(StringComparer.Ordinal);
        private static readonly TimeSpan _analysisCacheWindow = TimeSpan.FromSeconds(4);
        private static readonly TimeSpan _analysisCacheTtl = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Limits history, tracker and aggregator writes from statistical fallback runs to one per
        /// 20 seconds; formula-based runs are not throttled by it.
        /// </summary>
        private static DateTime _lastFallbackSideEffectsUtc = DateTime.MinValue;
        private static readonly TimeSpan _fallbackSideEffectsCooldown = TimeSpan.FromSeconds(20);
        /// <summary>
        /// One-slot cache of the last fallback output (key, results, aggregation, time), guarded by
        /// _statFallbackCacheLock and served for 30 seconds when the key matches.
        /// </summary>
        private static readonly object _statFallbackCacheLock = new object();
        private static string _lastStatFallbackKey = string.Empty;
        private static List<FormulaAnalysisResult> _lastStatFallbackResults;
        private static List<AggregationResult> _lastStatFallbackAggregation;
        private static DateTime _lastStatFallbackUtc = DateTime.MinValue;
        private static readonly TimeSpan _statFallbackCacheWindow = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Time of the last "No formula files" log per issue/type/endIndex/mode key, allowing that
        /// line once per 8 seconds.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _noFormulaLogTimestamps = new ConcurrentDictionary<string, DateTime>();

        // 微服务调用节流
        private static readonly SemaphoreSlim _microserviceGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The probe in PerformTrendAnalysisViaMicroservice runs one at a time and at most once per
        /// 30 seconds, whether the previous attempt succeeded or not.
        /// </summary>
        private static DateTime _lastMicroserviceAttemptUtc = DateTime.MinValue;
        private static readonly TimeSpan _microserviceCooldown = TimeSpan.FromSeconds(30);

        // 数据环境签名去重
        private static string _lastEnvironmentSignature = string.Empty;
        /// <summary>
        /// With _lastEnvironmentSignature, lets InitializeEnvironmentAsync skip its checks when
        /// issue, valid row count and MainData row count are unchanged and the last full pass ended
        /// under 2.8 seconds ago.
        /// </summary>
        private static DateTime _lastEnvironmentCheckUtc = DateTime.MinValue;

        // 复用静态HttpClient
        private static readonly HttpClient _trendHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };

        /// <summary>
        /// Soft caps: pruning starts only once the result cache or the gate map grows past 512
        /// entries, and the gate map may stay above its cap while the extra gates are busy or
        /// recent.
        /// </summary>
        private const int AnalysisCacheSoftCap = 512;
        private const int AnalysisGateSoftCap = 512;

        /// <summary>
        /// Pairs a stored result list with the UTC time it was written; the list itself stays in
        /// the cache and readers receive copies of it.
        /// </summary>
        private sealed class AnalysisCacheEntry
        {
            public required DateTime Utc { get; init; }
            public required List<FormulaAnalysisResult> Results { get; init; }
        }

        /// <summary>
        /// Aggregation from the latest run that reached the aggregation step, whatever its key; it
        /// is replaced, not merged. Cache hits return without touching it, so after a cached call
        /// it may belong to a different key.
        /// </summary>
        public List<AggregationResult> LastAggregation { get; set; } = new();

        /// <summary>
        /// Runs once, through the Lazy above; the GB2312 encoding that ParseFormulaFile uses for
        /// text formulas is available only after this registration.
        /// </summary>
        private XySmartAnalyzer() 
        {
            // 🔥 [CRITICAL] 注册代码页提供程序，解决 ASCII 编码不支持 0x80+ 字节的问题
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// 静默扫描：分析所有公式文件并返回最佳谱列表
        /// </summary>
        public async Task<List<FormulaAnalysisResult>> AnalyzeBestSchemesAsync(string folderPath, int periodCount, int minStreak = 0, double minHitRate = 0, int targetType = 0, IProgress<int> progress = null, int endIndex = -1, bool enableSideEffects = true, CancellationToken ct = default)
        {
            // A blank or placeholder folder resolves to the default formula folder, and a path
            // that is neither file nor folder yields an empty list, which sends
            // AnalyzeSchemesAsync down its statistical fallback.
            var files = GetFormulaFiles(folderPath, SearchOption.AllDirectories, targetType);
            return await AnalyzeSchemesAsync(files, periodCount, minStreak, minHitRate, targetType, 0, progress, endIndex, enableSideEffects, ct);
        }

        /// <summary>
        /// 按板块扫描最佳公式：sectionType 0=特肖 1=平肖 2=平尾（codeCount 与之对应）；得分低于 minScore 的剔除，保留前 topResults 条。
        /// useHistoricalValidation 时以更长的历史窗口（100 期，默认 50 期）验证；endIndex 大于 0 为回测截点，此时不回写历史、追踪器和聚合器。
        /// </summary>
        public async Task<List<FormulaAnalysisResult>> AnalyzeBestSchemesAsync(string folderPath, int topResults, int sectionType, double minScore, int codeCount, int endIndex = -1, CancellationToken ct = default, bool useHistoricalValidation = false)
        {
            int periodCount = useHistoricalValidation ? 100 : 50;
            // 0 is the AI judgment's live run: like -1 it cuts nothing (the inner scan cuts at any index from 0).
            var results = await AnalyzeBestSchemesAsync(folderPath, periodCount, 0, 0, sectionType, null, endIndex > 0 ? endIndex : -1, endIndex <= 0, ct);
            // Rejected formulas carry Score -10000, so any minScore above that removes them; e.g.
            // minScore 0 keeps formulas scored at zero or more before taking the best topResults.
            // Equal scores keep scan order because OrderByDescending is stable.
            return results.Where(r => r.Score >= minScore).OrderByDescending(r => r.Score).Take(topResults).ToList();
        }

        /// <summary>
        /// [V6.0 核心夜校] 并行分析公式文件并计算精英指标
        /// </summary>
        public async Task<List<FormulaAnalysisResult>> AnalyzeSchemesAsync(List<string> files, int periodCount, int minStreak = 0, double minHitRate = 0, int targetType = 0, int analysisMode = 0, IProgress<int> progress = null, int endIndex = -1, bool enableSideEffects = true, CancellationToken ct = default)
        {
            // A null list counts as empty, which selects the STAT keys below and the statistical
            // fallback.
            var formulaFiles = files ?? new List<string>();

            string issueMarker = GlobalDataManager.LatestKnownIssueNumber ?? string.Empty;
            int dataCount = XyCalculator.Instance.GetInternalData()?.Count ?? 0;
            int validDataCount = XyCalculator.Instance.GetInternalData()?.Count(d => d.m_nValid == 1) ?? 0;
            int mainRows = GlobalDataManager.MainData?.Rows.Count ?? 0;
            int formulaCount = formulaFiles.Count;

            string formulaMarker = string.Empty;
            if (formulaCount > 0)
            {
                // Only the first and last file names enter the marker, so two lists with the same
                // ends and count share keys; e.g. [a.xyk, b.xyk, c.xyk] gives "a.xyk|c.xyk" with
                // C3.
                formulaMarker = Path.GetFileName(formulaFiles[0]) + "|" + Path.GetFileName(formulaFiles[formulaCount - 1]);
            }

            // Without formulas the key drops the streak and hit-rate limits, which the fallback
            // ignores, and uses the valid row count; with formulas it uses total rows and MainData
            // rows, so growth in either source gives a new key.
            string stabilityKey = formulaCount == 0
                ? $"STAT|{issueMarker}|LV{validDataCount}|T{targetType}|P{periodCount}|E{endIndex}|M{analysisMode}"
                : $"{issueMarker}|L{dataCount}|G{mainRows}|F{formulaMarker}|C{formulaCount}|P{periodCount}|S{minStreak}|H{minHitRate}|T{targetType}|M{analysisMode}|E{endIndex}";
            // The gate key is coarser than the stability key: it leaves out period count, streak
            // and hit-rate limits, so calls differing only in those run one after another but are
            // cached separately.
            string gateKey = formulaCount == 0
                ? $"GATE|STAT|{issueMarker}|LV{validDataCount}|T{targetType}|E{endIndex}|M{analysisMode}"
                : $"GATE|{issueMarker}|F{formulaMarker}|C{formulaCount}|T{targetType}|E{endIndex}|M{analysisMode}";
            // Lock-free fast path. The copy keeps callers from adding to or removing from the
            // cached list, though the result objects inside are the same instances.
            if (_analysisCache.TryGetValue(stabilityKey, out var cachedEntry) &&
                (DateTime.UtcNow - cachedEntry.Utc) < _analysisCacheWindow)
            {
                return new List<FormulaAnalysisResult>(cachedEntry.Results);
            }

            // cachedEntry is non-null only when the key was found, so this drops an expired entry
            // before recomputing.
            if (cachedEntry != null)
            {
                _analysisCache.TryRemove(stabilityKey, out _);
            }

            // Stamped before waiting so the idle sweep does not treat a gate that is about to be
            // taken as idle.
            var gate = _analysisSingleFlightGates.GetOrAdd(gateKey, _ => new SemaphoreSlim(1, 1));
            _analysisGateLastUsedUtc[gateKey] = DateTime.UtcNow;
            // If ct is cancelled while waiting, the exception leaves before the try block, so no
            // Release happens for a semaphore that was never taken.
            await gate.WaitAsync(ct);
            try
            {
                // Checked again under the gate: a caller that just held it with the same stability
                // key may have stored its result, so waiting callers reuse it instead of
                // rescanning.
                if (_analysisCache.TryGetValue(stabilityKey, out cachedEntry) &&
                    (DateTime.UtcNow - cachedEntry.Utc) < _analysisCacheWindow)
                {
                    return new List<FormulaAnalysisResult>(cachedEntry.Results);
                }

                if (cachedEntry != null)
                {
                    _analysisCache.TryRemove(stabilityKey, out _);
                }

                // The scan runs on the thread pool; the gate stays held until the task finishes
                // because the finally below runs only after this await.
                return await Task.Run(async () =>
                {
                    // Cancellation here returns an empty list that is neither cached nor used for
                    // LastAggregation.
                    if (ct.IsCancellationRequested)
                    {
                        return new List<FormulaAnalysisResult>();
                    }

                    // 🔥 [HYBRID ARCHITECTURE] 注入微服务趋势层
                    var initTask = InitializeEnvironmentAsync();
                    // The probe is started but not awaited; the scan waits only for the
                    // environment. The probe's own try/catch keeps its failures from surfacing
                    // here.
                    _ = PerformTrendAnalysisViaMicroservice();
                    await initTask;

                    // Workers add results concurrently, hence the bag and the Interlocked counter;
                    // bag order is arbitrary, so the sort below decides the ranking.
                    var eliteResults = new ConcurrentBag<FormulaAnalysisResult>();
                    int processedCount = 0;

                    // 获取数据管理器中的当前数据列表，用于实例化评估
                    var mainData = XyCalculator.Instance.GetInternalData();

                    if (formulaFiles.Count > 0 && mainData != null && mainData.Count > 0)
                    {
                        var dataForParallel = mainData; // 引用共享

                        // 动态线程配置
                        int pdegree = formulaFiles.Count > 50000 
                            ? Math.Max(1, Environment.ProcessorCount / 2) 
                            : Math.Max(1, Environment.ProcessorCount - 1);

                        // Thread count is ProcessorCount - 1 normally and half the cores above
                        // 50000 files, at least 1 either way; e.g. 8 cores give 7 or 4. Cancelling
                        // ct ends the loop with an OperationCanceledException that propagates
                        // after the gate is released.
                        Parallel.For(0, formulaFiles.Count, new ParallelOptions { MaxDegreeOfParallelism = pdegree, CancellationToken = ct }, i =>
                        {
                            if (ct.IsCancellationRequested) return;

                            // Every 500th index gives up the rest of its time slice to other ready
                            // threads.
                            if (i % 500 == 0) Thread.Yield();

                            // 使用局部变量避免闭包问题
                            var currentFile = formulaFiles[i];

                            // A file whose evaluation throws is dropped without a log line from
                            // here and still counts toward progress.
                            try
                            {
                                // 传入预取数据进行高频评估
                                var result = AnalyzeFile_V3(currentFile, periodCount, targetType, analysisMode, endIndex, minStreak, (int)minHitRate, dataForParallel);
                                // A file result is kept only if its trailing hit streak reaches
                                // minStreak and its hit percentage reaches minHitRate; with both
                                // at 0 every non-null result passes, including rejected ones
                                // scored -10000.
                                if (result != null && result.CurLianRight >= minStreak && result.HitRate >= minHitRate)
                                {
                                    eliteResults.Add(result);
                                }
                            }
                            catch (Exception)
                            {
                                // 静默处理单个文件的分析失败
                            }
                            finally
                            {
                                // 🛡️ [TRACK FIX] 确保无论成功失败，都更新完整的进度
                                int count = Interlocked.Increment(ref processedCount);
                                // Progress is reported every 100 files and on the last; e.g. 250
                                // files report 40, 80 and 100. Reports come from worker threads,
                                // so they may arrive out of order.
                                if (count % 100 == 0 || count == formulaFiles.Count)
                                {
                                    progress?.Report((int)((double)count / formulaFiles.Count * 100));
                                }
                            }
                        });
                    }
                    else
                    {
                        // 🔥 [404FALLBACK] 当没有公式文件或数据无效时，使用统计回退
                        DateTime nowUtc = DateTime.UtcNow;
                        // The key uses the global issue rather than the stability key, so fallback
                        // runs for the same issue, type, endIndex and mode share the 8 second log
                        // throttle.
                        string noFormulaKey = $"{GlobalDataManager.LatestKnownIssueNumber}|T{targetType}|E{endIndex}|M{analysisMode}";
                        if (enableSideEffects)
                        {
                            bool canLog = !_noFormulaLogTimestamps.TryGetValue(noFormulaKey, out DateTime lastNoFormulaLogUtc) ||
                                          (nowUtc - lastNoFormulaLogUtc) > TimeSpan.FromSeconds(8);
                            if (canLog)
                            {
                                _noFormulaLogTimestamps[noFormulaKey] = nowUtc;
                                LogHelper.LogInfo("[SmartAnalyzer] No formula files found. Triggering statistical fallback...");
                            }
                        }
                        // The fallback has no per-file work, so progress jumps once to 50.
                        progress?.Report(50);
                    }

                    // 3. 筛选精英：取符合条件的最强公式 (取前 100)
                    var orderedElites = eliteResults.OrderByDescending(x => x.Score).ThenByDescending(x => x.RankScore).ThenBy(x => x.FileName)
                                                    .Take(100).ToList();

                    // 创建副本，供回退结果追加与后续汇总使用
                    var unsortedElites = new List<FormulaAnalysisResult>(orderedElites);

                    // 4. 聚合决策
                    bool useStatisticalFallback = orderedElites.Count == 0;
                    // orderedElites holds at most 100 results ranked by Score, then RankScore,
                    // both descending, then file name, so equal scores sort the same way on every
                    // run; an empty list selects the statistical fallback.
                    if (orderedElites.Count > 0)
                    {
                        // Groups the elites by predicted value; see PerformEliteAggregation.
                        LastAggregation = PerformEliteAggregation(orderedElites);
                    }
                    else
                    {
                        // Recomputed after InitializeEnvironmentAsync, which may have reloaded
                        // data, so the fallback key reflects the rows the fallback reads; it
                        // counts only rows with m_nValid 1.
                        int dataCount = XyCalculator.Instance.GetInternalData()?.Count(d => d.m_nValid == 1) ?? 0;
                        string issueMarker = GlobalDataManager.LatestKnownIssueNumber ?? string.Empty;
                        string statCacheKey = $"STATCACHE|{issueMarker}|V{dataCount}|T{targetType}|P{periodCount}|E{endIndex}|M{analysisMode}";

                        // A fallback of the same key stored in the last 30 seconds is returned as
                        // is. This return skips the side effects, the CardHitTracker filter and
                        // the analysis cache write below.
                        lock (_statFallbackCacheLock)
                        {
                            if (!string.IsNullOrEmpty(_lastStatFallbackKey) &&
                                _lastStatFallbackKey == statCacheKey &&
                                _lastStatFallbackResults != null &&
                                _lastStatFallbackAggregation != null &&
                                (DateTime.UtcNow - _lastStatFallbackUtc) < _statFallbackCacheWindow)
                            {
                                this.LastAggregation = new List<AggregationResult>(_lastStatFallbackAggregation);
                                return new List<FormulaAnalysisResult>(_lastStatFallbackResults);
                            }
                        }

                        // [FIX] 如果没有公式，使用大数据统计回退汇总 (解决 LastAggregation 始终为空的问题)
                        this.LastAggregation = GetStatisticalZodiacAggregation(targetType, endIndex);
                        // GetStatisticalZodiacAggregation counts up to 50 rows ending at endIndex;
                        // an empty result is logged as a warning and replaced by the defaults
                        // below.
                        LogHelper.LogInfo($"[SmartAnalyzer] Generated {LastAggregation.Count} statistical aggregation results (Fallback Mode).");
                        if (LastAggregation.Count == 0) {
                            LogHelper.LogWarning("[SmartAnalyzer] Statistical fallback returned ZERO results. Environment might be corrupt.");
                        }

                        // 生成代码回退公式 Result 供 Tracker 和 Dialog 显示 (闭环生命周期)
                        var topSpecials = LastAggregation.Take(5).ToList();
                        // With no statistics, the first five entries of the fixed zodiac list get
                        // a flat score of 50, so the fallback still yields five results.
                        if (topSpecials.Count == 0)
                        {
                            var defaults = new[] { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" }.Take(5);
                            foreach (var z in defaults)
                            {
                                int zId = XyAttributeCalculator.GetZodiacId(z);
                                topSpecials.Add(new AggregationResult { ZodiacId = zId, ZodiacName = z, Score = 50 });
                            }
                        }

                        // Each of up to five top aggregations becomes one result. Its counters are
                        // fixed (50 checks, streak 1, 3 hits in 10) rather than measured, and
                        // AuditStatus 1 qualifies it for the aggregator push below.
                        foreach(var kv in topSpecials)
                        {
                            var virtualRes = new FormulaAnalysisResult 
                            { 
                                FormulaName = "系统兜底大数据统计",
                                FileName = "StatisticalFallback",
                                Score = kv.Score,
                                Hits = kv.VoteCount,
                                TotalChecks = 50,
                                CurLianRight = 1, 
                                Recent10Hits = 3,
                                AuditStatus = 1, // 免死
                                IsBlocked = false,
                                NextPrediction = kv.ZodiacId, // 推荐生肖
                                NextPredictionStr = kv.ZodiacName,
                                NextPeriodPrediction = new PeriodPrediction { ZodiacId = kv.ZodiacId, ZodiacName = kv.ZodiacName, RawValue = kv.ZodiacId },
                                TopPredictionStrs = new List<string> { kv.ZodiacName }
                            };

                            // For 平肖 every fallback result lists the same top three zodiacs of the
                            // aggregation.
                            if (targetType == 1)
                            {
                                virtualRes.TopPredictions = LastAggregation.Take(3).Select(a => a.ZodiacId).ToList();
                                virtualRes.TopPredictionStrs = LastAggregation.Take(3).Select(a => a.ZodiacName).ToList();
                            }
                            else if (targetType == 2)
                            {
                                // 🔥 [FIX] 平尾统计汇总应使用 mod 10 定义，不能用物理生肖的尾数
                                var topTails = LastAggregation.OrderByDescending(a => a.Score).Select(a => a.ZodiacId % 10).Distinct().Take(3).ToList();
                                // For 平尾 the aggregation ids are already tails 0-9, so the modulo
                                // keeps them; e.g. ids ranked 7, 3, 0, 5 give [7, 3, 0] and 7尾,
                                // 3尾, 0尾, and every fallback result then predicts tail 7.
                                virtualRes.TopPredictions = topTails;
                                virtualRes.TopPredictionStrs = topTails.Select(t => $"{t}尾").ToList();
                                if (topTails.Any())
                                {
                                    virtualRes.NextPrediction = topTails[0];
                                    virtualRes.NextPredictionStr = $"{topTails[0]}尾";
                                }
                            }

                            // For 特码 the prediction becomes a number: the zodiac's numbers from
                            // ZodiacMappingHelper are parsed, kept within 1-49 and sorted; the
                            // smallest becomes NextPrediction and up to ten are listed as
                            // two-digit strings, e.g. 7 as 07. If none parse, NextPrediction stays
                            // the zodiac id.
                            if (targetType == 0)
                            {
                                // [FIX] 特码：提取实际点数
                                var nums = CP_ChartAnalysis.Business.Helpers.ZodiacMappingHelper.GetNumbers(kv.ZodiacName)
                                    .Where(s => int.TryParse(s, out _))
                                    .Select(s => int.Parse(s))
                                    .Where(n => n >= 1 && n <= 49)
                                    .ToList();

                                nums.Sort();
                                if (nums.Count > 0) {
                                    virtualRes.NextPrediction = nums[0]; // 虚拟用第一个作为主预测
                                    virtualRes.NextPredictionStr = kv.ZodiacName;
                                }
                                virtualRes.TopPredictions = nums.Take(10).ToList();
                                virtualRes.TopPredictionStrs = virtualRes.TopPredictions.Select(n => n.ToString("D2")).ToList();
                            }

                            unsortedElites.Add(virtualRes);
                        }
                        // Stored as copies so later changes to LastAggregation or to the returned
                        // list do not alter the cached fallback.
                        lock (_statFallbackCacheLock)
                        {
                            _lastStatFallbackKey = statCacheKey;
                            _lastStatFallbackUtc = DateTime.UtcNow;
                            _lastStatFallbackAggregation = new List<AggregationResult>(LastAggregation);
                            _lastStatFallbackResults = new List<FormulaAnalysisResult>(unsortedElites);
                        }
                    }

                    // 5. 兜底同步（防覆盖保护：统计回退模式优先保留新鲜统计结果，避免被旧公式文件延迟冲掉）
                    bool allowFallbackSideEffects = enableSideEffects &&
                                                    (!useStatisticalFallback ||
                                                     (DateTime.UtcNow - _lastFallbackSideEffectsUtc) > _fallbackSideEffectsCooldown);
                    // Side effects never run when enableSideEffects is false, as in backtests;
                    // formula results run them every time, fallback results at most once per 20
                    // seconds.
                    if (allowFallbackSideEffects)
                    {
                        // Only fallback runs advance the cooldown timestamp, so formula runs do
                        // not delay the next fallback write.
                        _lastFallbackSideEffectsUtc = useStatisticalFallback ? DateTime.UtcNow : _lastFallbackSideEffectsUtc;

                        // Each side effect has its own try/catch, so a failed history backfill
                        // does not stop the tracker update or the aggregator push; the order is
                        // history, tracker, aggregator.
                        try 
                        {
                            var results = unsortedElites;

                            // 🔥 [NEW] 回填历史到JSON系统
                            PredictionHistoryService.Instance.BackfillHistory(results);
                            LogHelper.LogInfo($"[SmartAnalyzer] 已回填{results.Count}个公式的历史记录到JSON");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogError($"[SmartAnalyzer] 回填历史失败: {ex.Message}");
                        }

                        try
                        {
                            // The tracker gets all results, fallback ones included, tagged with
                            // the current global issue.
                            var latestIssue = GlobalDataManager.LatestKnownIssueNumber ?? string.Empty;
                            CardHitTracker.Instance.BatchUpdateFromResults(unsortedElites, latestIssue);
                            LogHelper.LogInfo($"[SmartAnalyzer] 追踪器状态: {CardHitTracker.Instance.GetSummary()}");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogError($"[SmartAnalyzer] 更新追踪器失败: {ex.Message}");
                        }

                        // 推送高质量结果到推荐聚合器
                        try
                        {
                            // Only results with AuditStatus 1 are pushed; rejected (2) and testing
                            // (0) ones are left out.
                            PushToAggregator(unsortedElites.Where(r => r.AuditStatus == 1).ToList());
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogError($"[SmartAnalyzer] 推送到聚合器失败: {ex.Message}");
                        }
                    }

                    // 🔥 [S1 DOWNGRADE SUPREMACY] 排除连续未命中卡片再汇总（非破坏性，全程C#数据处理）
                    var unsortedRanked = CardHitTracker.Instance.FilterAndRank(unsortedElites);
                    // FilterAndRank runs even when side effects were skipped, and its output is
                    // what gets cached and returned; the log shows how many it dropped.
                    LogHelper.LogInfo($"[SmartAnalyzer] 原始:{unsortedElites.Count} -> 排除后:{unsortedRanked.Count} (排除:{unsortedElites.Count - unsortedRanked.Count}张连续未命中卡片)");
                    var result = unsortedRanked;

                    // 缓存本次分析结果，减少 UI 滑动导致的短期抖动
                    PruneAnalysisCacheIfNeeded();
                    // Pruning happens before the insert, so the cache can briefly hold one entry
                    // over its cap. The stored list is FilterAndRank's; callers get a copy.
                    _analysisCache[stabilityKey] = new AnalysisCacheEntry
                    {
                        Utc = DateTime.UtcNow,
                        Results = result
                    };

                    // 返回结果副本
                    return new List<FormulaAnalysisResult>(result);
                });
            }
            finally
            {
                // Released before the bookkeeping; a gate that is free and idle past 45 seconds
                // leaves both maps, otherwise the sweep checks other gates once more than 512
                // exist.
                gate.Release();
                _analysisGateLastUsedUtc[gateKey] = DateTime.UtcNow;
                if (gate.CurrentCount == 1 &&
                    _analysisGateLastUsedUtc.TryGetValue(gateKey, out var lastUsedUtc) &&
                    (DateTime.UtcNow - lastUsedUtc) > _analysisGateIdleTtl)
                {
                    _analysisSingleFlightGates.TryRemove(gateKey, out _);
                    _analysisGateLastUsedUtc.TryRemove(gateKey, out _);
                }
                else
                {
                    PruneIdleAnalysisGatesIfNeeded();
                }
            }
        }

        /// <summary>
        /// Does nothing up to 512 entries. Above that it first removes entries older than 20
        /// seconds, then the oldest remaining until 512 are left; e.g. 530 entries with 10 expired
        /// lose those 10 and then the 8 oldest. Removing while enumerating a ConcurrentDictionary
        /// is allowed.
        /// </summary>
        private static void PruneAnalysisCacheIfNeeded()
        {
            if (_analysisCache.Count <= AnalysisCacheSoftCap)
            {
                return;
            }

            var expireCutoff = DateTime.UtcNow - _analysisCacheTtl;
            foreach (var kv in _analysisCache)
            {
                if (kv.Value.Utc < expireCutoff)
                {
                    _analysisCache.TryRemove(kv.Key, out _);
                }
            }

            if (_analysisCache.Count <= AnalysisCacheSoftCap)
            {
                return;
            }

            var removeCount = _analysisCache.Count - AnalysisCacheSoftCap;
            if (removeCount <= 0)
            {
                return;
            }

            foreach (var kv in _analysisCache.OrderBy(kv => kv.Value.Utc).Take(removeCount))
            {
                _analysisCache.TryRemove(kv.Key, out _);
            }
        }

        /// <summary>
        /// Does nothing up to 512 gates. Above that it removes only gates idle for 45 seconds and
        /// currently free (CurrentCount 1); busy or recent ones stay, so the count may remain above
        /// the cap.
        /// </summary>
        private static void PruneIdleAnalysisGatesIfNeeded()
        {
            if (_analysisSingleFlightGates.Count <= AnalysisGateSoftCap)
            {
                return;
            }

            var cutoff = DateTime.UtcNow - _analysisGateIdleTtl;
            foreach (var kv in _analysisGateLastUsedUtc)
            {
                if (kv.Value >= cutoff)
                {
                    continue;
                }

                if (_analysisSingleFlightGates.TryGetValue(kv.Key, out var gate) && gate.CurrentCount == 1)
                {
                    _analysisSingleFlightGates.TryRemove(kv.Key, out _);
                    _analysisGateLastUsedUtc.TryRemove(kv.Key, out _);
                }
            }
        }
        /// <summary>
        /// [V4.0 AI 升级] 执行微服务趋势分析预调用
        /// </summary>
        private async Task PerformTrendAnalysisViaMicroservice()
        {
            // 仅允许单个微服务预调用
            await _microserviceGate.WaitAsync();
            // The attempt time is set before the request, so a failed or timed-out probe also
            // blocks new probes for 30 seconds; callers arriving meanwhile wait on the gate and
            // then return without calling.
            try
            {
                var now = DateTime.UtcNow;
                if (now - _lastMicroserviceAttemptUtc < _microserviceCooldown)
                {
                    return;
                }
                _lastMicroserviceAttemptUtc = now;

                try
                {
                    // Posts an empty JSON object to the indicators endpoint under the shared
                    // client's 2 second timeout; a success status only writes a log line, and
                    // every exception is swallowed.
                    var testContent = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");
                    var indicatorsResponse = await _trendHttpClient.PostAsync(CP_ChartAnalysis.Business.Services.ConfigService.Instance.TrendServiceBaseUrl + "/api/financialanalysis/indicators", testContent);
                    if (indicatorsResponse.IsSuccessStatusCode)
                    {
                        LogHelper.LogInfo("[SystemMatch] 微服务连接成功：高性能计算节点在线");
                    }
                }
                catch
                {
                    // 静默失败，使用C#分析
                }
            }
            finally
            {
                _microserviceGate.Release();
            }
        }
        /// <summary>
        /// Prepares XyCalculator's data before a scan, one caller at a time. It compares local data
        /// with MainData and the global issue, decides whether to reload, applies cooldowns to
        /// reloads, retries while the data is empty, and records a signature so calls within 2.8
        /// seconds with the same state skip the checks.
        /// </summary>
        private async Task InitializeEnvironmentAsync()
        {
            await _environmentInitGate.WaitAsync();
            try
            {
                // Runs on every call, before the signature short-cut.
                ZodiacCalculationService.Instance.Initialize();
                var data = XyCalculator.Instance.GetInternalData();
                int count = data?.Count ?? 0;
                int validDataCount = data?.Count(d => d.m_nValid == 1) ?? 0;
                int mainRowCount = CP_ChartAnalysis.Data.GlobalDataManager.MainData?.Rows.Count ?? 0;
                string latestIssue = CP_ChartAnalysis.Data.GlobalDataManager.LatestKnownIssueNumber ?? string.Empty;
                // e.g. latest issue A with 120 valid rows and 121 MainData rows gives
                // "A|V120|G121".
                string environmentSignature = $"{latestIssue}|V{validDataCount}|G{mainRowCount}";

                // 环境签名连续命中直接跳过重复准备
                if (_lastEnvironmentSignature == environmentSignature &&
                    (DateTime.UtcNow - _lastEnvironmentCheckUtc) < TimeSpan.FromMilliseconds(2800))
                {
                    return;
                }

                // 如果本地有效数据明显少于主数据(>3条)，或本地为空，则强制重载。
                bool shouldForceReload = validDataCount + 3 < mainRowCount || validDataCount == 0;

                // 🔥 [GRACE PERIOD FIX + SELF-HEALING]  增加滞后容忍度：如果全局最新期已经在 MainData 中存在，则判定为本地只是暂未刷新，需二次确认后才重载；
                // 如果全局最新期在 MainData 中不存在 (可能是同步滞后)，则等待数据同步。

                // [ARCHITECT-FIX] 连续快贴不等于后端卡死。
                // 对同一期号(issue)做去抖记录，避免误把"刚重载后尚未自然推进期号"的间歇视为失败。
                if (validDataCount > 0)
                {
                    // A reload is forced when local valid rows trail MainData by more than 3 or
                    // are zero; e.g. 100 valid rows reload against 104 but not against 103. This
                    // check cancels that when the newest valid local issue equals the global one,
                    // case ignored, whatever the row counts.
                    var lastDataRow = data?.LastOrDefault(d => d.m_nValid == 1);
                    string localLatestIssue = lastDataRow?.m_nQihao ?? string.Empty;
                    string globalLatestIssue = CP_ChartAnalysis.Data.GlobalDataManager.LatestKnownIssueNumber ?? string.Empty;

                    // 快速判断：如果本地与全局最新一致，直接跳过深度验证
                    if (!string.IsNullOrEmpty(localLatestIssue) &&
                        !string.IsNullOrEmpty(globalLatestIssue) &&
                        string.Equals(localLatestIssue, globalLatestIssue, StringComparison.OrdinalIgnoreCase))
                    {
                        shouldForceReload = false; // 优化：已一致，跳过深度检查
                    }
                }

                // Lag check, reached only when no reload is pending; the issue strings are
                // compared case-sensitively here, unlike the check above.
                if (!shouldForceReload && validDataCount > 0)
                {
                    var lastDataRow = data?.LastOrDefault(d => d.m_nValid == 1);
                    string localLatestIssue = lastDataRow?.m_nQihao ?? string.Empty;

                    string globalLatestIssue = CP_ChartAnalysis.Data.GlobalDataManager.LatestKnownIssueNumber ?? string.Empty;
                    
                    if (!string.IsNullOrEmpty(globalLatestIssue) && !string.IsNullOrEmpty(localLatestIssue) && localLatestIssue != globalLatestIssue)
                    {
                        //  Check if global issue actually exists in our current MainData (logical consistency)
                        bool existsInMainData = false;
                        if (CP_ChartAnalysis.Data.GlobalDataManager.MainData != null)
                        {
                            var mainTable = CP_ChartAnalysis.Data.GlobalDataManager.MainData;
                            if (mainTable.Rows.Count > 0)
                            {
                                // Check boundaries first for speed
                                var firstRow = mainTable.Rows[0];
                                // The first and last rows are tried first, matching either with
                                // case ignored; only on a miss are all rows scanned, and that scan
                                // compares exactly.
                                var lastRow = mainTable.Rows[mainTable.Rows.Count - 1];
                                string firstQi = firstRow["displayissue"]?.ToString();
                                string lastQi = lastRow["displayissue"]?.ToString();

                                existsInMainData = string.Equals(firstQi, globalLatestIssue, StringComparison.OrdinalIgnoreCase) ||
                                                   string.Equals(lastQi, globalLatestIssue, StringComparison.OrdinalIgnoreCase);
                            }

                            // If not at boundaries, do full scan (less common)
                            if (!existsInMainData) {
                                // A full scan for the same issue done within the last 5 seconds is
                                // reused.
                                if (_lastGlobalIssueDeepScanKey == globalLatestIssue &&
                                    (DateTime.UtcNow - _lastGlobalIssueDeepScanUtc) < TimeSpan.FromSeconds(5))
                                {
                                    existsInMainData = _lastGlobalIssueDeepScanHasNewIssue;
                                }
                                else
                                {
                                    bool foundDeep = false;
                                    foreach (System.Data.DataRow r in CP_ChartAnalysis.Data.GlobalDataManager.MainData.Rows) {
                                        if (r["displayissue"]?.ToString() == globalLatestIssue) { foundDeep = true; break; }
                                    }
                                    _lastGlobalIssueDeepScanKey = globalLatestIssue;
                                    _lastGlobalIssueDeepScanUtc = DateTime.UtcNow;
                                    _lastGlobalIssueDeepScanHasNewIssue = foundDeep;
                                    existsInMainData = foundDeep;
                                }
                            }
                        }

                        // Prefixes are the text before the first dash. With equal prefixes, an
                        // issue present in MainData counts as lag and goes through two-step
                        // confirmation, while one absent from MainData only logs and waits;
                        // different prefixes change nothing.
                        string localPrefix = ExtractIssuePrefix(localLatestIssue);
                        string globalPrefix = ExtractIssuePrefix(globalLatestIssue);

                        bool isSameYear = string.Equals(localPrefix, globalPrefix, StringComparison.OrdinalIgnoreCase);
                        
                        // 如果全局已经存在于Data里 => 滞后 (Lagging)
                        // 如果全局不存在于Data里，但同年 => 可能是数据源未刷新 (Stale Source)，或者是正常的等待期
                        if (isSameYear && existsInMainData)
                        {
                            // 二次确认门: 第一次只记录,第二次同键再确认后才触发重载
                            string lagKey = $"{localPrefix}|{localLatestIssue}|{globalLatestIssue}";
                            var now = DateTime.UtcNow;
                            // Confirms only when the previous sighting had the same key and was
                            // more than 2 seconds ago; every call overwrites key and time, so
                            // sightings closer than 2 seconds keep postponing the confirmation.
                            bool secondHit = string.Equals(_lastLagConfirmKey, lagKey, StringComparison.OrdinalIgnoreCase) &&
                                             (now - _lastLagConfirmUtc) > TimeSpan.FromSeconds(2);

                            _lastLagConfirmKey = lagKey;
                            _lastLagConfirmUtc = now;

                            if (secondHit)
                            {
                                shouldForceReload = true; // 升级判定: ZuheFenxi/HomeControl 数据以 MainData 为准

                                LogHelper.LogInfo($"[SmartAnalyzer] 数据期号滞后二次确认 (Local:{localLatestIssue} vs Global:{globalLatestIssue})，触发强刷...");
                            }
                            else
                            {
                                LogHelper.LogInfo($"[SmartAnalyzer] 数据期号滞后首次命中，等待二次确认 (Local:{localLatestIssue} vs Global:{globalLatestIssue})");
                            }
                        }
                        else if (isSameYear && !existsInMainData)
                        {
                            // 默认不强制重载，依赖后端刷新。
                             if ((DateTime.UtcNow - _lastEnvironmentCheckUtc).TotalSeconds > 10) // 10秒内只打一次日志
                                LogHelper.LogInfo($"[SmartAnalyzer] GlobalIssue({globalLatestIssue}) is ahead of Local({localLatestIssue}), but MainData is not yet updated. Waiting for data sync...");
                        }
                    }
                }

                if (shouldForceReload)
                {
                    var timeSinceLastReload = DateTime.UtcNow - _lastForcedReloadUtc;
                    int envReloadCooldownSeconds = ConfigService.Instance.SmartAnalyzerReloadCooldownSeconds;
                    // The configured cooldown is clamped to 1-10 seconds and raised to 10 when
                    // local and MainData row counts differ by 40 or more; e.g. a setting of 3 with
                    // 500 rows against 450 gives 10. Here count includes rows whose m_nValid is
                    // not 1.
                    envReloadCooldownSeconds = Math.Clamp(envReloadCooldownSeconds, 1, 10);
                    var envReloadCooldown = TimeSpan.FromSeconds(envReloadCooldownSeconds);
                    if (Math.Abs(count - mainRowCount) >= 40)
                    {
                        envReloadCooldownSeconds = Math.Max(envReloadCooldownSeconds, 10);
                        envReloadCooldown = TimeSpan.FromSeconds(envReloadCooldownSeconds);
                    }

                    // Inside the cooldown nothing is reloaded, and the signature below is still
                    // recorded.
                    if (timeSinceLastReload < envReloadCooldown)
                    {
                        LogHelper.LogInfo($"[SmartAnalyzer] 触发重载熔断，跳过本次强刷 (冷却:{envReloadCooldownSeconds}s, 距上次{timeSinceLastReload.TotalMilliseconds:F0}ms)");
                    }
                    else if (Math.Abs(count - mainRowCount) <= 3 && timeSinceLastReload < TimeSpan.FromSeconds(12))
                    {
                        // Past the cooldown, a difference of at most 3 rows within 12 seconds of
                        // the last reload is still skipped; with a 5 second cooldown this covers
                        // the span from 5 to 12 seconds.
                        LogHelper.LogInfo($"[SmartAnalyzer] 检测到轻微行数抖动 ({count}->{mainRowCount})，且近期已强刷，跳过本次重载。");
                    }
                    else
                    {
                         LogHelper.LogInfo($"[SmartAnalyzer] 数据环境检测到变更 (Rows: {count}->{mainRowCount})，正在重载...");
                         // The reload time is stamped after InitDataAsync returns; if it throws,
                         // neither this stamp nor the signature below is updated.
                         await XyCalculator.Instance.InitDataAsync();
                         _lastForcedReloadUtc = DateTime.UtcNow;
                    }
                }
                else
                {
                    // Without a reload, the existing data only has its attributes ensured.
                    XyCalculator.Instance.EnsureAttributes();
                }

                // 极致稳健：如果发现核心数据为 0，等待后再次拉取（解决刚启动时的竞态）
                int retry = 0;
                // Up to three more reloads, 500 ms apart, while the data list is still empty or
                // null; after that the scan proceeds with what it has, which with no rows means
                // the fallback.
                while ((XyCalculator.Instance.GetInternalData()?.Count ?? 0) == 0 && retry < 3)
                {
                    await Task.Delay(500);
                    await XyCalculator.Instance.InitDataAsync();
                    retry++;
                }

                // Computed after any reload so the next call compares against the post-reload
                // state; the timestamp starts the 2.8 second skip window.
                validDataCount = XyCalculator.Instance.GetInternalData()?.Count(d => d.m_nValid == 1) ?? 0;
                _lastEnvironmentSignature = $"{CP_ChartAnalysis.Data.GlobalDataManager.LatestKnownIssueNumber ?? string.Empty}|V{validDataCount}|G{CP_ChartAnalysis.Data.GlobalDataManager.MainData?.Rows.Count ?? 0}";
                _lastEnvironmentCheckUtc = DateTime.UtcNow;
            }
            finally
            {
                _environmentInitGate.Release();
            }
        }

        /// <summary>
        /// Returns the trimmed text before the first dash; null or blank gives empty, and no dash
        /// or a leading dash gives the whole trimmed string; e.g. "A1-07" gives "A1".
        /// </summary>
        private static string ExtractIssuePrefix(string issue)
        {
            if (string.IsNullOrWhiteSpace(issue))
            {
                return string.Empty;
            }

            int dashIdx = issue.IndexOf('-');
            if (dashIdx <= 0)
            {
                return issue.Trim();
            }

            return issue.Substring(0, dashIdx).Trim();
        }

        /// <summary>
        /// Returns the best formula of one file, or null when the file yields no formulas. Parsed
        /// lists are cached per path with the file's UTC write time, so an edited file is parsed
        /// again; an empty parse is not stored here.
        /// </summary>
        private FormulaAnalysisResult AnalyzeFile_V3(string filePath, int periodCount, int targetType, int analysisMode, int endIndex = -1, int minStreak = 0, int minHitRate = 0, List<Tx50Data> sharedDataList = null)
        {
            // 1. 获取公式谱 (带缓存逻辑 - LastWriteTime invalidation)
            var lastModified = File.GetLastWriteTimeUtc(filePath);
            List<ZuheGongshiTiaoxuan> criteriaList;
            
            if (_formulaCache.TryGetValue(filePath, out var cached) && cached.lastModified == lastModified)
            {
                criteriaList = cached.criteria;
            }
            else
            {
                criteriaList = ParseFormulaFile(filePath);
                if (criteriaList == null || criteriaList.Count == 0) return null;

                _formulaCache[filePath] = (lastModified, criteriaList);
            }
            
            return AnalyzeFormulasInternal(criteriaList, filePath, periodCount, targetType, analysisMode, endIndex, minStreak, minHitRate, sharedDataList);
        }

        private FormulaAnalysisResult AnalyzeFormulasInternal(List<ZuheGongshiTiaoxuan> criteriaList, string filePath, int periodCount, int targetType, int analysisMode, int endIndex, int minStreak, int minHitRate, List<Tx50Data> sharedDataList)
        {
            // A file with more than 200000 formulas is evaluated only for its first 200000.
            if (criteriaList.Count > 200000) criteriaList = criteriaList.Take(200000).ToList(); // 安全阈值提升至 20w

            // 聚合统计变量
            FormulaAnalysisResult bestOverall = null;
            
            // 统计投票池 (用于公式的 NextPrediction)
            var votePool = new Dictionary<int, double>();
            var nameMap = new Dictionary<int, string>();
            int debugCount = 0;

            // Each formula is backtested; blocked ones and ones whose trailing misses reach 48
            // (特码) or 5 (others) neither vote nor compete for best.
            foreach (var criteria in criteriaList)
            {
                var result = EvaluateFormula_V3(criteria, periodCount, targetType, analysisMode, filePath, endIndex, sharedDataList);
                if (result == null) continue;
                if (result.IsBlocked) continue; // Advanced: Skip blocked formulas
                
                // 🔥 [CRITICAL FIX] 实时决策前置检查：连错达到阈值的公式不参与投票
                int rankingRedemptionLimit = targetType == 0 ? 48 : 5; 
                if (result.CurLianWrong >= rankingRedemptionLimit) continue;

                // 1. 统计原始预测票 (zodiac ids start at 1; 平尾 tails, named "N尾", at 0)
                if (result.NextPrediction > 0 || result.NextPredictionStr == "0尾")
                {
                    // Vote weight grows with the trailing streak and hit rate; e.g. streak 2 at
                    // 40% gives (2+1) × (0.40+0.01) = 1.23, and no streak at 0% still adds 0.01.
                    // The first label seen for a value names it.
                    double weight = (result.CurLianRight + 1) * (result.HitRate / 100.0 + 0.01); 
                    if (!votePool.ContainsKey(result.NextPrediction))
                    {
                        votePool[result.NextPrediction] = 0;
                        nameMap[result.NextPrediction] = result.NextPredictionStr ?? "";
                    }
                    votePool[result.NextPrediction] += weight;
                }
                // debugCount is local, so one line is logged per file, for its first formula with
                // at least one check.
                if (debugCount < 1 && result.TotalChecks > 0)
                {
                    LogHelper.LogInfo($"[EvalDebug] Formula: {result.FormulaName}, Score: {result.Score}, Hits: {result.Hits}/{result.TotalChecks} ({result.HitRate:F1}%), Next: {result.NextPredictionStr}");
                    debugCount++;
                }

                // 2. 每日优胜决斗 (基于最新期的表现)
                bool isGlobalBest = false;
                // The best formula is chosen by trailing streak, then hits in the last 10, then
                // Score; on a full tie the earlier formula stays.
                if (bestOverall == null) isGlobalBest = true;
                else if (result.CurLianRight > bestOverall.CurLianRight) isGlobalBest = true;
                else if (result.CurLianRight == bestOverall.CurLianRight)
                {
                    if (result.Recent10Hits > bestOverall.Recent10Hits) isGlobalBest = true;
                    else if (result.Recent10Hits == bestOverall.Recent10Hits && result.Score > bestOverall.Score) isGlobalBest = true;
                }

                if (isGlobalBest)
                {
                    bestOverall = result;
                    _ = result.Score;
                }
            }

            // 3. 赋予最佳公式 [BF] 模式的推荐权利 (4组推荐)
            if (bestOverall != null && votePool.Count > 0)
            {
                // The best formula's own prediction is replaced by the file's four
                // highest-weighted votes, the top one becoming NextPrediction; with an empty vote
                // pool it keeps its own.
                var top4 = votePool.OrderByDescending(kv => kv.Value).Take(4).ToList();
                bestOverall.TopPredictions = top4.Select(kv => kv.Key).ToList();
                bestOverall.TopPredictionStrs = top4.Select(kv => nameMap.TryGetValue(kv.Key, out var n) ? (n ?? kv.Key.ToString()) : kv.Key.ToString()).ToList();
                
                if (bestOverall.TopPredictions.Count > 0)
                {
                    bestOverall.NextPrediction = bestOverall.TopPredictions[0];
                    bestOverall.NextPredictionStr = bestOverall.TopPredictionStrs[0];
                }
            }

            return bestOverall;
        }
        /// <summary>
        /// Backtests one formula over up to periodCount draws ending at endIndex and scores it. For
        /// each tested row the formula value is computed from that row and compared with the next
        /// drawn row; hits and streaks are counted, then audit status, Score, stability, RankScore
        /// and popularity are set, and the value from the last valid row becomes the next-period
        /// prediction.
        /// </summary>
        private FormulaAnalysisResult EvaluateFormula_V3(ZuheGongshiTiaoxuan criteria, int periodCount, int targetType, int analysisMode, string filePath, int endIndex = -1, List<Tx50Data> sharedDataList = null)
        {
            // 使用预取的共享数据以提升推演实例化的速度和线程安全
            var dataList = sharedDataList ?? XyCalculator.Instance.GetInternalData();
            // Empty data gives a result with Score 0 rather than null, so the caller still treats
            // it as a candidate.
            if (dataList == null || dataList.Count == 0) return new FormulaAnalysisResult { Score = 0 };

            // The window ends at the newest drawn row.
            int dataCount = XyCalculator.DrawnRowCount(dataList);

            // 检查是否需要反转处理 (脚本通常假设正序)
            bool isReversed = true;
            if (dataCount > 1)
            {
                // Issue numbers are compared as strings: first below the newest drawn means
                // oldest-first. A single row counts as oldest-first.
                isReversed = string.Compare(dataList[0].m_nQihao, dataList[dataCount - 1].m_nQihao) < 0;
            }

            // 🔥 安全截断边界：防止数组异常
            int safeEnd = (endIndex >= 0 && endIndex < dataCount) ? endIndex + 1 : dataCount;
            // safeEnd is one past endIndex when endIndex lies inside the drawn rows, otherwise the
            // drawn row count; e.g. endIndex 99 over 200 rows gives 100, and -1 gives 200. Fewer
            // than 5 rows yield a zero-score result.
            if (safeEnd < 5) return new FormulaAnalysisResult { Score = 0 };
            
            // One row is kept back for the first prediction, so at most safeEnd - 1 draws are
            // tested; e.g. periodCount 50 with safeEnd 30 tests 29.
            int testCount = Math.Min(periodCount, safeEnd - 1);

            var result = new FormulaAnalysisResult
            {
                FileName = Path.GetFileName(filePath),
                FullFilePath = filePath,
                InternalCriteria = criteria,
                FormulaName = $"{criteria.m_nCount}项组合",
                TotalChecks = 0,
                Hits = 0
            };

            var recentHits = new List<PeriodPrediction>();
            int currentConsecutive = 0;
            int maxConsecutive = 0;
            int currentMiss = 0;

            // 启动前打印第一行公式内容用于调试
            lock (_debugLogLock)
            {
                if (!_debuggedKeys.Contains("EvalDebug"))
                {
                    _debuggedKeys.Add("EvalDebug");
                    LogHelper.LogInfo($"[EvalDebug] Tracing first formula: {criteria.m_nItem.Length} items from {Path.GetFileName(filePath)}");
                }
            }

            // 🔥 严格的索引边界检查辅助函数
            bool IsValidIndex(int idx) => idx >= 0 && idx < safeEnd;

            // 核心回测循环
            int startIndex, endSlot, step;
            // Oldest-first data tests rows safeEnd - testCount - 1 to safeEnd - 2 against the row
            // after each; e.g. safeEnd 100 and testCount 50 test rows 49..98 against 50..99.
            // Newest-first data runs from row testCount down to 1 against the row before each.
            // Either way recentHits ends with the newest draw.
            if (isReversed)
            {
                // 从最早期向最近推演
                startIndex = Math.Max(0, safeEnd - testCount - 1);
                endSlot = safeEnd - 2;
                step = 1; 
            }
            else
            {
                // 倒序数据：从 testCount 向 1 推演
                startIndex = Math.Min(safeEnd - 1, testCount);
                endSlot = 1;
                step = -1;
            }

            for (int currentIndex = startIndex; step > 0 ? currentIndex <= endSlot : currentIndex >= endSlot; currentIndex += step)
            {
                // 获取下一期开奖数据用于对比
                int actualIdx = isReversed ? currentIndex + 1 : currentIndex - 1;
                // Targets outside 0..safeEnd-1 are skipped.
                if (!IsValidIndex(actualIdx)) continue;
                
                var nextData = dataList[actualIdx];
                // Rows not marked valid or without a positive m_nS1 are skipped and not counted as
                // checks.
                if (nextData.m_nValid != 1 || nextData.m_nS1 <= 0) continue;

                // 1. 实例化枷依公式
                int predValue = XyCalculator.Instance.CalculateFormulaValue(currentIndex, criteria, targetType);
                result.TotalChecks++;

                // The formula value is mapped to a zodiac by GetSmartZodiacId and the drawn m_nS1
                // by GetZodiacOfNumber; 特肖 compares these two.
                int predZodiacId = XyAttributeCalculator.GetSmartZodiacId(predValue);
                // 🔥 [FIX] 根据唯一真相来源获取生肖
                int actualZodiacId = XyAttributeCalculator.GetZodiacOfNumber(nextData.m_nS1);
                bool isHit;
                
                // 平肖 hits when any of the first six m_nLuoQiuData numbers has the predicted
                // zodiac; rows with fewer than six numbers are skipped.
                if (targetType == 1) // 平肖 - 比较生肖
                {
                    var luoQiu = nextData.m_nLuoQiuData;
                    if (luoQiu == null || luoQiu.Length < 6) continue;
                    int[] zodiacs = new int[6];
                    for (int k = 0; k < 6; k++) zodiacs[k] = XyAttributeCalculator.GetZodiacOfNumber(luoQiu[k]);
                    isHit = zodiacs.Any(id => id == predZodiacId);
                }
                else if (targetType == 2) // [Section 19] 平尾 - 比较数字尾数 (0-9)
                {
                    var luoQiu = nextData.m_nLuoQiuData;
                    if (luoQiu == null || luoQiu.Length < 6) continue;
                    
                    // 平尾 compares last digits: e.g. a value of 37 predicts tail 7 and hits if any
                    // of the six numbers ends in 7, such as 17. From here on predZodiacId holds
                    // the tail, so recorded entries carry the tail as ZodiacId.
                    int predTail = predValue % 10; // 预测值的尾数
                    int[] tails = new int[6];
                    for (int k = 0; k < 6; k++) tails[k] = luoQiu[k] % 10; // 6个号码的尾数
                    isHit = tails.Any(t => t == predTail);
                    
                    // 平尾模式下 predZodiacId 存储为尾数
                    predZodiacId = predTail; 
                }
                else // 特肖 - 比较生肖
                {
                    // 特肖 needs a positive predicted zodiac equal to the drawn one; a value that
                    // maps to 0 or less never hits.
                    isHit = predZodiacId > 0 && predZodiacId == actualZodiacId;
                }
                    
                // After the loop currentConsecutive is the trailing hit streak and currentMiss the
                // trailing miss streak, at most one of them non-zero; e.g. hit, hit, miss, hit
                // gives streak 1, misses 0, best 2.
                if (isHit)
                {
                    result.Hits++;
                    currentConsecutive++;
                    if (currentConsecutive > maxConsecutive) maxConsecutive = currentConsecutive;
                    currentMiss = 0;
                }
                else
                {
                    currentConsecutive = 0;
                    currentMiss++;
                }

                // RawValue records the drawn m_nS1, not the formula value.
                recentHits.Add(new PeriodPrediction
                {
                    Period = nextData.m_nQihao,
                    ZodiacId = predZodiacId,
                    ZodiacName = XyAttributeCalculator.GetZodiacName(predZodiacId),
                    ZodiacEmoji = XyAttributeCalculator.GetZodiacEmoji(predZodiacId),
                    ActualZodiacId = actualZodiacId,
                    HitType = isHit ? "special" : "miss",
                    IsHit = isHit,
                    RawValue = nextData.m_nS1
                });
            }

            result.RecentHits = recentHits;
            result.CurLianRight = currentConsecutive;
            result.MaxLianRight = maxConsecutive;
            result.CurLianWrong = currentMiss;
            // Hit rate is a percentage of checks; e.g. 12 hits in 50 checks gives 24.
            result.HitRate = result.TotalChecks > 0 ? ((double)result.Hits / result.TotalChecks * 100.0) : 0;

            // 2. 统计区间表现 (用于显示和评分)
            // 仅统计有实际开奖值的记录，取后N期
            var sortedHits = recentHits
                .Where(h => h.RawValue > 0)
                .ToList();
            // Counts hits among the last 5 and last 10 entries, which are the newest draws; e.g.
            // entries ending miss, hit, hit, miss, hit give Recent5Hits 3.
            result.Recent5Hits = sortedHits.Count > 0 ? sortedHits.Skip(Math.Max(0, sortedHits.Count - 5)).Count(h => h.IsHit) : 0;
            result.Recent10Hits = sortedHits.Count > 0 ? sortedHits.Skip(Math.Max(0, sortedHits.Count - 10)).Count(h => h.IsHit) : 0;
            
            // 3. 辅助状态判定
            result.AuditStatus = 0;
            
            // V10.1 [暴力扫描模式] 仅保留极其严厉的防回撤开关 (连错达 3 期即断)
            if (targetType == 1 || targetType == 2)
            {
                // For 平肖 and 平尾 a formula passes with a trailing streak, 4 of the last 5 or 6 of
                // the last 10.
                if (result.CurLianRight > 0 || result.Recent5Hits >= 4 || result.Recent10Hits >= 6)
                {
                    result.AuditStatus = 1;
                }

                // [STAGE 3] 终极淘汰机制：防止"10期3中但一直连错"的灾难性断点
                if (result.CurLianWrong >= 3 || result.Recent10Hits < 3)
                {
                    // It is rejected regardless, with Score -10000 and status 2, on 3 or more
                    // trailing misses or fewer than 3 hits in the last 10.
                    result.Score = -10000; 
                    result.AuditStatus = 2;
                    result.SupportDescription = $"[已拒绝] 连错:{result.CurLianWrong} | 10期:{result.Recent10Hits}中";
                    result.IsBlocked = false;
                }
            }
            else // 特肖
            {
                // For 特码 any hit passes; rejection here needs 48 trailing misses and no hit at
                // all.
                if (result.Hits > 0) result.AuditStatus = 1;
                // [STAGE 3] 特码公式连续错误达到48期且无命中直接淘汰
                if (result.CurLianWrong >= 48 && result.Hits == 0) 
                {
                     result.Score = -10000;
                     result.AuditStatus = 2;
                     result.SupportDescription = $"[已拒绝] 连错:{result.CurLianWrong} | 无命中";
                     result.IsBlocked = false;
                }
            }

            // 4. [向量纠偏] 最终计算阶段 - V6 方程式
            if (result.AuditStatus != 2)
            {
                // [V6 核心数学引擎: 符合预期的AI权重参考]
                var w = ConfigService.Instance.AIWeights ?? ScoringWeights.Default;

                // --- C 部分: 综合评分 ---
                // 组合分 = C1 + C2 + C3 - C4
                
                // Score C1 & C2: 连续权重 (首列正增量)
                double scoreC1_C2 = 0;
                // For non-rejected formulas Score = 250·c·streak + 3000·h·Recent10 +
                // 1000·h·Recent5 − 300·trailing misses + HitRate/2 + C3, c and h being the
                // consecutive and hit-rate weights; e.g. streak 2, Recent10 6, Recent5 3, no
                // misses and 40% give 500c + 21000h + 20 + C3.
                scoreC1_C2 += result.CurLianRight * (w.ConsecutiveHitWeight * 250);
                // 为了让连续性真正动之有的，10期中的 Recent10 具有极强的综合穿透性
                scoreC1_C2 += result.Recent10Hits * (w.HitRateWeight * 3000);
                scoreC1_C2 += result.Recent5Hits * (w.HitRateWeight * 1000);

                // Score C3: 中期离散度惩罚 V6稳定式
                double scoreC3 = 0;
                // C3 rewards evenly spaced hits when there are at least 10 entries and 2 hits: 200
                // / (1 + min(10, gap variance / 1.5)), between about 18 and 200; e.g. hits at 0,
                // 3, 6, 9 give 200, and gaps 1 and 5 give variance 4 and about 54.5.
                if (recentHits.Count >= 10)
                {
                    var hitIndices = recentHits.Select((h, idx) => new { h.IsHit, idx }).Where(x => x.IsHit).Select(x => x.idx).ToList();
                    if (hitIndices.Count > 1)
                    {
                        var gaps = new List<int>();
                        for (int i = 1; i < hitIndices.Count; i++) gaps.Add(hitIndices[i] - hitIndices[i-1]);
                        double avgGap = gaps.Average();
                        double variance = gaps.Select(v => Math.Pow(v - avgGap, 2)).Average();
                        // C3 = 200 / (1 + min(10, variance / 1.5))
                        scoreC3 = 200.0 / (1.0 + Math.Min(10, variance / 1.5));
                    }
                }

                // Score C4: 失分惩罚机制
                double scoreC4 = result.CurLianWrong * (300); // 每期连错惩罚300

                // 综合分加总
                double currentScore = scoreC1_C2 - scoreC4;
                

                result.Score = currentScore + result.HitRate / 2.0 + scoreC3;
                result.SupportDescription = $"V6稳:{scoreC3:F0} | 连:{result.CurLianRight} | 5中{result.Recent5Hits}";

                // Status is decided again after scoring: 1 with a trailing streak or at least 3 of
                // the last 5, otherwise 0, replacing the pass status set above.
                if (result.CurLianRight > 0 || result.Recent5Hits >= 3)
                {
                    result.AuditStatus = 1;
                }
                else
                {
                    result.AuditStatus = 0; // 测试中
                }
            }

            // [v9.0 终代淘汰机制]
            // 🔥 S1降权策略: 特码连续未命中48次 (其他5次) 强制淘汰
            int eliminationThreshold = targetType == 0 ? 48 : 5;
            // Applied after scoring: 48 trailing misses for 特码 and 5 for the others reject the
            // formula whatever its hits and record why. For 平肖/平尾 the 3-miss rule already rejected
            // these; for 特码 this also rejects formulas that hit earlier.
            if (result.CurLianWrong >= eliminationThreshold)
            {
                result.AuditStatus = 2; // 强制拉黑
                result.Score = -10000; // 强行排序
                result.ExclusionReason = $"连续{result.CurLianWrong}期未命中";
            }

            // 引入稳定指数 (根据实战率波动程度衡量)
            if (recentHits.Count >= 5)
            {
                // StabilityIndex is 100 / (1 + variance of the gaps between hits), capped at 100,
                // given at least 5 entries and 2 hits; e.g. gaps 2 and 4 give variance 1 and 50.
                // Fewer than 2 hits give 30, fewer than 5 entries 50.
                var hits = recentHits.Select((h, idx) => new { h.IsHit, idx }).Where(x => x.IsHit).Select(x => x.idx).ToList();
                if (hits.Count >= 2)
                {
                    var gaps = new List<int>();
                    for (int i = 1; i < hits.Count; i++) gaps.Add(hits[i] - hits[i-1]);
                    double avgGap = gaps.Average();
                    double variance = gaps.Select(v => Math.Pow(v - avgGap, 2)).Average();
                    // 波动越小稳定度越高
                    result.StabilityIndex = Math.Min(100, (100.0 / (1.0 + variance)));
                }
                else result.StabilityIndex = 30;
            }
            else result.StabilityIndex = 50;

            // 计算排名分数 (RankScore) - 引入命中等级概念和卡片边际权重
            result.RankScore = CardHitTracker.Instance.CalculateRankScore(result);

            // 引入人气指数 (最近5期出现频率)
            result.PopularityIndex = Math.Min(100, result.Recent5Hits * 10 + (result.CurLianRight > 0 ? Math.Pow(result.CurLianRight, 1.3) * 8 : 0) + result.HitRate * 0.3);

            // 🔥 直接利用 dataList 最后一期有效数据进行末位测试
            int lastValidIndex = -1;
            // Searches downward from safeEnd - 1 for the highest-index valid row and predicts from
            // it; with no valid row it uses safeEnd - 1.
            for (int i = safeEnd - 1; i >= 0; i--) {
                if (dataList[i].m_nValid == 1) { lastValidIndex = i; break; }
            }
            int finalPredIdx = lastValidIndex >= 0 ? lastValidIndex : safeEnd - 1; // fallback

            // 5. 提取本期战术看点 (下一期指向)
            int predFinal = XyCalculator.Instance.CalculateFormulaValue(finalPredIdx, criteria, targetType);
            int nextZodiac = XyAttributeCalculator.GetSmartZodiacId(predFinal);
            string nextZodiacName = XyAttributeCalculator.GetZodiacName(nextZodiac);
            
            // [FIX] 确保顶层字段也正确填充，解决"未知"问题
            if (targetType == 2) {
                // For 平尾 the next prediction is the value's last digit, labelled like 7尾;
                // otherwise it is the mapped zodiac. Unset TopPredictions get the zodiac in every
                // case, and AnalyzeFormulasInternal may overwrite them with vote leaders.
                result.NextPrediction = predFinal % 10;
                result.NextPredictionStr = $"{predFinal % 10}尾";
            } else {
                result.NextPrediction = nextZodiac;
                result.NextPredictionStr = nextZodiacName;
            }
            if (result.TopPredictions == null || result.TopPredictions.Count == 0) {
                result.TopPredictions = new List<int> { nextZodiac };
                result.TopPredictionStrs = new List<string> { nextZodiacName };
            }

            // RawValue here is the formula value itself, unlike the backtest entries.
            result.NextPeriodPrediction = new PeriodPrediction
            {
                Period = "Next",
                ZodiacId = nextZodiac,
                ZodiacName = nextZodiacName,
                ZodiacEmoji = XyAttributeCalculator.GetZodiacEmoji(nextZodiac),
                RawValue = predFinal
            };

            return result;
        }

        /// <summary>
        /// [聚合汇总] 对精英集合进行生肖级归纳
        /// </summary>
        public List<AggregationResult> PerformEliteAggregation(List<FormulaAnalysisResult> elites)
        {
            // Null or empty input gives an empty list. Results are grouped by NextPrediction,
            // value 0 being kept only when labelled 0尾; each group takes name and emoji from its
            // first member, sums member scores including negative ones, counts members as votes,
            // and groups are sorted by that sum.
            if (elites == null || elites.Count == 0) return new List<AggregationResult>();

            // Simple voting aggregation over the FormulaAnalysisResult input.
            var finalVotes = elites
                .GroupBy(e => e.NextPrediction)
                // Zodiac ids start at 1; 平尾 tails, named "N尾" by the evaluation, at 0.
                .Where(g => g.Key > 0 || g.First().NextPredictionStr == "0尾")
                .Select(g => new AggregationResult
                {
                    ZodiacId = g.Key,
                    ZodiacName = g.First().NextPredictionStr,
                    ZodiacEmoji = g.First().NextPredictionStr.EndsWith("尾") ? string.Empty : XyAttributeCalculator.GetZodiacEmoji(g.Key),
                    SourceName = "智能核心分析",
                    // 🔥 取总和 (符合 "遍历所有公式，一种5个公式，共有两种三种，将这两种三种排列相加")
                    Score = g.Sum(e => e.Score),
                    // 🔥 投票数 (支持公式数量)
                    VoteCount = g.Count(),
                    Confidence = 0, // Will calculate below
                    SupportingEvidence = $"{g.Count()}个公式支持 (强度:{g.Sum(e => e.Score):F0})",
                    SupportingFormulas = g.OrderByDescending(f => f.Score).ToList() // 存储支持这荐号的具体公式
                })
                .OrderByDescending(r => r.Score)
                .ToList();

             // 计算置信度 (0-100): 根据得分占比计算相对权重
             // Reuse logic: (Score / TotalScore) * 100.
             var totalScore = elites.Where(e => e.Score > 0).Sum(e => e.Score);
             // Confidence is each group's share of the positive elite scores, clamped to 0-100.
             // Example: 400 out of 1000 gives 40. With no positive score, every confidence
             // stays 0.
             if (totalScore > 0)
             {
                 foreach(var res in finalVotes)
                 {
                     res.Confidence = Math.Max(0, Math.Min(100, (res.Score / totalScore) * 100));
                 }
             }
             
             // [FIX] 为每个生肖填充平特描述
             try 
             {
                 // Every aggregation gets the same description listing the first five names, or
                 // 暂无平特推荐 when there are none.
                 var topFiveNames = finalVotes.Select(r => r.ZodiacName).Take(5).ToList<string>();
                 string flatDesc = "";
                 if (topFiveNames.Count > 0)
                    flatDesc += $"[高热]: {string.Join(",", topFiveNames)}";
                    
                 if (string.IsNullOrEmpty(flatDesc)) flatDesc = "暂无平特推荐";
                 finalVotes.ForEach(r => r.FlatZodiacDescription = flatDesc);
             }
             catch (Exception ex) { LogHelper.LogError("[SmartAnalyzer] Failed to generate Flat Zodiacs: " + ex.Message); }

             return finalVotes;
        }

        /// <summary>
        /// [统计回退] 当没有公式文件时，基于大数据实时数据生成生肖汇总
        /// </summary>
        private List<AggregationResult> GetStatisticalZodiacAggregation(int targetType = -1, int endIndex = -1)
        {
            // Builds a frequency ranking from the draws when no formula qualifies: counts zodiacs,
            // or tails for 平尾, over up to 50 rows ending at endIndex and turns each non-zero count
            // into an AggregationResult.
            var data = XyCalculator.Instance.GetInternalData();
            if (data == null || data.Count < 1) return new List<AggregationResult>();

            // 🔥 [ARCHITECTURE FIX] 使用 endIndex 统计当时的象限分布
            // 这确保了"向后推演"时候的统计背景是准确的
            int safeEnd = (endIndex >= 0 && endIndex < data.Count) ? endIndex + 1 : data.Count;
            // e.g. endIndex 29 covers rows 0..29, 30 rows, and -1 over 200 rows covers 150..199;
            // invalid rows in the window are skipped, so fewer rows may count.
            int count = Math.Min(50, safeEnd); 
            int[] zodiacCounts = new int[13];
            int totalSamples = 0;

            // 统计最近50期 (相对于测试点)
            for (int i = safeEnd - count; i < safeEnd; i++)
            {
                if (data[i].m_nValid != 1) continue;

                // 特肖 counts the zodiac of m_nS1 once per row, and type -1 counts both this and the
                // 平肖 balls; totalSamples grows even when the zodiac falls outside 1-12.
                if (targetType == 0 || targetType == -1) // 特肖「基于特码」
                {
                    int zodiac = XyAttributeCalculator.GetZodiacOfNumber(data[i].m_nS1);
                    if (zodiac >= 1 && zodiac <= 12) zodiacCounts[zodiac]++;
                    totalSamples++; 
                }

                if (targetType == 1 || targetType == -1) // 平肖「基于落球」
                {
                    foreach (var ball in data[i].m_nLuoQiuData) 
                    {
                        int zodiac = XyAttributeCalculator.GetZodiacOfNumber(ball);
                        if (zodiac >= 1 && zodiac <= 12) zodiacCounts[zodiac]++;
                    }
                    // Each row adds 6 samples, whatever m_nLuoQiuData holds.
                    totalSamples += 6;
                }
                
                if (targetType == 2) // 平尾「基于落球尾数」
                {
                    foreach (var ball in data[i].m_nLuoQiuData) 
                    {
                        // 尾数 0-9
                        int tail = ball % 10;
                        // Tails go into slots 0-9 of the same array.
                        zodiacCounts[tail]++; 
                    }
                    totalSamples += 6;
                }
            }

            var votes = new List<AggregationResult>();
            // 针对平尾，复用 zodiacCounts 数组但把它当 tail 数组解释
            // 平尾时 AggregationResult.ZodiacId 存储 0-9 的尾数
            
            int max = (targetType == 2) ? 9 : 12;
            // Slots 0-9 are read for 平尾 and 1-12 otherwise; values never seen are left out, so
            // fewer than 10 or 12 entries can come back.
            int start = (targetType == 2) ? 0 : 1;

            for (int i = start; i <= max; i++)
            {
                if (zodiacCounts[i] == 0) continue;

                // Frequency is a share of all samples; Score is count × 10 and Confidence five
                // times the percentage, capped at 100; e.g. 8 of 50 samples give 16%, Score 80,
                // Confidence 80.
                double freq = (double)zodiacCounts[i] / Math.Max(1, totalSamples) * 100;
                var res = new AggregationResult
                {
                    ZodiacId = i,
                    SourceName = targetType == 2 ? "尾数历史概率" : "历史概率分析",
                    Score = zodiacCounts[i] * 10,
                    VoteCount = zodiacCounts[i],
                    Confidence = Math.Min(100, freq * 5),
                    AlgorithmVersion = "V3.0 (Statistical Fallback)"
                };
                
                if (targetType == 2)
                {
                    res.ZodiacName = $"{i}尾";
                    res.SupportingEvidence = $"近{count}期尾数{i}出现{zodiacCounts[i]}次 (频率:{freq:F1}%)";
                }
                else
                {
                    res.ZodiacName = XyAttributeCalculator.GetZodiacName(i);
                    res.ZodiacEmoji = XyAttributeCalculator.GetZodiacEmoji(i);
                    res.SupportingEvidence = $"近{count}期出现{zodiacCounts[i]}次 (频率:{freq:F1}%)";
                }
                votes.Add(res);
            }

            // Sorted by Score; equal scores keep ascending id order because the LINQ sort is
            // stable.
            var sorted = votes.OrderByDescending(r => r.Score).ToList();
            
            // [Section 12] Populate Rich Description for Ticker/Snapshot
            try {
                var topFiveNames = sorted.Take(5).Select(r => r.ZodiacName).ToList();
                string flatDesc = topFiveNames.Count > 0 ? $"[高热]: {string.Join(",", topFiveNames)}" : "暂无平特推荐";
                sorted.ForEach(r => r.FlatZodiacDescription = flatDesc);
            } catch { }

            return sorted;
        }

        /// <summary>
        /// [星链引擎 V16.0] 获取符合特定指数的公式文件路径数组
        /// </summary>
        private List<string> GetFormulaFiles(string folderPath, SearchOption searchOption, int targetType = -1)
        {
            // Collects formula files to scan. A blank path or one containing the placeholder text
            // becomes jy/批量公式 under TxDir, created if missing; an existing file path is returned
            // alone; a folder is searched, preferring a subfolder named for targetType.
            var allFiles = new List<string>();
            bool isPlaceholder = string.IsNullOrWhiteSpace(folderPath) || 
                                 folderPath.Contains("在此输入公式或数据");
            
            if (isPlaceholder)
            {
                folderPath = Path.Combine(XyCalculator.Instance.TxDir, "jy", "批量公式");
                DateTime nowUtc = DateTime.UtcNow;
                bool shouldLogResolvedPath = !string.Equals(folderPath, _lastAutoResolvedPathLog, StringComparison.Ordinal) ||
                                             (nowUtc - _lastAutoResolvedPathLogUtc) > TimeSpan.FromSeconds(12);
                if (shouldLogResolvedPath)
                {
                    _lastAutoResolvedPathLog = folderPath;
                    _lastAutoResolvedPathLogUtc = nowUtc;
                    LogHelper.LogInfo($"[Analyzer] Auto-Resolved Path (from empty/placeholder): {folderPath}");
                }
                if (!Directory.Exists(folderPath))
                {
                    try {
                         Directory.CreateDirectory(folderPath);
                         LogHelper.LogInfo($"[Analyzer] Created missing formula directory: {folderPath}");
                    } catch (Exception dirEx) {
                         LogHelper.LogError($"[Analyzer] Failed to create formula directory: {dirEx.Message}");
                    }
                }
            }

            if (File.Exists(folderPath))
            {
                allFiles.Add(folderPath);
                LogHelper.LogInfo($"[Analyzer] Analying Single File: {folderPath}");
                return allFiles;
            }

            if (Directory.Exists(folderPath))
            {
                // 🔥 [ARCH V3.2] 按类型优先查找子目录
                if (targetType != -1)
                {
                    // Any targetType besides -1, 0 and 1 maps to the 平尾 subfolder, which is used
                    // only if it exists.
                    string subDir = targetType switch {
                        1 => "平肖",
                        0 => "特肖",
                        _ => "平尾"
                    };
                    string subDirPath = Path.Combine(folderPath, subDir);
                    if (Directory.Exists(subDirPath))
                    {
                        LogHelper.LogInfo($"[Analyzer] Using Target-Specific Subfolder: {subDir}");
                        folderPath = subDirPath;
                    }
                }

                // 核心扫描：.xyk 优先
                string[] xykFiles = Directory.GetFiles(folderPath, "*.xyk", searchOption);
                // .xyk files come before .txt files, each in the order Directory.GetFiles returns.
                string[] txtFiles = Directory.GetFiles(folderPath, "*.txt", searchOption);
                
                if (targetType != -1)
                {
                    var combined = xykFiles.Concat(txtFiles).ToList();
                    
                    // 智能过滤逻辑
                    var filtered = new List<string>();
                    // Matching runs on the whole path, so folder names count: e.g. ".../特肖/a.txt"
                    // matches the 特码 markers. With no match, files lacking the other types'
                    // markers are taken, and if that is also empty, every file.
                    if (targetType == 1) // 平肖优先匹配 px/ping/平
                    {
                        filtered = combined.Where(f => f.ToLower().Contains("px") || f.ToLower().Contains("ping") || f.Contains("平")).ToList();
                        if (filtered.Count == 0) filtered = combined.Where(f => !f.ToLower().Contains("tm") && !f.ToLower().Contains("te") && !f.Contains("特")).ToList();
                    }
                    else if (targetType == 0) // 特肖优先匹配 tm/te/特
                    {
                        filtered = combined.Where(f => f.ToLower().Contains("tm") || f.ToLower().Contains("te") || f.Contains("特")).ToList();
                        if (filtered.Count == 0) filtered = combined.Where(f => !f.ToLower().Contains("px") && !f.ToLower().Contains("ping") && !f.Contains("平")).ToList();
                    }
                    else if (targetType == 2) // 平尾优先匹配 pw/wei/尾
                    {
                        filtered = combined.Where(f => f.ToLower().Contains("pw") || f.ToLower().Contains("wei") || f.Contains("尾")).ToList();
                        // 如果没有匹配尾的，尝试排除特肖和平肖
                        if (filtered.Count == 0) filtered = combined.Where(f => !f.ToLower().Contains("tm") && !f.ToLower().Contains("te") && !f.Contains("特") && 
                                                                                 !f.ToLower().Contains("px") && !f.ToLower().Contains("ping") && !f.Contains("平")).ToList();
                    }
                    
                    if (filtered.Any()) {
                        allFiles.AddRange(filtered);
                        LogHelper.LogInfo($"[Analyzer] Target-Filtered {filtered.Count}/{combined.Count} files for targetType {targetType}");
                    } else {
                        allFiles.AddRange(combined);
                    }
                }
                else
                {
                    // With targetType -1 every .xyk and .txt file is returned unfiltered.
                    allFiles.AddRange(xykFiles);
                    allFiles.AddRange(txtFiles);
                }
            }
            else if (ShouldLogMissingPath(folderPath))
            {
                // A missing path returns an empty list, which leads to the statistical fallback.
                LogHelper.LogInfo($"[Analyzer] Formula path missing, fallback to statistical mode: {folderPath}");
            }

            return allFiles;
        }

        /// <summary>
        /// Returns true at most once per 30 seconds per path and records the time; blank paths are
        /// never logged.
        /// </summary>
        private static bool ShouldLogMissingPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            DateTime nowUtc = DateTime.UtcNow;
            if (_missingPathLogTimestamps.TryGetValue(path, out DateTime lastLogUtc) &&
                (nowUtc - lastLogUtc) < TimeSpan.FromSeconds(30))
            {
                return false;
            }

            _missingPathLogTimestamps[path] = nowUtc;
            return true;
        }

        /// <summary>
        /// 解析标准方案JS或XYK公式文件
        /// </summary>
        private List<ZuheGongshiTiaoxuan> ParseFormulaFile(string filePath)
        {
            // Reads one formula file into criteria. A missing file or any exception gives an empty
            // list, and successful parses are cached under the path with the local write time.
            try
            {
                var fileInfo = new FileInfo(filePath);
                if (!fileInfo.Exists) return new List<ZuheGongshiTiaoxuan>();

                // Served from cache only when the stored time equals the local write time.
                if (_formulaCache.TryGetValue(filePath, out var cached) && 
                    cached.lastModified == fileInfo.LastWriteTime)
                {
                    return cached.criteria;
                }

                var results = new List<ZuheGongshiTiaoxuan>();
                string ext = Path.GetExtension(filePath)?.ToLowerInvariant() ?? "";

                if (ext == ".xyk")
                {
                    // 🔥 [BINARY FIX] 必须使用 XyFormulaParser 读取二进制 .xyk，严禁当成文本处理
                    var rawList = XyFormulaParser.ReadFromBinaryFile(filePath);
                    foreach (var raw in rawList)
                    {
                        // Fields are copied one to one, with m_nNumber going into m_nCanshu;
                        // m_nItem is cloned so cached criteria do not share the array the parser
                        // returned.
                        var criteria = new ZuheGongshiTiaoxuan
                        {
                            m_nCount = raw.m_nCount,
                            m_nCanshu = raw.m_nNumber,
                            m_nSort = raw.m_nSort,
                            m_nType = raw.m_nType,
                            m_nItem = (short[])raw.m_nItem.Clone()
                        };
                        results.Add(criteria);
                    }
                    LogHelper.LogInfo($"[Parser] Loaded {results.Count} formulas from binary .xyk: {Path.GetFileName(filePath)}");
                }
                else
                {
                    // 严格使用 GB2312 编码读取纯文本公式 (如 .txt)
                    Encoding gb2312 = Encoding.GetEncoding("GB2312");
                    // Text files are decoded as GB2312, which needs the code-page provider
                    // registered in the constructor; GetGongshiZuheTiaojian appends the parsed
                    // criteria to results.
                    string content = File.ReadAllText(filePath, gb2312);
                    XyCalculator.Instance.GetGongshiZuheTiaojian(content, results);
                    LogHelper.LogInfo($"[Parser] Parsed {results.Count} formulas from text .txt: {Path.GetFileName(filePath)}");
                }

                _formulaCache[filePath] = (fileInfo.LastWriteTime, results);
                return results;
            }
            catch (Exception ex)
            {
                // The error is logged and an empty list returned, which AnalyzeFile_V3 turns into
                // a null result; nothing is cached.
                LogHelper.LogError($"[Parser] Failed to read {Path.GetFileName(filePath)}: {ex.Message}");
                return new List<ZuheGongshiTiaoxuan>();
            }
        }



        /// <summary>
        /// [统计精准化] 生成详细的走势历史报告
        /// </summary>
        public string GenerateDetailedHistoryReport(List<AggregationResult> results)
        {
            // Lists at most the first five aggregations in the order given, stamped with local
            // time.
            if (results == null || results.Count == 0) return "暂无分析数据 (V3)";

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("【详细趋势分析报告 (V3)】");
            sb.AppendLine($"生成时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine("说明: 采用全量回测与精英权重算法");
            sb.AppendLine("--------------------------------");

            foreach (var item in results.Take(5))
            {
                sb.AppendLine($"★ {item.ZodiacName} [{item.ZodiacEmoji}]");
                sb.AppendLine($"   综合评分: {item.Score:F1} 分");
                sb.AppendLine($"   精英投票: {item.VoteCount} 票");
                sb.AppendLine($"   支持理由: {item.SupportingEvidence}");
                sb.AppendLine("");
            }

            return sb.ToString();
        }

        /// <summary>
        /// [行级精准化] 生成特定公式的历史命中明细
        /// </summary>
        public string GenerateDetailedHistoryReport(FormulaAnalysisResult item, int count)
        {
            // Returns 无效公式 for null. RecentHits is stored oldest first and printed reversed,
            // limited to count entries; count 0 or less prints none.
            if (item == null) return "无效公式";
            
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"【{item.FormulaName}】 详细走势");
            sb.AppendLine($"文件: {Path.GetFileName(item.FullFilePath)}");
            sb.AppendLine($"预测: {item.NextPredictionStr} (连准 {item.CurLianRight} 期)");
            sb.AppendLine("------------------------------");
            sb.AppendLine("近期战绩:");
            
            if (item.RecentHits != null)
            {
                foreach (var hit in item.RecentHits.AsEnumerable().Reverse().Take(count))   // newest first
                {
                    string mark = hit.IsHit ? "✅" : "❌";
                    sb.AppendLine($"{hit.Period}期: {hit.ZodiacName} [{hit.ZodiacEmoji}] {mark}");
                }
            }
            
            return sb.ToString();
        }
        /// <summary>
        /// [聚合推送] 将分析结果推送到智能推荐聚合器
        /// </summary>
        private void PushToAggregator(List<FormulaAnalysisResult> results)
        {
            // Turns up to 50 best results into a number recommendation: their distinct prediction
            // labels become zodiacs, each zodiac's numbers are collected, and the merged numbers
            // are sent with the average hit rate.
            if (results == null || results.Count == 0) return;

            // 取Top50精英用于推荐
            var topElites = results
                .OrderByDescending(x => x.Score)
                .ThenByDescending(x => x.RankScore)
                .ThenBy(x => x.FileName)
                .Take(50)
                .ToList();

            // 提取去重的生肖预测
            var uniquePredictions = topElites
                .Where(r => !string.IsNullOrEmpty(r.NextPredictionStr))
                .Select(r => r.NextPredictionStr)
                .Distinct()
                .OrderBy(z => z)
                .ToList();

            // Nothing is pushed when no result carries a label.
            if (uniquePredictions.Count == 0) return;

            // 将生肖名转换为号码
            var numbers = new List<int>();
            foreach (var zodiac in uniquePredictions)
            {
                // [CRITICAL OPTIMIZATION] 使用 ZodiacId 映射
                int zId = XyAttributeCalculator.GetZodiacId(zodiac);
                List<int> nums = null;

                // The id-based lookup is tried first; when it gives nothing, ZodiacMappingHelper's
                // strings are parsed, an unparsable entry becoming 0.
                if (zId > 0) {
                    nums = XyAttributeCalculator.GetZodiacNumbers(zId);
                }
                
                // Fallback if ID invalid or numbers empty
                if (nums == null || nums.Count == 0) {
                    nums = CP_ChartAnalysis.Business.Helpers.ZodiacMappingHelper.GetNumbers(zodiac)
                        .Select(s => { int.TryParse(s, out int n); return n; }).ToList();
                    
                    if (nums.Count > 0)
                        LogHelper.LogInfo($"[XySmartAnalyzer] Resolved numbers for {zodiac} via ZodiacMappingHelper fallback.");
                }

                // A label that resolves to no numbers is logged and skipped while the others go
                // through.
                if (nums != null && nums.Count > 0)
                {
                    numbers.AddRange(nums);
                }
                else
                {
                    LogHelper.LogWarning($"[XySmartAnalyzer] Failed to resolve numbers for zodiac: {zodiac}");
                }
            }

            // 去重合并
            numbers = numbers.Distinct().OrderBy(n => n).ToList();

            // 计算精英平均命中率
            var avgHitRate = Math.Min(1.0, topElites.Average(r => r.HitRate) / 100.0);

            // 推送到聚合器
            string reason = $"基于{results.Count}个公式的智能推荐 (覆盖 {string.Join(",", uniquePredictions)} {uniquePredictions.Count}个生肖)，平均命中率{avgHitRate*100:F1}%";
            // Numbers are deduplicated and sorted before the push. Hit rate is the mean HitRate of
            // the top 50 as a fraction, capped at 1; e.g. 40 and 60 give 0.5. The reason text
            // counts all results passed in, not just the top 50.
            RecommendationAggregator.Instance.AddSmartRecommendation(numbers, uniquePredictions, avgHitRate, reason);

            LogHelper.LogInfo($"[XySmartAnalyzer] 已推送{numbers.Count}个号码({uniquePredictions.Count}个生肖)到聚合器");
        }
    }
}
