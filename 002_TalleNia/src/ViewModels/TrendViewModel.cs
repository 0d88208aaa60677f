/*
 * Plots the special number and the mean of the six regular numbers for the latest draws, from
 * GlobalDataManager.MainData, oldest to newest. LoadDataAsync makes sure 50 draws are loaded
 * before Render. Data-refresh events re-render on the main thread. TrendChartViewModel inherits
 * all of this unchanged.
 */
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Data;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using TalleNia.Helpers;

namespace TalleNia.ViewModels;

/// <summary>
/// 走势图：最近开奖的特码与平码均值随期号的走势（旧 → 新）
/// </summary>
public partial class TrendViewModel : BaseViewModel
{
    private const int DrawCount = 50;

    [ObservableProperty]
    private ISeries[] series = Array.Empty<ISeries>();

    [ObservableProperty]
    private Axis[] xAxes = Array.Empty<Axis>();

    /// <summary>
    /// The Y axis is fixed at 0–50 and is labelled with the numbers.
    /// </summary>
    [ObservableProperty]
    private Axis[] yAxes = ChartHelper.ValueAxes(0, 50, "号码");

    [ObservableProperty]
    private string statusMessage = string.Empty;

    public TrendViewModel()
    {
        Title = "走势图";
        GlobalDataManager.OnDataRefreshed += OnDataRefreshed;
        LoadDataCommand.Execute(null);
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        IsBusy = true;
        try
        {
            StatusMessage = "正在获取开奖数据...";
            await DrawDataHelper.EnsureLoadedAsync(DrawCount, _cts.Token);
            Render();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogHelper.LogError("[Trend] 加载失败: " + ex.Message);
            StatusMessage = "加载失败: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// 从全局数据表取最近的开奖，按期号从旧到新画出特码与平码均值
    /// </summary>
    private void Render()
    {
        var table = GlobalDataManager.MainData;
        // A missing table, zero rows or no 特 column leaves the previous series in place and only
        // updates the status.
        if (table == null || table.Rows.Count == 0 || !table.Columns.Contains("特"))
        {
            StatusMessage = "暂无开奖数据";
            return;
        }

        // Rows whose 特 is not an integer are dropped. Issues are sorted by ordinal string
        // comparison, which matches draw order only when the issue strings share one width.
        // TakeLast then keeps the newest 50.
        var rows = table.Rows.Cast<DataRow>()
            .Where(r => int.TryParse(r["特"]?.ToString(), out _))
            .OrderBy(r => r["displayissue"]?.ToString(), StringComparer.Ordinal)
            .TakeLast(DrawCount)
            .ToList();

        Series = new ISeries[]
        {
            new LineSeries<double>
            {
                Name = "特码",
                Values = rows.Select(r => (double)int.Parse(r["特"].ToString()!)).ToArray(),
                GeometrySize = 6
            },
            new LineSeries<double>
            {
                Name = "平码均值",
                Values = rows.Select(r => new[] { "一", "二", "三", "四", "五", "六" }
                    .Select(c => int.TryParse(r[c]?.ToString(), out var v) ? v : 0)
                    .Average()).ToArray(),
                GeometrySize = 0
            }
        };
        // Labels come from the same ordered rows, so each issue lines up with its two points.
        XAxes = ChartHelper.LabelAxes(rows.Select(r => r["displayissue"]?.ToString() ?? string.Empty), "期号");
        // The count shown can be below 50 when fewer rows have a valid 特.
        StatusMessage = $"最近 {rows.Count} 期走势";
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

/// <summary>
/// 走势图视图模型（与 TrendViewModel 相同）
/// </summary>
public partial class TrendChartViewModel : TrendViewModel
{
}
