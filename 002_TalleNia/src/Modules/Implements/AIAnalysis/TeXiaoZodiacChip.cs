/*
 * Wraps one zodiac with an exclusion flag. The generated ToggleCutCommand flips IsExcluded, and
 * both properties notify bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TalleNia.Modules.Implements.AIAnalysis;

/// <summary>
/// 特肖芯片：一个生肖，点按切换是否“杀掉”（排除）。
/// </summary>
public partial class TeXiaoZodiacChip : ObservableObject
{
    [ObservableProperty]
    private string zodiac = string.Empty;

    [ObservableProperty]
    private bool isExcluded;

    [RelayCommand]
    private void ToggleCut() => IsExcluded = !IsExcluded;
}
