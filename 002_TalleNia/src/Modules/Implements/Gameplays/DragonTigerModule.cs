/*
 * Compares the first ball with the special ball over the newest 50 issues and labels each issue 龙
 * or 虎. It then counts both sides, groups the labels into consecutive runs and warns about the
 * current run. Issues where either ball won't parse, or where the two balls are equal, get no
 * label, so the counts can total fewer than 50.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CP_ChartAnalysis.Data.Models;
using Microsoft.Maui;
using TalleNia.Modules.Core;

namespace TalleNia.Modules.Implements.Gameplays;

/// <summary>
/// 龙虎模块：正一（第一球）大于特码为“龙”，小于为“虎”；统计近期龙虎次数、按连开分段的路单与长龙提醒。
/// </summary>
public partial class DragonTigerModule : ModuleBase
{
    /// <summary>统计的期数</summary>
    private const int WindowSize = 50;

    /// <summary>路单最多显示的段数</summary>
    private const int MaxRoadmapRuns = 12;

    private DragonTigerView? _view;

    public override string Id => "dragon_tiger";
    public override string Name => "龙虎路单";
    public override string Description => "正一与特码比大小：近50期龙虎统计、路单与长龙提醒。";

    public DragonTigerModule()
    {
        Metadata = new ModuleMetadata
        {
            Category = "Gameplays",
            Icon = "analysis"
        };
    }

    [ObservableProperty]
    private int dragonCount;

    [ObservableProperty]
    private int tigerCount;

    /// <summary>路单：每段为一次连开（旧 → 新）</summary>
    public ObservableCollection<List<string>> DragonTigerRoadmap { get; } = new();

    [ObservableProperty]
    private bool isExpanded;

    [ObservableProperty]
    private string reminderLevel = string.Empty;

    [ObservableProperty]
    private string reminderText = string.Empty;

    public override IView GetView() => _view ??= new DragonTigerView { BindingContext = this };

    public override Task OnDataUpdatedAsync(List<LotteryIssue> issues)
    {
        // issues 最新在前；号码不全的期跳过
        var results = new List<string>();
        foreach (var issue in issues.Take(WindowSize))
        {
            if (!int.TryParse(issue.Ball1, out var first) || !int.TryParse(issue.Ball7, out var special)) continue;
            if (first == special) continue;
            results.Add(first > special ? "龙" : "虎");
        }
        // If no issue was labelled, the earlier figures stay unchanged.
        if (results.Count == 0) return Task.CompletedTask;

        DragonCount = results.Count(r => r == "龙");
        TigerCount = results.Count - DragonCount;

        var runs = new List<List<string>>();
        // Runs are built from oldest to newest. Newest-first 龙,龙,虎 is walked as 虎 then 龙,龙, which
        // gives the runs [虎] and [龙,龙].
        foreach (var r in Enumerable.Reverse(results))
        {
            if (runs.Count > 0 && runs[^1][0] == r) runs[^1].Add(r);
            else runs.Add(new List<string> { r });
        }

        DragonTigerRoadmap.Clear();
        // Only the newest twelve runs are shown; with fewer runs, Skip(0) keeps them all.
        foreach (var run in runs.Skip(System.Math.Max(0, runs.Count - MaxRoadmapRuns)))
        {
            DragonTigerRoadmap.Add(run);
        }

        // The last run is the current streak. In the example above its length is 2, which reads as
        // normal.
        var streak = runs[^1].Count;
        var side = runs[^1][0];
        (ReminderLevel, ReminderText) = streak switch
        {
            >= 5 => ("⚠️ 长龙", $"{side}已连开 {streak} 期"),
            >= 3 => ("提示", $"{side}已连开 {streak} 期"),
            _ => ("正常", $"最新开{side}，暂无长龙")
        };

        return Task.CompletedTask;
    }
}
