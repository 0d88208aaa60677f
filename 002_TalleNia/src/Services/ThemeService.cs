/*
 * Stores the chosen theme index in Preferences and applies it by setting Application.UserAppTheme
 * and leaving exactly one LightColors or DarkColors dictionary in the merged resources. Indexes
 * are clamped to 0–2 both when saved and when read.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using TalleNia.Resources.Styles;

namespace TalleNia;

/// <summary>
/// 主题服务：跟随系统 / 浅色 / 深色。选择保存在 Preferences，应用时切换 Application 的
/// UserAppTheme，并把合并字典中的 LightColors/DarkColors 换成所选的一套（页面颜色都走 DynamicResource）。
/// </summary>
public interface IThemeService
{
    IReadOnlyList<string> ThemeModes { get; }

    /// <summary>已保存的主题序号（ThemeModes 中的位置）。</summary>
    int CurrentIndex { get; }

    /// <summary>保存并立即应用 ThemeModes 中第 index 个主题。</summary>
    void Apply(int index);

    /// <summary>按已保存的选择应用主题（启动或进入设置页时调用）。</summary>
    static void ApplyFromPreferences() => ThemeService.ApplyIndex(ThemeService.SavedIndex);
}

public class ThemeService : IThemeService
{
    public const string PreferenceKey = "AppThemeMode";

    private static readonly string[] Modes = { "跟随系统", "浅色模式", "深色模式" };

    public IReadOnlyList<string> ThemeModes => Modes;

    public int CurrentIndex => SavedIndex;

    /// <summary>
    /// Out-of-range stored values fall back to the nearest mode: a stored 7 reads as 2 (dark), and
    /// a stored -1 reads as 0 (follow system).
    /// </summary>
    internal static int SavedIndex => Math.Clamp(Preferences.Default.Get(PreferenceKey, 0), 0, Modes.Length - 1);

    public void Apply(int index)
    {
        index = Math.Clamp(index, 0, Modes.Length - 1);
        Preferences.Default.Set(PreferenceKey, index);
        ApplyIndex(index);
    }

    internal static void ApplyIndex(int index)
    {
        var app = Application.Current;
        // Before an Application exists this does nothing. The saved value is still picked up on a
        // later call.
        if (app == null) return;

        var theme = index switch { 1 => AppTheme.Light, 2 => AppTheme.Dark, _ => AppTheme.Unspecified };
        app.UserAppTheme = theme;
        // With follow-system, the color set follows RequestedTheme as it is at the moment of the
        // call.
        var effective = theme == AppTheme.Unspecified ? app.RequestedTheme : theme;

        var merged = app.Resources.MergedDictionaries;
        bool wantDark = effective == AppTheme.Dark;
        var present = merged.Where(d => d is LightColors or DarkColors).ToList();
        // The swap is skipped when exactly one matching set is present. Otherwise every light or
        // dark set is removed and a fresh one added, which also clears duplicates.
        if (present.Count == 1 && (present[0] is DarkColors) == wantDark) return;

        foreach (var d in present) merged.Remove(d);
        merged.Add(wantDark ? new DarkColors() : new LightColors());
    }
}
