/*
 * Draws the twelve zodiac think-tank total scores as one closed polar line. LoadDataAsync makes
 * sure 50 draws are loaded and then calls Render. Data-refresh events re-render on the main
 * thread. Dispose unsubscribes from the static GlobalDataManager event.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using TalleNia.Helpers;

namespace TalleNia.ViewModels;

/// <summary>
/// 战略雷达：十二生肖的智囊综合分（ZodiacThinkTankScorer）画成雷达图，按生肖固定顺序
/// </summary>
public partial class StrategicRadarViewModel : BaseViewModel
{
    private const int DrawCount = 50;

    [ObservableProperty]
    private ISeries[] series = Array.Empty<ISeries>();

    [ObservableProperty]
    private PolarAxis[] angleAxes = ChartHelper.AngleAxes(ZodiacMappingHelper.GetAllZodiacs());

    /// <summary>
    /// The radius scale is fixed at 0–100 and does not adapt to the scores.
    /// </summary>
    [ObservableProperty]
    private PolarAxis[] radiusAxes = ChartHelper.RadiusAxes(0, 100);

    [ObservableProperty]
    private bool isExpanded = true;

    public StrategicRadarViewModel()
    {
        Title = "战略雷达";
        GlobalDataManager.OnDataRefreshed += OnDataRefreshed;
        // Starts loading without awaiting, so the chart is empty until the command finishes.
        LoadDataCommand.Execute(null);
    }

    [RelayCommand]
    private void ToggleExpanded() => IsExpanded = !IsExpanded;

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        IsBusy = true;
        try
        {
            await DrawDataHelper.EnsureLoadedAsync(DrawCount, _cts.Token);
            Render();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogHelper.LogError("[StrategicRadar] 加载失败: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Render()
    {
        // ToDictionary throws if the scorer returns the same zodiac twice.
        var scores = ZodiacThinkTankScorer.ComputeFromMainData(10, DrawCount)
            .ToDictionary(r => r.Zodiac, r => r.TotalScore);
        Series = new ISeries[]
        {
            new PolarLineSeries<double>
            {
                Name = "智囊评分",
                Values = ZodiacMappingHelper.GetAllZodiacs().Select(z => scores.TryGetValue(z, out var s) ? s : 0).ToArray(),
                IsClosed = true,
                GeometrySize = 6
            }
        };
    }

    private void OnDataRefreshed(object? sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(Render);
    }

    public override void Dispose()
    {
        GlobalDataManager.OnDataRefreshed -= OnDataRefreshed;
        base.Dispose();
    }
}
