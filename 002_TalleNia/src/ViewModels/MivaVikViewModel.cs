/*
 * Loads the latest HistoryDepth draws, then scans zodiac frequencies for Z-Score anomalies over
 * the last AnomalyWindow draws and lists them by strength. DeepAnalyzeAsync hands those anomalies
 * to MivaVikIntelligenceEngine and spreads the returned insight across the bound text properties,
 * the evidence list and the resonance rows. Collections and bound values are changed inside
 * main-thread blocks. ClearInsight puts the report fields back to their starting state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CP_ChartAnalysis;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Services.AI;
using CP_ChartAnalysis.Data;
using Microsoft.Maui.ApplicationModel;
using TalleNia.Helpers;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 家益（MivaVik）智研页：载入最近开奖并做生肖 Z-Score 异常监控，
    /// 再由库的 MivaVikIntelligenceEngine 交给大模型出深度研判（结论、证据、风险、战术、三期共振图）。
    /// </summary>
    public partial class MivaVikViewModel : BaseViewModel
    {
        /// <summary>
        /// Number of recent draws fetched; the status text reports how many actually arrived.
        /// </summary>
        private const int HistoryDepth = 50;
        /// <summary>
        /// Anomaly window in draws; the same value appears in the status text.
        /// </summary>
        private const int AnomalyWindow = 30;

        public ObservableCollection<AnomalyResult> Anomalies { get; } = new();
        public ObservableCollection<InsightEvidenceNode> EvidenceNodes { get; } = new();
        public ObservableCollection<ResonanceRowView> ResonanceRows { get; } = new();

        [ObservableProperty] private string statusText = "正在载入开奖数据...";
        [ObservableProperty] private string currentPeriod = "---";
        [ObservableProperty] private string nextPeriod = "---";
        [ObservableProperty] private bool isRefreshing;
        [ObservableProperty] private bool isAnalyzing;
        [ObservableProperty] private bool hasInsight;
        [ObservableProperty] private string conclusion = "点击“深度研判”生成家益智研报告";
        [ObservableProperty] private string riskAssessment = string.Empty;
        [ObservableProperty] private string tacticalAction = string.Empty;
        [ObservableProperty] private double confidenceScore;
        [ObservableProperty] private string focusTagsText = string.Empty;
        [ObservableProperty] private string selfCorrectionNote = string.Empty;
        [ObservableProperty] private string resonanceIssuesText = string.Empty;

        public MivaVikViewModel()
        {
            Title = "家益";
            // Fire-and-forget; LoadDataAsync reports its own errors in StatusText.
            _ = LoadDataAsync();
        }

        [RelayCommand]
        private async Task LoadDataAsync()
        {
            // A call made while loading returns at once; only calls that get past this check reset
            // IsRefreshing in the finally block.
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                var type = DrawDataHelper.CurrentLotteryType;
                var issues = await DrawDataHelper.LoadRecentAsync(HistoryDepth, _cts.Token);
                if (issues.Count == 0)
                {
                    StatusText = "未获取到开奖数据";
                    return;
                }

                // Works on GlobalDataManager.DataContainer rather than on issues, so it must run
                // after LoadRecentAsync has synced the data.
                var anomalies = DetectAnomalies();
                var current = issues[0].IssueNumber;
                // The next period is derived from the newest issue number and the current lottery
                // type.
                var next = GlobalDataManager.CalculateNextIssue(current, type, true);

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    CurrentPeriod = current;
                    NextPeriod = next;
                    Anomalies.Clear();
                    // Sorted by absolute Z-Score, so -2.5 comes before 1.8.
                    foreach (var a in anomalies.OrderByDescending(a => Math.Abs(a.ZScore))) Anomalies.Add(a);
                    // Only Hot and Cold results count as anomalies here, even though every result
                    // is listed.
                    StatusText = $"已载入 {issues.Count} 期，近 {AnomalyWindow} 期生肖异常 {anomalies.Count(a => a.Status is AnomalyStatus.Hot or AnomalyStatus.Cold)} 个";
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[MivaVik] 载入失败: {ex.Message}");
                StatusText = "载入失败: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
                IsRefreshing = false;
            }
        }

        /// <summary>对全局开奖表（刚同步的数据）做生肖频率 Z-Score 异常检测。</summary>
        private static List<AnomalyResult> DetectAnomalies()
        {
            var provider = new DataContainerZodiacProvider(GlobalDataManager.DataContainer);
            var analysis = new ZodiacAnalysisServiceNew(provider, new ZodiacConfigService("生肖.ini"));
            return new AnomalyDetectionService(provider, analysis).DetectAnomalies(AnomalyWindow);
        }

        [RelayCommand]
        private async Task DeepAnalyzeAsync()
        {
            if (IsAnalyzing) return;
            // With the model disabled only Conclusion changes; IsAnalyzing and StatusText are left
            // untouched.
            if (!ConfigService.Instance.EnableLLM)
            {
                Conclusion = "⚠️ AI 功能已禁用。请前往“设置 → AI与分析”中开启。";
                return;
            }

            IsAnalyzing = true;
            StatusText = "家益智研引擎正在研判...";
            try
            {
                // If nothing is listed yet, this reloads first; that reload does nothing if a load
                // is already running, and the engine then gets the current, possibly empty, list.
                if (Anomalies.Count == 0) await LoadDataAsync();
                var type = DrawDataHelper.CurrentLotteryType;
                // The engine receives a copy of Anomalies, so later changes to the collection do
                // not affect this request.
                var insight = await MivaVikIntelligenceEngine.Instance.GetDeepAnalysisAsync(type, Anomalies.ToList(), _cts.Token);
                await MainThread.InvokeOnMainThreadAsync(() => ShowInsight(insight));
                // A confidence of 0 or less counts as unfinished; 0.72 is shown as 72 percent.
                StatusText = insight.ConfidenceScore > 0 ? $"研判完成 · 置信度 {insight.ConfidenceScore:P0}" : "研判未完成";
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[MivaVik] 研判失败: {ex.Message}");
                StatusText = "研判失败: " + ex.Message;
            }
            finally
            {
                IsAnalyzing = false;
            }
        }

        private void ShowInsight(MivaVikDeepInsight insight)
        {
            Conclusion = insight.Conclusion;
            RiskAssessment = insight.RiskAssessment;
            TacticalAction = insight.TacticalAction;
            ConfidenceScore = insight.ConfidenceScore;
            // Null lists from the engine become empty, so tags, evidence and rows simply come out
            // blank.
            FocusTagsText = string.Join(" · ", insight.FocusTags ?? new List<string>());
            SelfCorrectionNote = insight.SelfCorrectionNote;

            EvidenceNodes.Clear();
            foreach (var node in insight.EvidenceNodes ?? new List<InsightEvidenceNode>()) EvidenceNodes.Add(node);

            ResonanceRows.Clear();
            var map = insight.QuantumResonanceMap;
            // Without a resonance map, the issue header is empty and no rows are added.
            ResonanceIssuesText = map == null ? string.Empty : string.Join("  |  ", map.Issues);
            foreach (var row in map?.Rows ?? new List<ResonanceRow>()) ResonanceRows.Add(new ResonanceRowView(row));

            // Set last, so the report area shows only after every field is filled.
            HasInsight = true;
        }

        [RelayCommand]
        private void ClearInsight()
        {
            // Restores the same prompt text the field starts with.
            Conclusion = "点击“深度研判”生成家益智研报告";
            RiskAssessment = TacticalAction = FocusTagsText = SelfCorrectionNote = ResonanceIssuesText = string.Empty;
            ConfidenceScore = 0;
            EvidenceNodes.Clear();
            ResonanceRows.Clear();
            HasInsight = false;
        }
    }

    /// <summary>共振图一行：生肖与未来三期的强度（百分比文字）。</summary>
    public sealed class ResonanceRowView
    {
        /// <summary>
        /// Turns one resonance row into display text: each intensity is shown as a whole percent,
        /// separated by three spaces. Peak is the largest value, so [0.4, 0.85, 0.6] gives 0.85,
        /// and a null or empty map gives 0.
        /// </summary>
        public ResonanceRowView(ResonanceRow row)
        {
            Symbol = row.Symbol;
            IntensityText = string.Join("   ", (row.IntensityMap ?? new List<double>()).Select(v => v.ToString("P0")));
            Peak = row.IntensityMap is { Count: > 0 } m ? m.Max() : 0;
        }

        public string Symbol { get; }
        public string IntensityText { get; }
        public double Peak { get; }
    }
}
