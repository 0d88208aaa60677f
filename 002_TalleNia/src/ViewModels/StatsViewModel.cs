/*
 * Requests 200 recent issues for the current lottery type, then counts the 15 most frequent
 * seventh-ball numbers and up to 12 most frequent seventh-animal values on a background thread. It
 * publishes the results to the bound collections on the main thread. The constructor subscribes to
 * GlobalDataManager.OnDataRefreshed and starts a first load, each refresh event reloads, and
 * Dispose unsubscribes. IsRefreshing stays true for the whole load and is reset in finally.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Models;
using CP_ChartAnalysis.Data.Services;
using TalleNia.Helpers;
using TalleNia.Models;
using System.Collections.ObjectModel;

namespace TalleNia.ViewModels;

public partial class StatsViewModel : BaseViewModel
{
    [ObservableProperty]
    bool isRefreshing;

    [ObservableProperty]
    ObservableCollection<NumberStatistics> topNumbers = new();

    [ObservableProperty]
    ObservableCollection<ZodiacCountPair> topZodiacs = new();

    public StatsViewModel()
    {
        TopNumbers = new ObservableCollection<NumberStatistics>();
        TopZodiacs = new ObservableCollection<ZodiacCountPair>();

        // The static event holds a reference to this instance until Dispose removes the handler.
        GlobalDataManager.OnDataRefreshed += OnDataRefreshed;
        LoadDataCommand.Execute(null);
    }

    /// <summary>
    /// Queues the reload onto the main thread so the command and the collection updates start
    /// there.
    /// </summary>
    private void OnDataRefreshed(object? sender, EventArgs e) =>
        MainThread.BeginInvokeOnMainThread(() => LoadDataCommand.Execute(null));

    public override void Dispose()
    {
        GlobalDataManager.OnDataRefreshed -= OnDataRefreshed;
        base.Dispose();
    }

    [ObservableProperty]
    string headerText = "神算命中率统计追踪";

    [ObservableProperty]
    string subHeaderText = "正在加载真实开奖数据...";

    [RelayCommand]
    async Task LoadDataAsync()
    {
        IsRefreshing = true;
        try
        {
            var lotteryType = DrawDataHelper.CurrentLotteryType;
            // Falls back to the raw type code when no display name is registered.
            var typeName = MobileLotteryApiClient.DisplayNames.GetValueOrDefault(lotteryType) ?? lotteryType;
            SubHeaderText = $"正在获取 {typeName} 历史数据...";

            // 真实数据：200 期
            var issues = await MobileLotteryApiClient.Instance.FetchRecentAsync(lotteryType, 200)
                .ConfigureAwait(false);
            // An empty or null result ends the load early, and the lists keep their previous
            // contents.
            if (issues == null || issues.Count == 0)
            {
                SubHeaderText = "暂无网络数据，请检查连接";
                return;
            }

            // Counting runs on a thread-pool thread.
            var stats = await Task.Run(() => ComputeStats(issues, typeName)).ConfigureAwait(false);

            // The bound collections are cleared and refilled in place rather than replaced.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                TopNumbers.Clear();
                foreach (var n in stats.hot) TopNumbers.Add(n);
                TopZodiacs.Clear();
                foreach (var z in stats.zodiacPairs) TopZodiacs.Add(z);
                HeaderText = $"{typeName} — 神算命中率统计";
                SubHeaderText = $"基于近 {issues.Count} 期真实开奖数据分析";
            });
        }
        catch (Exception ex)
        {
            // Lists and header are left unchanged on failure; only the sub-header shows the
            // message.
            SubHeaderText = $"加载失败: {ex.Message}";
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    // 基于真实数据计算热门号码（出现频次前15）和生肖频次
    private (List<NumberStatistics> hot, List<ZodiacCountPair> zodiacPairs) ComputeStats(
        List<CP_ChartAnalysis.Data.Models.LotteryIssue> issues, string typeName)
    {
        // 热门号码：按第七球 Ball7 统计出现最多的前15个
        var hotGroups = issues
            .Where(i => int.TryParse(i.Ball7, out _))
            .GroupBy(i => int.Parse(i.Ball7))
            .OrderByDescending(g => g.Count())
            .Take(15)
            .ToList();

        // Percentages divide by all issues, including those whose Ball7 does not parse.
        var totalIssues = issues.Count;
        var hot = hotGroups
            .Select((g, idx) =>
            {
                var pct = (double)g.Count() / totalIssues * 100;
                // Weight drops five points per rank, from 1.0 at rank 0 down to 0.30 at rank 14.
                // For example, 20 of 200 issues at rank 2 gives pct 10 and a score of 10 × 0.9 =
                // 9.
                var weightedScore = pct * (1.0 - idx * 0.05);
                return new NumberStatistics
                {
                    Number = g.Key,
                    Count = g.Count(),
                    Percentage = Math.Round(pct, 1),
                    WeightedScore = Math.Round(weightedScore, 2),
                    FinalScore = Math.Round(weightedScore, 2)
                };
            })
            .ToList();

        // 生肖频次
        var zodiacGroups = issues
            .Where(i => !string.IsNullOrEmpty(i.Animal7))
            .GroupBy(i => i.Animal7!)
            .OrderByDescending(g => g.Count())
            .Take(12)
            .Select(g => new ZodiacCountPair { Key = g.Key!, Value = g.Count() })
            .ToList();

        // Zodiac pairs skip empty Animal7 values and keep at most 12 groups.
        return (hot, zodiacGroups);
    }
}
