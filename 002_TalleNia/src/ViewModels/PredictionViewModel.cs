/*
 * Turns a zodiac score ranking into a recommendation for the selected play: zodiac names for
 * zodiac plays, or numbers taken from the top zodiacs. The result also carries layout rules,
 * uncovered zodiacs, non-normal anomalies and a probability matrix. Each successful prediction is
 * added to the front of a history list that is persisted as JSON in preferences and capped at 50,
 * with unpinned items evicted first. Every history change saves the list, then rebuilds the
 * display wrappers and re-renders the hit chart, which reads the same list through a delegate. The
 * chart scores only predictions whose target issue already appears in the global draw table.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.Business.Interfaces;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using TalleNia.Data;
using TalleNia.Helpers;
using TalleNia.Models;
using TalleNia.Services;

namespace TalleNia.ViewModels;

/// <summary>
/// 布局预测工具：按玩法把智囊评分（分析库 ZodiacThinkTankScorer）与频次异常检测组合成推荐，
/// 并保存预测历史（置顶、复制、删除）与历史命中图
/// </summary>
public partial class PredictionViewModel : BaseViewModel
{
    /// <summary>
    /// Preferences key under which the whole history list is stored as one JSON string.
    /// </summary>
    private const string HistoryPreferenceKey = "PredictionShareHistory";
    /// <summary>
    /// Cap enforced in AddHistory. Pinned items are kept in preference to unpinned ones.
    /// </summary>
    private const int MaxHistory = 50;

    private readonly IAnomalyDetectionService _anomalyService;
    /// <summary>
    /// The single backing list for both ShareHistory and the chart. The newest item is inserted at
    /// index 0.
    /// </summary>
    private readonly List<PredictionHistoryItem> _history;

    public IReadOnlyList<PlayDefinition> Plays => LotteryHelper.Plays;

    [ObservableProperty]
    private PlayDefinition selectedPlay = LotteryHelper.Plays[0];

    [ObservableProperty]
    private string statusMessage = string.Empty;

    public ObservableCollection<PredictionShareHistoryItem> ShareHistory { get; } = new();

    public PredictionAccuracyChart HistoryAccuracyChart { get; }

    /// <summary>
    /// Falls back to the first play's code when no play is selected.
    /// </summary>
    public string SelectedPlayCode => SelectedPlay?.Code ?? LotteryHelper.Plays[0].Code;

    public PredictionViewModel(IAnomalyDetectionService anomalyService)
    {
        Title = Lang.Tool_Prediction_Title;
        _anomalyService = anomalyService;
        _history = LoadHistory();
        // A delegate is passed rather than a snapshot, so the chart sees later additions and
        // removals to _history.
        HistoryAccuracyChart = new PredictionAccuracyChart(() => _history);
        RefreshShareHistory();
    }

    /// <summary>
    /// 生成当前玩法的预测；无开奖数据时返回 null，原因写在 StatusMessage
    /// </summary>
    public async Task<PlayLayoutPredictionResult?> GeneratePredictionAsync()
    {
        if (IsBusy)
        {
            return null;
        }

        IsBusy = true;
        try
        {
            var type = DrawDataHelper.CurrentLotteryType;
            StatusMessage = "正在获取开奖数据...";
            // Makes sure draw data is loaded before the ranking is computed from the shared main
            // data.
            await DrawDataHelper.EnsureLoadedAsync(50, _cts.Token);

            var ranking = await Task.Run(() => ZodiacThinkTankScorer.ComputeFromMainData(10, 50));
            // An empty ranking, or one where every score is 0 or below, is treated as having no
            // draw data.
            if (ranking.Count == 0 || ranking.All(r => r.TotalScore <= 0))
            {
                StatusMessage = "暂无开奖数据，无法生成预测。请检查网络后重试。";
                return null;
            }

            var play = SelectedPlay ?? LotteryHelper.Plays[0];
            var prediction = BuildPrediction(play, ranking, _anomalyService.DetectAnomalies(30));

            AddHistory(new PredictionHistoryItem
            {
                CreatedAt = DateTime.Now,
                LotteryType = type,
                PlayCode = play.Code,
                PlayName = play.Name,
                PlayType = play.PlayType,
                TargetIssue = GlobalDataManager.CalculateNextIssue(GlobalDataManager.LatestKnownIssueNumber, type, true),
                Numbers = prediction.RecommendedNumbers.ToList()
            });

            StatusMessage = $"{play.Name} 预测已生成";
            return prediction;
        }
        catch (Exception ex)
        {
            LogHelper.LogError("[Prediction] 生成失败: " + ex.Message);
            StatusMessage = "预测生成失败: " + ex.Message;
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Takes zodiacs in ranking order until PickCount is reached. For example, with PickCount 6 and
    /// a top zodiac mapped to four numbers, all four are taken, then two from the second zodiac.
    /// Both zodiacs then count as covered even though the second was only partly used.
    /// </summary>
    private static PlayLayoutPredictionResult BuildPrediction(PlayDefinition play, List<ZodiacThinkTankResult> ranking, List<AnomalyResult> anomalies)
    {
        var isAnimal = play.PlayType == "ANIMAL";
        var recommended = new List<string>();
        var coveredZodiacs = new List<string>();

        // 按评分从高到低取生肖，生肖玩法直接推荐生肖，号码玩法展开该生肖的号码直到够数
        foreach (var result in ranking)
        {
            // The check comes before the zodiac is marked covered, so a zodiac is covered only
            // while at least one pick slot remains.
            if (recommended.Count >= play.PickCount)
            {
                break;
            }

            coveredZodiacs.Add(result.Zodiac);
            if (isAnimal)
            {
                recommended.Add(result.Zodiac);
                continue;
            }

            foreach (var number in ZodiacMappingHelper.GetNumbers(result.Zodiac))
            {
                if (recommended.Count >= play.PickCount)
                {
                    break;
                }

                recommended.Add(number);
            }
        }

        if (!isAnimal)
        {
            // Sorts numbers numerically. Entries that do not parse sort as 0, at the front.
            recommended = recommended.OrderBy(n => int.TryParse(n, out var v) ? v : 0).ToList();
        }

        var detail = isAnimal ? LayoutRuleDetailType.Zodiac : LayoutRuleDetailType.Number;
        // The first two rules always use zodiac detail. The heat rule follows the play type.
        var rules = new List<LayoutPreferredRule>
        {
            new() { RuleId = (int)LayoutRuleType.HorizonProbability, DetailType = LayoutRuleDetailType.Zodiac },
            new() { RuleId = (int)LayoutRuleType.OmissionRebound, DetailType = LayoutRuleDetailType.Zodiac },
            new() { RuleId = (int)LayoutRuleType.RecentHeat, DetailType = detail }
        };
        // The anomaly rule is added only when at least one detection result is not Normal.
        if (anomalies.Any(a => a.Status != AnomalyStatus.Normal))
        {
            rules.Add(new LayoutPreferredRule { RuleId = (int)LayoutRuleType.AnomalyZScore, DetailType = LayoutRuleDetailType.Zodiac });
        }

        return new PlayLayoutPredictionResult
        {
            Layout = new PlayLayout { PlayCode = play.Code, PreferredRules = rules },
            RecommendedNumbers = recommended,
            UncoveredZodiacs = ZodiacMappingHelper.GetAllZodiacs().Except(coveredZodiacs).ToList(),
            Anomalies = anomalies.Where(a => a.Status != AnomalyStatus.Normal).ToList(),
            ProbabilityMatrix = BuildMatrix(ranking.Take(Math.Max(3, coveredZodiacs.Count)).ToList(), ranking)
        };
    }

    /// <summary>
    /// 概率矩阵：总评级取综合分，规则一为未来 N 期概率、规则二为遗漏分，均按每 10 分一级映射到 -5..5；
    /// 比值为综合分占满分的比例，提升为相对 12 生肖平均分的倍数
    /// </summary>
    private static List<ProbabilityMatrixItem> BuildMatrix(List<ZodiacThinkTankResult> rows, List<ZodiacThinkTankResult> all)
    {
        // The average is taken over the full ranking, not just the rows shown.
        var average = all.Average(r => r.TotalScore);
        // Maps a score to −5..5 around 50. Examples: 73 gives 2.3, rounded to 2; 12 gives −3.8,
        // rounded to −4. Midpoints round to even, so 55 gives 0 and 65 gives 2. Scores of 105 or
        // more, or −5 or less, clamp to ±5.
        static int Rank(double score) => Math.Clamp((int)Math.Round((score - 50) / 10.0), -5, 5);
        // A missing contribution is treated as 0, which Rank maps to −5.
        static double Part(ZodiacThinkTankResult r, int index) => r.Contributions.Count > index ? r.Contributions[index].Score : 0;

        return rows.Select(r => new ProbabilityMatrixItem
        {
            Zodiac = r.Zodiac,
            TotalRank = Rank(r.TotalScore),
            Rule1Rank = Rank(Part(r, 0)),
            Rule2Rank = Rank(Part(r, 1)),
            Ratio = r.TotalScore / 100.0,
            Calibration = average > 0 ? r.TotalScore / average : 1.0,
            MainRuleLabels = r.Contributions
                .OrderByDescending(c => c.Score)
                .Take(2)
                .Select(c => c.AlgorithmName)
                .ToList()
        }).ToList();
    }

    [RelayCommand]
    private void TogglePinHistoryItem(PredictionShareHistoryItem? item)
    {
        if (item == null)
        {
            return;
        }

        // Pinning changes the underlying item. Rebuilding the list moves it into the pinned-first
        // order.
        item.Source.IsPinned = !item.Source.IsPinned;
        SaveHistory();
        RefreshShareHistory();
    }

    [RelayCommand]
    private async Task CopyHistoryItemAsync(PredictionShareHistoryItem? item)
    {
        if (item == null)
        {
            return;
        }

        // Copies the same three display fields the history row shows: time, play details and
        // numbers.
        await Clipboard.Default.SetTextAsync($"{item.TimeText} {item.PresetAndParams}\n{item.Preview}");
        StatusMessage = "已复制到剪贴板";
    }

    [RelayCommand]
    private void RemoveHistoryItem(PredictionShareHistoryItem? item)
    {
        if (item == null)
        {
            return;
        }

        // Removal finds the wrapped source object by reference.
        _history.Remove(item.Source);
        SaveHistory();
        RefreshShareHistory();
    }

    private void AddHistory(PredictionHistoryItem item)
    {
        _history.Insert(0, item);
        // 超出上限时先删最旧的未置顶记录
        while (_history.Count > MaxHistory)
        {
            // The oldest unpinned item is evicted, or the oldest item overall if all are pinned.
            // For example, with 50 pinned items already stored, the just-added unpinned item at
            // index 0 is the one removed.
            var oldest = _history.LastOrDefault(h => !h.IsPinned) ?? _history[^1];
            _history.Remove(oldest);
        }

        SaveHistory();
        RefreshShareHistory();
    }

    private void RefreshShareHistory()
    {
        ShareHistory.Clear();
        // Pinned items come first, each group newest first. The order of _history itself is
        // unchanged.
        foreach (var item in _history.OrderByDescending(h => h.IsPinned).ThenByDescending(h => h.CreatedAt))
        {
            ShareHistory.Add(new PredictionShareHistoryItem(item));
        }

        // The chart is re-rendered on every history change, including pin toggles.
        HistoryAccuracyChart.RenderChart();
    }

    private static List<PredictionHistoryItem> LoadHistory()
    {
        try
        {
            // A missing key gives an empty list. Malformed JSON is caught, logged, and also gives
            // an empty list.
            var json = Preferences.Default.Get(HistoryPreferenceKey, string.Empty);
            return string.IsNullOrEmpty(json)
                ? new List<PredictionHistoryItem>()
                : JsonSerializer.Deserialize<List<PredictionHistoryItem>>(json) ?? new List<PredictionHistoryItem>();
        }
        catch (Exception ex)
        {
            LogHelper.LogWarning("[Prediction] 读取预测历史失败: " + ex.Message);
            return new List<PredictionHistoryItem>();
        }
    }

    private void SaveHistory()
    {
        try
        {
            // Save failures are only logged. The in-memory history keeps the change.
            Preferences.Default.Set(HistoryPreferenceKey, JsonSerializer.Serialize(_history));
        }
        catch (Exception ex)
        {
            LogHelper.LogWarning("[Prediction] 保存预测历史失败: " + ex.Message);
        }
    }
}

/// <summary>
/// 预测历史的一行：时间、玩法与参数、号码预览
/// </summary>
public class PredictionShareHistoryItem
{
    public PredictionShareHistoryItem(PredictionHistoryItem source)
    {
        Source = source;
    }

    public PredictionHistoryItem Source { get; }

    /// <summary>
    /// A pin marker is prefixed for pinned items. The time is formatted as month-day hour:minute.
    /// </summary>
    public string TimeText => (Source.IsPinned ? "📌 " : string.Empty) + Source.CreatedAt.ToString("MM-dd HH:mm");

    /// <summary>
    /// Shows the play name, the number of picked entries and the target issue.
    /// </summary>
    public string PresetAndParams => $"{Source.PlayName} · {Source.Numbers.Count} 个 · 目标 {Source.TargetIssue}";

    public string Preview => string.Join(" ", Source.Numbers);
}

/// <summary>
/// 历史命中图：对已开奖的预测逐条判定（号码玩法看特码，生肖玩法看特肖），命中为 1、未中为 0
/// </summary>
public partial class PredictionAccuracyChart : ObservableObject
{
    /// <summary>
    /// Called on every render, so the chart always reads the current history.
    /// </summary>
    private readonly Func<IEnumerable<PredictionHistoryItem>> _source;

    [ObservableProperty]
    private ISeries[] series = Array.Empty<ISeries>();

    [ObservableProperty]
    private Axis[] xAxes = Array.Empty<Axis>();

    /// <summary>
    /// The values are only 0 or 1, so the axis is fixed to that range.
    /// </summary>
    [ObservableProperty]
    private Axis[] yAxes = ChartHelper.ValueAxes(0, 1);

    [ObservableProperty]
    private string summary = "暂无已开奖的预测";

    public PredictionAccuracyChart(Func<IEnumerable<PredictionHistoryItem>> source)
    {
        _source = source;
    }

    public void RenderChart()
    {
        var table = GlobalDataManager.MainData;
        var evaluated = new List<(string issue, bool hit)>();
        // Without a table or its display-issue column, nothing is evaluated and the empty summary
        // is shown.
        if (table != null && table.Columns.Contains("displayissue"))
        {
            // Items are taken in creation order. For each one the whole table is scanned, and the
            // first row whose display issue equals the target, or ends with "-" plus the target,
            // is used.
            foreach (var item in _source().OrderBy(h => h.CreatedAt))
            {
                // 数据表的期号可能带彩种前缀（如 CBMO5HK-20261213-222），目标期号不带
                var row = table.Rows.Cast<System.Data.DataRow>()
                    .FirstOrDefault(r => r["displayissue"]?.ToString() is { } issue
                                         && (issue == item.TargetIssue || issue.EndsWith("-" + item.TargetIssue, StringComparison.Ordinal)));
                if (row == null)
                {
                    continue;
                }

                // Zodiac plays compare text against the zodiac column. Number plays parse both
                // sides, so "07" matches 7.
                var actual = item.PlayType == "ANIMAL" ? row["sx7"]?.ToString() : row["特"]?.ToString();
                var hit = item.PlayType == "ANIMAL"
                    ? item.Numbers.Contains(actual ?? string.Empty)
                    : int.TryParse(actual, out var special) && item.Numbers.Any(n => int.TryParse(n, out var v) && v == special);
                // Predictions whose target issue has not appeared in the table were skipped above
                // and are not counted here.
                evaluated.Add((item.TargetIssue, hit));
            }
        }

        Series = new ISeries[]
        {
            new ColumnSeries<double> { Name = "命中", Values = evaluated.Select(e => e.hit ? 1.0 : 0.0).ToArray() }
        };
        XAxes = ChartHelper.LabelAxes(evaluated.Select(e => e.issue));
        // The summary counts only evaluated predictions.
        Summary = evaluated.Count == 0
            ? "暂无已开奖的预测"
            : $"已开奖 {evaluated.Count} 条，命中 {evaluated.Count(e => e.hit)} 条";
    }
}
