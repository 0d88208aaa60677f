/*
 * Turns anomaly results into a column of labels, one per result in the given order, showing
 * zodiac, count, Z score and status text; rows whose zodiac appears in the anomaly list are bold,
 * and an empty result list shows a single placeholder line instead.
 */
using CP_ChartAnalysis.Business.Models;
using TalleNia.Services;

namespace TalleNia.Views.Tools;

/// <summary>
/// 开头遗漏：列出频次异常检测的结果（生肖、出现次数、Z 值、冷热状态），并标出异常生肖
/// </summary>
public class BeginningMissesView : ContentView
{
    public BeginningMissesView(IReadOnlyList<string> anomalyZodiacs, IReadOnlyList<AnomalyResult> results)
    {
        ApplyLanguageTexts(anomalyZodiacs, results);
    }

    /// <summary>
    /// Each call rebuilds every label from the current Lang texts and replaces Content outright.
    /// Results must not be null, because Count is read first.
    /// </summary>
    public void ApplyLanguageTexts(IReadOnlyList<string> anomalyZodiacs, IReadOnlyList<AnomalyResult> results)
    {
        var layout = new VerticalStackLayout { Spacing = 4 };
        if (results.Count == 0)
        {
            layout.Children.Add(new Label { Text = Lang.BeginningMisses_Empty, FontSize = 12 });
        }

        foreach (var result in results)
        {
            layout.Children.Add(new Label
            {
                Text = Lang.BeginningMisses_Row(result.Zodiac, result.Frequency, result.FormattedZScore, Lang.AnomalyStatusText(result.Status)),
                FontSize = 12,
                FontAttributes = anomalyZodiacs.Contains(result.Zodiac) ? FontAttributes.Bold : FontAttributes.None
            });
        }

        Content = layout;
    }
}
