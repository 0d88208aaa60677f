/*
 * Produces lucky numbers on demand by running the formula engine's lucky-area analysis and reading
 * two-digit numbers from one marked line of its text report. GenerateNumbers first syncs 50
 * issues, then reloads the engine and runs the analysis off the UI thread. It refills LuckyNumbers
 * and plays a success cue if numbers were found, or an error cue if none were.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.GarravanDialog.Business;
using CP_ChartAnalysis.GarravanDialog.Models;
using Microsoft.Maui;
using TalleNia.Modules.Core;
using TalleNia.Services;

namespace TalleNia.Modules.Implements.Gameplays;

/// <summary>
/// 摇一摇幸运号：用公式引擎的“幸运区域分析”（近50期热码 + 冷码回补 + 随机惊喜）摇出本期幸运号码。
/// </summary>
public partial class ShakeModule : ModuleBase
{
    /// <summary>幸运区域分析至少需要的期数</summary>
    private const int RequiredDepth = 50;

    private const string LuckyMarker = "本期幸运推荐:";

    private ShakeModuleView? _view;

    public override string Id => "shake_lucky";
    public override string Name => "摇一摇幸运号";
    public override string Description => "结合热码惯性与冷码回补，摇出本期幸运号码。";

    public ShakeModule()
    {
        Metadata = new ModuleMetadata
        {
            Category = "Gameplays",
            Icon = "shake"
        };
    }

    public ObservableCollection<string> LuckyNumbers { get; } = new();

    [ObservableProperty]
    private bool isShaking;

    public override IView GetView() => _view ??= new ShakeModuleView { BindingContext = this };

    [RelayCommand]
    private async Task GenerateNumbers()
    {
        // IsShaking blocks a second run while one is in progress; the finally block clears it even
        // on failure.
        if (IsShaking) return;
        IsShaking = true;
        try
        {
            // 先确保当前彩种至少 50 期已写入全局数据表，再让公式引擎载入
            await LotterySyncManager.Instance.GetRecentIssuesAsync(GlobalDataManager.CurrentLotteryType, RequiredDepth);
            await XyCalculator.Instance.InitDataAsync();
            var report = await Task.Run(() => XyCalculator.Instance.MakeXy1XinyunQy(default(XiaZhu), new StepOfFangan(), 0));

            var numbers = ParseLuckyNumbers(report);
            LuckyNumbers.Clear();
            foreach (var n in numbers) LuckyNumbers.Add(n);

            if (numbers.Count > 0) await AudioService.Instance.PlaySuccessAsync();
            else await AudioService.Instance.PlayErrorAsync();
        }
        catch (Exception ex)
        {
            // Failures only go to debug output. A failure before the list is refilled leaves it as
            // it was.
            System.Diagnostics.Debug.WriteLine($"[ShakeModule] 生成幸运号失败: {ex.Message}");
        }
        finally
        {
            IsShaking = false;
        }
    }

    /// <summary>取报告中“本期幸运推荐:”一行的两位数号码</summary>
    private static List<string> ParseLuckyNumbers(string report)
    {
        var result = new List<string>();
        var index = report?.IndexOf(LuckyMarker, StringComparison.Ordinal) ?? -1;
        if (index < 0) return result;

        // Reads only the rest of the marker's line and keeps each two-digit match once, in
        // first-seen order. For example, "07 12 07 33" gives 07, 12, 33.
        var line = report!.Substring(index + LuckyMarker.Length).Split('\n')[0];
        foreach (Match m in Regex.Matches(line, @"\d{2}"))
        {
            if (!result.Contains(m.Value)) result.Add(m.Value);
        }
        return result;
    }
}
