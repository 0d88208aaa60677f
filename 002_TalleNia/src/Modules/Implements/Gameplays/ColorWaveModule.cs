/*
 * Takes the newest 30 issues and maps each special ball to its wave colour name. From that list it
 * derives each colour's share, a roadmap of colour initials from oldest to newest, and a streak
 * reminder for the newest colour. The module is its own binding context, so the observable
 * properties and the roadmap collection update the view directly.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CP_ChartAnalysis.Core.Helpers;
using CP_ChartAnalysis.Data.Models;
using Microsoft.Maui;
using TalleNia.Modules.Core;

namespace TalleNia.Modules.Implements.Gameplays;

/// <summary>
/// 波色模块：近期特码的红/蓝/绿波占比、波色路单，以及同一波色连开的提醒。
/// </summary>
public partial class ColorWaveModule : ModuleBase
{
    /// <summary>统计的期数</summary>
    private const int WindowSize = 30;

    private ColorWaveView? _view;

    public override string Id => "color_wave";
    public override string Name => "波色走势";
    public override string Description => "近30期特码红蓝绿波占比与波色路单，连开提醒。";

    public ColorWaveModule()
    {
        Metadata = new ModuleMetadata
        {
            Category = "Gameplays",
            Icon = "bar_chart"
        };
    }

    [ObservableProperty]
    private string redPercent = "红波 --";

    [ObservableProperty]
    private string bluePercent = "蓝波 --";

    [ObservableProperty]
    private string greenPercent = "绿波 --";

    /// <summary>波色路单（旧 → 新）</summary>
    public ObservableCollection<string> ColorRoadmap { get; } = new();

    [ObservableProperty]
    private bool isExpanded = true;

    [ObservableProperty]
    private string reminderLevel = string.Empty;

    [ObservableProperty]
    private string reminderText = string.Empty;

    public override IView GetView() => _view ??= new ColorWaveView { BindingContext = this };

    public override Task OnDataUpdatedAsync(List<LotteryIssue> issues)
    {
        // issues 最新在前
        var colors = issues.Take(WindowSize).Select(i => WaveColorHelper.GetColorName(i.Ball7)).ToList();
        // An empty issue list leaves the previous figures on screen.
        if (colors.Count == 0) return Task.CompletedTask;

        // Each share is shown with at most one decimal place: 12 red out of 30 gives "红波 40%", and
        // 7 out of 30 gives "红波 23.3%".
        string Percent(string color) => $"{color} {colors.Count(c => c == color) * 100.0 / colors.Count:0.#}%";
        RedPercent = Percent("红波");
        BluePercent = Percent("蓝波");
        GreenPercent = Percent("绿波");

        ColorRoadmap.Clear();
        // The list is newest first, so it is walked backwards to make the roadmap run from oldest
        // to newest. Each entry keeps only its first character, and an empty name stays empty.
        foreach (var color in Enumerable.Reverse(colors))
        {
            ColorRoadmap.Add(color.Length > 0 ? color.Substring(0, 1) : color);
        }

        var latest = colors[0];
        // The streak counts from the newest issue until the colour changes. Five or more gives the
        // high warning, three or four a hint, and anything less reads as normal.
        var streak = colors.TakeWhile(c => c == latest).Count();
        (ReminderLevel, ReminderText) = streak switch
        {
            >= 5 => ("⚠️ 高", $"{latest}已连开 {streak} 期，注意转波"),
            >= 3 => ("提示", $"{latest}已连开 {streak} 期"),
            _ => ("正常", $"最新特码为{latest}，暂无连开")
        };

        return Task.CompletedTask;
    }
}
