/*
 * Fetches recent draws, seeds a QuantumPathTracer with the newest draw's numbers, and runs it
 * twice, once with the tight gap and tolerance and once with the wide pair. The run whose best
 * path scores higher supplies _paths, and the overlap of the two runs' top five predictions
 * becomes AutoStrategyStability. ShowPath cycles through _paths and lays out each path's nodes in
 * place before publishing it as CurrentPath. The fetched draws stay in _issues, so
 * ExecuteRangeExclude only works after a trace. Parameter sets can be saved as schemes, which are
 * stored as JSON in Preferences and reapplied by selecting their index.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business;
using CP_ChartAnalysis.Business.Analysis;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Core;
using CP_ChartAnalysis.Core.Analysis;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using TalleNia.Helpers;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 互动路图：以最新一期的 7 个号码为种子，用库的 QuantumPathTracer 在最近 SearchDepth 期中追踪量子路径，
    /// 自动对比“紧凑/宽松”两套间隔与容差取更优者；当前路径（CurrentPath）的节点按 12 列路图布局，
    /// 供页面画传统路图与电子追踪图。另含方案保存、区间杀号（ExecuteRangeExclude）。
    /// 页面用源生成的类型化绑定，看不到其它源生成器产生的成员，所以绑定到的属性与命令都在这里显式声明。
    /// </summary>
    public partial class InteractiveRoadmapViewModel : BaseViewModel
    {
        /// <summary>
        /// Preferences key that holds the JSON array of saved schemes.
        /// </summary>
        private const string SchemesPreferenceKey = "InteractiveRoadmapSchemes";

        /// <summary>
        /// Paths from the winning strategy of the last trace; ShowPath indexes into this list.
        /// </summary>
        private List<QuantumPath> _paths = new();
        /// <summary>
        /// Valid draws from the last fetch, newest first; ExecuteRangeExclude reuses them.
        /// </summary>
        private List<RoadmapIssue> _issues = new();
        /// <summary>
        /// Kept index for index with SchemeNames, so CurrentSchemeIndex addresses both.
        /// </summary>
        private readonly List<RoadmapScheme> _schemes;
        /// <summary>
        /// Token source for the running trace, linked to the view model's _cts; the toggle command
        /// and Dispose cancel it.
        /// </summary>
        private CancellationTokenSource? _traceCts;

        public InteractiveRoadmapViewModel()
        {
            Title = "互动路图";
            // Strategy defaults come from ConfigService on each construction; a scheme applied
            // later overrides them.
            var cfg = ConfigService.Instance;
            AutoGapTight = cfg.AutoGapTight;
            AutoGapWide = cfg.AutoGapWide;
            AutoToleranceTight = cfg.AutoToleranceTight;
            AutoToleranceWide = cfg.AutoToleranceWide;
            EnableCrossBallScan = cfg.EnableCrossBallScan;

            _schemes = LoadSchemes();
            SchemeNames = new ObservableCollection<string>(_schemes.Select(s => s.Name));

            ToggleQuantumTraceCommand = new AsyncRelayCommand(ToggleQuantumTraceAsync);
            PerformElectronicTrackingCommand = new RelayCommand(PerformElectronicTracking);
            ToggleToolbarDetailsCommand = new RelayCommand(() => IsToolbarDetailsVisible = !IsToolbarDetailsVisible);
            ComputePatternsCommand = new AsyncRelayCommand(ComputePatternsAsync);
            CreateNewSchemeCommand = new RelayCommand(CreateNewScheme);
            ClearAllSchemesCommand = new RelayCommand(ClearAllSchemes);
            PrevPathCommand = new RelayCommand(() => ShowPath(CurrentPathIndex - 1));
            NextPathCommand = new RelayCommand(() => ShowPath(CurrentPathIndex + 1));
        }

        #region 绑定属性

        /// <summary>当前显示的路径（节点已按路图布局）。</summary>
        [ObservableProperty] public partial QuantumPath? CurrentPath { get; set; }
        /// <summary>
        /// ShowPath replaces this with the name of the current path's PrimaryDimension.
        /// </summary>
        [ObservableProperty] public partial string CurrentRoadmapMode { get; set; } = "Sequential";
        [ObservableProperty] public partial bool IsElectronicTrackingMode { get; set; }
        [ObservableProperty] public partial bool IsQuantumTracing { get; set; }
        [ObservableProperty] public partial bool IsAiOverlayVisible { get; set; }

        [ObservableProperty] public partial bool IsToolbarDetailsVisible { get; set; }
        public string ToolbarDetailsToggleText => IsToolbarDetailsVisible ? "收起参数" : "展开参数";
        partial void OnIsToolbarDetailsVisibleChanged(bool value) => OnPropertyChanged(nameof(ToolbarDetailsToggleText));

        /// <summary>
        /// Clamped to 20–500 when a trace starts, so 600 searches 500 draws and 5 searches 20.
        /// </summary>
        [ObservableProperty] public partial int SearchDepth { get; set; } = 100;
        /// <summary>MatchMode 的序号：精确/算术/生肖/波色/尾数/和值。</summary>
        [ObservableProperty] public partial int MatchModeIndex { get; set; }
        /// <summary>ConnectionMode 的序号：0 刚体链接，1 独立演化。</summary>
        [ObservableProperty] public partial int LogicModeIndex { get; set; } = 1;

        public ObservableCollection<string> SchemeNames { get; }
        [ObservableProperty] public partial int CurrentSchemeIndex { get; set; } = -1;
        /// <summary>
        /// ApplyScheme ignores -1 and other out-of-range values, so clearing the selection leaves
        /// the current parameters in place.
        /// </summary>
        partial void OnCurrentSchemeIndexChanged(int value) => ApplyScheme(value);

        [ObservableProperty] public partial int AutoGapTight { get; set; }
        [ObservableProperty] public partial int AutoGapWide { get; set; }
        [ObservableProperty] public partial int AutoToleranceTight { get; set; }
        [ObservableProperty] public partial int AutoToleranceWide { get; set; }
        [ObservableProperty] public partial bool EnableCrossBallScan { get; set; }
        [ObservableProperty] public partial string LastAutoStrategy { get; set; } = "尚未计算";
        /// <summary>两套策略预测号码的重合比例（0-1）。</summary>
        [ObservableProperty] public partial double AutoStrategyStability { get; set; }

        [ObservableProperty] public partial double CanvasWidth { get; set; } = 720;
        [ObservableProperty] public partial double CanvasHeight { get; set; } = 360;
        [ObservableProperty] public partial double CanvasMaxWidthRequest { get; set; } = 720;
        [ObservableProperty] public partial double CanvasMaxHeightRequest { get; set; } = 360;

        /// <summary>
        /// -1 means no path is shown; the Prev and Next commands pass this value ±1 to ShowPath,
        /// which wraps it.
        /// </summary>
        [ObservableProperty] public partial int CurrentPathIndex { get; set; } = -1;
        [ObservableProperty] public partial string PathNavigationDisplay { get; set; } = "0/0";
        [ObservableProperty] public partial string StatusText { get; set; } = "点击“量子追踪”开始";
        /// <summary>电子图分组：含“50”按 50 期一组，否则 10 期一组。</summary>
        [ObservableProperty] public partial string IntervalText { get; set; } = "每10期";

        [ObservableProperty] public partial string AlgoHint { get; set; } = string.Empty;
        [ObservableProperty] public partial string HistoryHint { get; set; } = string.Empty;
        /// <summary>
        /// Parsed when a trace starts to decide how many draws to fetch; text that is not a number
        /// counts as 0.
        /// </summary>
        [ObservableProperty] public partial string HistoryValue { get; set; } = "300";
        /// <summary>区间杀号的最大失败率（百分数文本）。</summary>
        [ObservableProperty] public partial string AlgorithmMaxFailRate { get; set; } = "30";
        [ObservableProperty] public partial string RangeExcludeResult { get; set; } = string.Empty;

        public RoadmapPredictionService PredictionService { get; } = new();

        #endregion

        #region 命令

        public IAsyncRelayCommand ToggleQuantumTraceCommand { get; }
        public IRelayCommand PerformElectronicTrackingCommand { get; }
        public IRelayCommand ToggleToolbarDetailsCommand { get; }
        public IAsyncRelayCommand ComputePatternsCommand { get; }
        public IRelayCommand CreateNewSchemeCommand { get; }
        public IRelayCommand ClearAllSchemesCommand { get; }
        public IRelayCommand PrevPathCommand { get; }
        public IRelayCommand NextPathCommand { get; }

        #endregion

        /// <summary>正在追踪时取消，否则开始一次追踪。</summary>
        private async Task ToggleQuantumTraceAsync()
        {
            if (IsQuantumTracing)
            {
                // Cancelling makes the running ComputePatternsAsync end in its
                // OperationCanceledException branch.
                _traceCts?.Cancel();
                return;
            }
            await ComputePatternsAsync();
        }

        private async Task ComputePatternsAsync()
        {
            // Blocks a second trace while one is running, so a trace started by
            // ComputePatternsCommand is not overlapped.
            if (IsQuantumTracing) return;
            // The previous run's source is disposed here, and the new one is linked so cancelling
            // the view model's _cts also stops this trace.
            _traceCts?.Dispose();
            _traceCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            var ct = _traceCts.Token;

            IsQuantumTracing = true;
            IsAiOverlayVisible = true;
            try
            {
                StatusText = "正在载入开奖历史...";
                var type = DrawDataHelper.CurrentLotteryType;
                int depth = Math.Clamp(SearchDepth, 20, 500);
                // 区间杀号按“历史期数”取最近若干期，载入两者中较多的期数
                int history = int.TryParse(HistoryValue, out int h) ? h : 0;
                // Fetches enough draws for both uses: a depth of 100 and a history of 300 fetch
                // 300.
                var raw = await MobileLotteryApiClient.Instance.FetchRecentAsync(type, Math.Max(depth, history), ct);
                // Drops draws that fail conversion or validation, so _issues can be shorter than
                // what was fetched.
                _issues = raw.Select(RoadmapIssue.FromLotteryIssue)
                             .Where(i => i != null && i.IsValid())
                             .Select(i => i!)
                             .ToList();
                // With fewer than 10 valid draws the method returns early; the finally block still
                // resets the tracing flags.
                if (_issues.Count < 10)
                {
                    StatusText = "开奖数据不足，无法追踪";
                    return;
                }

                // The seed is the newest draw's regular balls plus its special code, with
                // duplicates removed, so it can hold fewer than seven numbers.
                var seed = _issues[0].RegularBalls.Append(_issues[0].SpecialCode).Distinct().ToList();
                StatusText = "量子追踪中：对比紧凑 / 宽松两套策略...";
                // The two runs are awaited one after the other, with a cancellation check after
                // each so a cancel between them skips the wide run.
                var tight = await TraceAsync(seed, depth, AutoGapTight, AutoToleranceTight);
                ct.ThrowIfCancellationRequested();
                var wide = await TraceAsync(seed, depth, AutoGapWide, AutoToleranceWide);
                ct.ThrowIfCancellationRequested();

                // Ties go to the tight strategy, including the case where neither run found a path
                // and both scores are double.MinValue.
                bool tightWins = TopScore(tight) >= TopScore(wide);
                var best = tightWins ? tight : wide;
                var tightNums = tight.NextBallPredictions.TopPredictions.Take(5).Select(p => p.Number).ToHashSet();
                var wideNums = wide.NextBallPredictions.TopPredictions.Take(5).Select(p => p.Number).ToHashSet();
                // Both sets hold at most five numbers, so the union has at most ten.
                int union = tightNums.Union(wideNums).Count();

                // The bound properties and ShowPath are updated in one main-thread block, so the
                // page never sees new paths with an old layout.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    LastAutoStrategy = tightWins
                        ? $"紧凑（间隔 {AutoGapTight}，容差 {AutoToleranceTight}）"
                        : $"宽松（间隔 {AutoGapWide}，容差 {AutoToleranceWide}）";
                    // Stability is the intersection over the union: {1,2,3,4,5} against
                    // {3,4,5,6,7} shares 3 of 7 numbers, so it gives about 0.43.
                    AutoStrategyStability = union == 0 ? 0 : (double)tightNums.Intersect(wideNums).Count() / union;
                    _paths = best.DiscoveredPaths;
                    var predicted = string.Join(" ", best.NextBallPredictions.TopPredictions.Take(5).Select(p => p.Number.ToString("D2")));
                    StatusText = _paths.Count == 0
                        ? "未发现路径"
                        : $"发现 {_paths.Count} 条路径 · 下期参考 {predicted}";
                    ShowPath(0);
                });
            }
            catch (OperationCanceledException)
            {
                StatusText = "追踪已取消";
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[InteractiveRoadmap] 追踪失败: {ex.Message}");
                StatusText = "追踪失败: " + ex.Message;
            }
            finally
            {
                // Runs on every exit, including the early return for too few draws, so the trace
                // button and overlay always reset.
                IsQuantumTracing = false;
                IsAiOverlayVisible = false;
            }
        }

        /// <summary>_issues 新在前；追踪器要旧在前，只取最近 depth 期。</summary>
        private Task<QuantumPathResult> TraceAsync(List<int> seed, int depth, int gap, int tolerance)
        {
            // Each option is clamped: an out-of-range MatchModeIndex is pinned between 0 and
            // SumValue, a negative gap or tolerance becomes 0, and any LogicModeIndex other than 0
            // selects Or.
            var options = new QuantumSearchOptions
            {
                MatchMode = (MatchMode)Math.Clamp(MatchModeIndex, 0, (int)MatchMode.SumValue),
                ConnectionMode = LogicModeIndex == 0 ? ConnectionMode.Strict : ConnectionMode.Or,
                MaxSearchDepth = depth,
                MaxGap = Math.Max(0, gap),
                ArithmeticTolerance = Math.Max(0, tolerance),
                AllowMultiBall = EnableCrossBallScan,
            };
            // A fresh tracer per run: the tracer caches by numbers and depth only, so a shared one
            // would hand the wide run the tight run's result.
            return new QuantumPathTracer().TraceQuantumPaths(seed, _issues.Take(depth).Reverse().ToList(), options);
        }

        /// <summary>
        /// An empty result scores double.MinValue, so any run that found a path beats it.
        /// </summary>
        private static double TopScore(QuantumPathResult r) =>
            r.DiscoveredPaths.Count == 0 ? double.MinValue : r.DiscoveredPaths.Max(p => p.QuantumScore);

        private void ShowPath(int index)
        {
            if (_paths.Count == 0)
            {
                CurrentPathIndex = -1;
                CurrentPath = null;
                PathNavigationDisplay = "0/0";
                return;
            }

            // Wraps in both directions: with 5 paths, index -1 becomes 4 and index 5 becomes 0.
            index = (index % _paths.Count + _paths.Count) % _paths.Count;
            var path = _paths[index];
            // Layout changes the path's nodes in place before the path is published.
            LayoutNodes(path);
            CurrentPathIndex = index;
            CurrentRoadmapMode = path.PrimaryDimension.ToString();
            var name = string.IsNullOrEmpty(path.DisplayName) ? path.PrimaryDimension.ToString() : path.DisplayName;
            PathNavigationDisplay = $"{index + 1}/{_paths.Count} {name} · 得分 {path.QuantumScore:F2}";
            // Reassigned even when it is the same path, so the page repaints the new layout.
            CurrentPath = null;
            CurrentPath = path;
        }

        private void PerformElectronicTracking()
        {
            // Tracking status depends on this flag, so the current path is laid out again right
            // after it flips.
            IsElectronicTrackingMode = !IsElectronicTrackingMode;
            if (CurrentPathIndex >= 0) ShowPath(CurrentPathIndex);
        }

        /// <summary>
        /// 把路径节点排上 12 列路图：列位 = (号码-1)%12+1；同列连出成“龙”（StreakLength 为连出段长度）；
        /// 传统图每段占一列、段内逐行下排（只留最近 12 段）；电子追踪时与上一节点相距 ≤2 列为主路、≥6 列为出格。
        /// </summary>
        private void LayoutNodes(QuantumPath path)
        {
            // Nodes are handled in issue order; runs and tracking status both depend on each
            // node's predecessor.
            var nodes = path.Nodes.OrderBy(n => n.IssueIndex).ToList();
            // At least 2: a wide tolerance of 1 still gives 2, and 4 gives 4.
            int tolerance = Math.Max(2, AutoToleranceWide);

            // 列位与同列连出段
            var runs = new List<List<PathNode>>();
            foreach (var n in nodes)
            {
                // Only the first matched number places a node; a node with no match gets position
                // 0.
                int number = n.MatchedNumbers.Count > 0 ? n.MatchedNumbers[0] : 0;
                // Maps 1–49 onto columns 1–12: 13 and 49 both land on 1, and 24 lands on 12.
                n.Position = number > 0 ? (number - 1) % 12 + 1 : 0;
                // A node joins the previous run only if its position equals that run's last node,
                // so positions 3,3,5,3 make runs [3,3], [5], [3].
                if (runs.Count > 0 && runs[^1][^1].Position == n.Position) runs[^1].Add(n);
                else runs.Add(new List<PathNode> { n });
            }

            // Only the last 12 runs get columns 0–11; with 15 runs, run 0 gets column -3 and run
            // 14 gets column 11.
            int firstVisibleRun = Math.Max(0, runs.Count - 12);
            for (int r = 0; r < runs.Count; r++)
            {
                var run = runs[r];
                for (int k = 0; k < run.Count; k++)
                {
                    var n = run[k];
                    n.StreakLength = run.Count;
                    n.Mode = run.Count > 1 ? RoadType.Dragon : RoadType.Normal;
                    n.VisualColumn = r - firstVisibleRun;
                    // Rows stop at 5, so the sixth and later nodes of a long run share the last
                    // row.
                    n.VisualRow = Math.Min(k, 5);
                    n.TotalSpan = path.TotalSpan;
                    // Groups issues by tens, so issue index 37 falls in the group starting at 30.
                    n.StartIssueIndex = n.IssueIndex / 10 * 10;
                }
            }

            // 电子追踪：分组内同列叠放层与主路/出格状态
            var tiers = new Dictionary<(int group, int col), int>();
            PathNode? prev = null;
            int bankerStreak = 0;
            foreach (var n in nodes)
            {
                // Dragon nodes are stacked by their streak length and other nodes by their column,
                // each within their own group.
                int col = n.Mode == RoadType.Dragon ? n.StreakLength : n.Position;
                // Counts earlier nodes with the same group and key; the stacking index stops at 5.
                tiers.TryGetValue((n.StartIssueIndex, col), out int tier);
                n.ElectronicOverlapIndex = Math.Min(tier, 5);
                tiers[(n.StartIssueIndex, col)] = tier + 1;

                if (!IsElectronicTrackingMode || prev == null)
                {
                    n.TrackingStatus = null;
                }
                else
                {
                    int delta = Math.Abs(n.Position - prev.Position);
                    // Column distance wraps around the 12 columns, so columns 1 and 12 are 1
                    // apart; the result is never more than 6.
                    delta = Math.Min(delta, 12 - delta);
                    // A distance within the tolerance is BankerRoad, 6 is OutOfBounds, and
                    // anything in between has no status; a tolerance of 6 or more marks every
                    // tracked node BankerRoad.
                    n.TrackingStatus = delta <= tolerance ? TrackingStatus.BankerRoad
                        : delta >= 6 ? TrackingStatus.OutOfBounds
                        : null;
                }
                // The streak counts consecutive BankerRoad nodes and drops to 0 on any other
                // status, including when tracking is off.
                bankerStreak = n.TrackingStatus == TrackingStatus.BankerRoad ? bankerStreak + 1 : 0;
                n.BankerStreak = bankerStreak;
                prev = n;
            }
        }

        /// <summary>
        /// 区间杀号：用库的 PredictionService 对最近 history 期做冷热分析，取其冷号，
        /// 只保留在这段历史里出现率（作为杀号的失败率）不超过 MaxFailRate 的号码。
        /// </summary>
        public void ExecuteRangeExclude(int history)
        {
            // _issues is filled only by a trace, so nothing can be excluded before the first one.
            if (_issues.Count == 0)
            {
                RangeExcludeResult = "请先执行量子追踪以载入开奖数据";
                return;
            }

            // Takes the newest history draws; a larger history uses all of them, and 0 or less
            // gives an empty window and the "没有" message with 0 periods.
            var window = _issues.Take(history).ToList();
            // Each draw contributes its regular balls plus the special code.
            var draws = window.Select(i => i.RegularBalls.Append(i.SpecialCode).ToArray()).ToList();
            var excluded = PredictionService.ExcludeNumbers(draws);
            RangeExcludeResult = excluded.Count == 0
                ? $"近 {window.Count} 期内没有失败率 ≤ {PredictionService.Configuration.MaxFailRate:P0} 的冷号"
                : $"近 {window.Count} 期杀号（失败率 ≤ {PredictionService.Configuration.MaxFailRate:P0}）：" +
                  string.Join(" ", excluded.Select(e => $"{e.Number:D2}({e.FailRate:P0})"));
        }

        #region 方案

        /// <summary>
        /// Snapshot of the trace parameters, serialized with Newtonsoft.Json under
        /// SchemesPreferenceKey.
        /// </summary>
        private sealed class RoadmapScheme
        {
            public string Name { get; set; } = string.Empty;
            public int SearchDepth { get; set; }
            public int MatchModeIndex { get; set; }
            public int LogicModeIndex { get; set; }
            public int AutoGapTight { get; set; }
            public int AutoGapWide { get; set; }
            public int AutoToleranceTight { get; set; }
            public int AutoToleranceWide { get; set; }
            public bool EnableCrossBallScan { get; set; }
        }

        /// <summary>
        /// A missing value, a value that deserializes to null, or malformed JSON all give an empty
        /// list instead of an error.
        /// </summary>
        private static List<RoadmapScheme> LoadSchemes()
        {
            try
            {
                var json = Preferences.Default.Get(SchemesPreferenceKey, string.Empty);
                return string.IsNullOrEmpty(json)
                    ? new List<RoadmapScheme>()
                    : JsonConvert.DeserializeObject<List<RoadmapScheme>>(json) ?? new List<RoadmapScheme>();
            }
            catch (JsonException)
            {
                return new List<RoadmapScheme>();
            }
        }

        private void SaveSchemes() =>
            Preferences.Default.Set(SchemesPreferenceKey, JsonConvert.SerializeObject(_schemes));

        private void CreateNewScheme()
        {
            var scheme = new RoadmapScheme
            {
                Name = $"方案{_schemes.Count + 1} · 深度{SearchDepth}",
                SearchDepth = SearchDepth,
                MatchModeIndex = MatchModeIndex,
                LogicModeIndex = LogicModeIndex,
                AutoGapTight = AutoGapTight,
                AutoGapWide = AutoGapWide,
                AutoToleranceTight = AutoToleranceTight,
                AutoToleranceWide = AutoToleranceWide,
                EnableCrossBallScan = EnableCrossBallScan,
            };
            // The list and the stored JSON are updated before SchemeNames, so the index set next
            // points at a saved entry.
            _schemes.Add(scheme);
            SaveSchemes();
            SchemeNames.Add(scheme.Name);
            // The new index always differs from the old one, so ApplyScheme runs, but it writes
            // back the values just captured.
            CurrentSchemeIndex = _schemes.Count - 1;
        }

        private void ClearAllSchemes()
        {
            // Setting the index to -1 afterwards makes ApplyScheme return, so the current
            // parameters stay as they were.
            _schemes.Clear();
            SaveSchemes();
            SchemeNames.Clear();
            CurrentSchemeIndex = -1;
        }

        private void ApplyScheme(int index)
        {
            if (index < 0 || index >= _schemes.Count) return;
            var s = _schemes[index];
            SearchDepth = s.SearchDepth;
            MatchModeIndex = s.MatchModeIndex;
            LogicModeIndex = s.LogicModeIndex;
            AutoGapTight = s.AutoGapTight;
            AutoGapWide = s.AutoGapWide;
            AutoToleranceTight = s.AutoToleranceTight;
            AutoToleranceWide = s.AutoToleranceWide;
            EnableCrossBallScan = s.EnableCrossBallScan;
        }

        #endregion

        public override void Dispose()
        {
            // The running trace is cancelled before its source is disposed, and before the base
            // cleanup runs.
            _traceCts?.Cancel();
            _traceCts?.Dispose();
            base.Dispose();
        }
    }

    /// <summary>
    /// 路图区间杀号服务：冷热分析交给库的 PredictionService，Configuration.MaxFailRate 决定保留哪些冷号。
    /// </summary>
    public sealed class RoadmapPredictionService
    {
        public sealed class RangeExcludeConfiguration
        {
            /// <summary>杀号允许的最大失败率（0-1），即被杀号码在历史窗口中出现的比例上限。</summary>
            public double MaxFailRate { get; set; } = 0.3;
        }

        /// <summary>
        /// MaxFailRate is a fraction: 0.3 keeps cold numbers that appear in at most 30% of the
        /// window.
        /// </summary>
        public RangeExcludeConfiguration Configuration { get; } = new();

        /// <summary>draws 为最近若干期（新在前），每期 7 个号码。</summary>
        public List<(int Number, double FailRate)> ExcludeNumbers(List<int[]> draws)
        {
            // An empty window returns no numbers without calling the library.
            if (draws.Count == 0) return new List<(int, double)>();
            var analysis = CP_ChartAnalysis.Business.PredictionService.Instance.AnalyzeAndPredict(draws, draws.Count);
            // FailRate is the share of draws that contain the number: in 30 draws, 6 appearances
            // give 0.2 and the number is kept, while 12 give 0.4 and it is dropped.
            return analysis.ColdNumbers
                .Select(n => (Number: n, FailRate: (double)draws.Count(d => d.Contains(n)) / draws.Count))
                .Where(x => x.FailRate <= Configuration.MaxFailRate)
                .ToList();
        }
    }
}
