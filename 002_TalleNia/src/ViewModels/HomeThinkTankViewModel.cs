/*
 * Keeps the home card's top two zodiac picks. LoadAsync makes sure the last DrawCount draws are
 * loaded, then Compute ranks zodiacs with ZodiacThinkTankScorer and wraps the first two results in
 * ThinkTankTopItem. Compute also reruns on the main thread whenever GlobalDataManager raises
 * OnDataRefreshed, so the card follows later refreshes without another load. While there is no
 * second pick, the Top2 text properties give the view a dash or the grey fallback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data;
using TalleNia.Helpers;

namespace TalleNia.ViewModels;

/// <summary>
/// 首页智囊卡片：生肖智囊评分（ZodiacThinkTankScorer）的前两名，点按进入专家智库
/// </summary>
public partial class HomeThinkTankViewModel : BaseViewModel
{
    /// <summary>
    /// Sets how many draws the loader fetches and the scorer reads, and caps the period count in
    /// the status text.
    /// </summary>
    private const int DrawCount = 50;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTopResults))]
    private ThinkTankTopItem? top1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Top2ZodiacOrDash), nameof(Top2ScoreOrDash), nameof(Top2LevelOrEmpty), nameof(Top2ColorHex))]
    private ThinkTankTopItem? top2;

    public bool HasTopResults => Top1 != null;

    public string Top2ZodiacOrDash => Top2?.Zodiac ?? "-";

    /// <summary>
    /// Shows one decimal place, so a score of 8 appears as "8.0".
    /// </summary>
    public string Top2ScoreOrDash => Top2 == null ? "-" : Top2.TotalScore.ToString("F1");

    public string Top2LevelOrEmpty => Top2?.RecommendationLevel ?? string.Empty;

    public string Top2ColorHex => Top2?.ColorHex ?? ThinkTankTopItem.NormalColorHex;

    public HomeThinkTankViewModel()
    {
        GlobalDataManager.OnDataRefreshed += (_, _) => MainThread.BeginInvokeOnMainThread(Compute);
        // Loading starts in the constructor; a failure is logged and shown in StatusMessage rather
        // than thrown.
        LoadCommand.Execute(null);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            StatusMessage = string.Empty;
            await DrawDataHelper.EnsureLoadedAsync(DrawCount, _cts.Token);
            Compute();
        }
        catch (Exception ex)
        {
            LogHelper.LogError("[HomeThinkTank] 加载失败: " + ex.Message);
            StatusMessage = "加载失败: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenFullThinkTankAsync()
    {
        if (Shell.Current != null)
        {
            await Shell.Current.GoToAsync("ExpertAnalysisPage");
        }
    }

    private void Compute()
    {
        var ranking = ZodiacThinkTankScorer.ComputeFromMainData(10, DrawCount);
        // An empty ranking, or one where no zodiac scores above zero, counts as no data and clears
        // both picks.
        if (ranking.Count == 0 || ranking.All(r => r.TotalScore <= 0))
        {
            Top1 = null;
            Top2 = null;
            StatusMessage = "暂无开奖数据";
            return;
        }

        Top1 = new ThinkTankTopItem(ranking[0]);
        Top2 = ranking.Count > 1 ? new ThinkTankTopItem(ranking[1]) : null;
        // The period count is the smaller of DrawCount and the rows held: with 30 rows the text
        // says 最近 30 期, and with 200 rows it says 最近 50 期.
        StatusMessage = $"基于最近 {Math.Min(DrawCount, GlobalDataManager.MainData?.Rows.Count ?? 0)} 期 · 未来 10 期";
    }
}

/// <summary>
/// 智囊卡片的一名：生肖、综合分、推荐级别，颜色随级别（强力红、推荐橙、普通灰）
/// </summary>
public class ThinkTankTopItem
{
    public const string NormalColorHex = "#7F8C8D";

    public ThinkTankTopItem(ZodiacThinkTankResult result)
    {
        Zodiac = result.Zodiac;
        TotalScore = result.TotalScore;
        RecommendationLevel = result.RecommendationLevel;
        // Any level other than 强力 or 推荐, including an empty one, gets the grey NormalColorHex.
        ColorHex = result.RecommendationLevel switch
        {
            "强力" => "#E74C3C",
            "推荐" => "#F39C12",
            _ => NormalColorHex
        };
    }

    public string Zodiac { get; }
    public double TotalScore { get; }
    public string RecommendationLevel { get; }
    public string ColorHex { get; }
    public Color ScoreColor => Color.FromArgb(ColorHex);
}
