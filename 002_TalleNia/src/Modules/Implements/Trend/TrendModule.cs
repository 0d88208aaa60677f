/*
 * Turns the newest 30 issues into one line series of special-ball numbers, oldest on the left. The
 * x-axis is labelled with issue-number tails and the y range is fixed at 0 to 49. Axes come from
 * ChartHelper, and all three arrays are bound properties, so replacing them redraws the chart.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CP_ChartAnalysis.Data.Models;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using Microsoft.Maui;
using TalleNia.Helpers;
using TalleNia.Modules.Core;

namespace TalleNia.Modules.Implements.Trend;

/// <summary>
/// 特码走势模块：近30期特码号码折线图。
/// </summary>
public partial class TrendModule : ModuleBase
{
    /// <summary>图中显示的期数</summary>
    private const int WindowSize = 30;

    private TrendView? _view;

    public override string Id => "trend_chart";
    public override string Name => "特码走势";
    public override string Description => "近30期特码号码走势折线图。";

    public TrendModule()
    {
        Metadata = new ModuleMetadata
        {
            Category = "Trend",
            Icon = "trend_chart"
        };
    }

    [ObservableProperty]
    private ISeries[] trendSeries = System.Array.Empty<ISeries>();

    [ObservableProperty]
    private Axis[] trendXAxes = System.Array.Empty<Axis>();

    [ObservableProperty]
    private Axis[] trendYAxes = System.Array.Empty<Axis>();

    public override IView GetView() => _view ??= new TrendView { BindingContext = this };

    public override Task OnDataUpdatedAsync(List<LotteryIssue> issues)
    {
        // issues 最新在前，图表从旧到新
        var window = issues.Take(WindowSize).Reverse()
            .Where(i => int.TryParse(i.Ball7, out _))
            .ToList();
        if (window.Count == 0) return Task.CompletedTask;

        TrendSeries = new ISeries[]
        {
            new LineSeries<int>
            {
                Name = "特码",
                Values = window.Select(i => int.Parse(i.Ball7)).ToArray()
            }
        };
        TrendXAxes = ChartHelper.LabelAxes(window.Select(i => ShortIssue(i.IssueNumber)));
        TrendYAxes = ChartHelper.ValueAxes(0, 49);

        return Task.CompletedTask;
    }

    /// <summary>期号末 3 位作为横轴标签</summary>
    private static string ShortIssue(string issueNumber)
        => issueNumber.Length <= 3 ? issueNumber : issueNumber[^3..];
}
