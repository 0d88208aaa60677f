/*
 * Shows an advanced analytics report that arrives through the weak-reference messenger, and sends
 * the user's aggression and history settings back out as a message so another component can
 * recompute it. Setting Report from the message handler triggers OnReportChanged, which rebuilds
 * the multi-line Summary and the Findings list; nothing else writes them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CP_ChartAnalysis.Business.Models;
using TalleNia.AppMessages;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 高级分析视图模型：显示 AdvancedAnalyticsChangedMessage 送来的报告（库的 AdvancedAnalyticsService.PerformFullAnalysis）；
    /// “重新分析”以当前激进度与历史期数发出 AdvancedAnalyticsSettingsChangedMessage，由 AdvancedAnalyticsView 重算。
    /// </summary>
    public partial class AdvancedViewModel : ObservableObject
    {
        [ObservableProperty] private float aggressionLevel = 5.0f;
        [ObservableProperty] private int historyPeriod = 300;
        [ObservableProperty] private AdvancedAnalyticsReport? report;
        [ObservableProperty] private string summary = "数据累积中...";

        /// <summary>因子协同与轴心模式，一行一条。</summary>
        public ObservableCollection<string> Findings { get; } = new();

        public AdvancedViewModel()
        {
            // The handler casts the recipient argument instead of capturing this, so the weak
            // registration does not keep the view model alive.
            WeakReferenceMessenger.Default.Register<AdvancedAnalyticsChangedMessage>(this, (r, m) => ((AdvancedViewModel)r).Report = m.Value);
        }

        /// <summary>
        /// Sends only the settings; the new report returns later through the changed message
        /// registered above.
        /// </summary>
        [RelayCommand]
        private void ApplySettings() =>
            WeakReferenceMessenger.Default.Send(new AdvancedAnalyticsSettingsChangedMessage { AggressionLevel = AggressionLevel, HistoryPeriod = HistoryPeriod });

        partial void OnReportChanged(AdvancedAnalyticsReport? value)
        {
            // A null report leaves the previous summary and findings on screen.
            if (value == null) return;
            Summary = $"期号 {value.IssueNumber} · {value.AnalysisTime:HH:mm:ss} · 激进度 {value.AggressionLevel:F1}\n" +
                      $"最佳锚点 B{value.OptimalAnchorIndex}（稳定度 {value.AnchorStabilityScore:P0}）\n" +
                      $"精武7 {value.JingWu7Value:F2} · 精27 {value.Jing27Value:F2} · G 速度 {value.GWeaponSpeedValue:F0}{(value.IsThresholdReached ? "（已达阈值）" : "")}\n" +
                      $"历史对标 {value.MatchedHistoryIssue}：近期 {string.Join(" ", value.CurrentTrend)} / 历史 {string.Join(" ", value.HistoricalTrend)}";
            // The list is rebuilt so synergies come first and patterns after, one line each.
            Findings.Clear();
            foreach (var s in value.AxialSynergies)
                Findings.Add($"{s.StrengthLevel} {s.PredictedValue:D2}（协同 {s.CombinedConfidence:P0}）{string.Join(" + ", s.RuleNames)}");
            foreach (var p in value.AxialPatterns)
                Findings.Add($"{p.Icon} {p.Name} → {p.NextPredictedValue:0.#}（置信 {p.Confidence:P0}）{p.Description}");
        }
    }
}
