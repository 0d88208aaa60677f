/*
 * Shows recent draws of the current lottery in two lists that share the same row objects: a short
 * preview, and the full list for the modal full-screen page. LoadAsync fetches issues and converts
 * each one through the analysis hub's Repair into a display row. It then replaces both lists on
 * the main thread and reapplies the highlight, so a selected number survives reloads. A hydration
 * message reporting new draws for the same lottery triggers a reload. The _disposed flag is
 * checked before and after the fetch, so a released view model stops updating.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CP_ChartAnalysis.Data;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Graphics;
using TalleNia.AppMessages;
using TalleNia.Models;
using TalleNia.Modules.Implements.History;
using TalleNia.Services;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 开奖展示台：当前彩种近期开奖（含波色、五行、家野），可复制整行、高亮某个号码、全屏查看更多期。
    /// </summary>
    public partial class HistoryStandViewModel : BaseViewModel
    {
        /// <summary>模块卡片内显示的期数</summary>
        private const int PreviewCount = 10;

        /// <summary>全屏页显示的期数</summary>
        private const int FullCount = 100;

        private static readonly Color HighlightColor = Colors.Gold;

        public ObservableCollection<HistoryStandRow> HistoryRows { get; } = new();
        public ObservableCollection<HistoryStandRow> FullHistoryRows { get; } = new();

        /// <summary>当前高亮的号码（两位数字），再次点按同一号码取消</summary>
        [ObservableProperty]
        private string? highlightedBall;

        public HistoryStandViewModel()
        {
            Title = "开奖展示台";

            // 当前彩种写入新开奖后重新加载
            WeakReferenceMessenger.Default.Register<DataHydratedMessage>(this, (r, m) =>
            {
                // Ignores messages after disposal and those that report no new draws.
                if (_disposed || m.NewCount <= 0) return;
                if (!LotterySyncManager.IsSameLottery(m.LotteryType, GlobalDataManager.CurrentLotteryType)) return;
                MainThread.BeginInvokeOnMainThread(() => _ = LoadAsync());
            });

            // The initial load is not awaited; its errors are caught inside LoadAsync.
            _ = LoadAsync();
        }

        /// <summary>加载当前彩种的近期开奖并转换为展示行</summary>
        public async Task LoadAsync()
        {
            if (_disposed) return;
            IsBusy = true;
            try
            {
                // One fetch of 100 covers both lists; the preview takes the first 10 rows.
                var issues = await LotterySyncManager.Instance.GetRecentIssuesAsync(GlobalDataManager.CurrentLotteryType, FullCount);
                var rows = issues.Select(i => AnalysisHubService.Instance.Repair(i, null)).ToList();

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // Disposal can happen while the fetch is awaited, and in that case the UI
                    // update is skipped.
                    if (_disposed) return;
                    FullHistoryRows.Clear();
                    HistoryRows.Clear();
                    foreach (var row in rows) FullHistoryRows.Add(row);
                    foreach (var row in rows.Take(PreviewCount)) HistoryRows.Add(row);
                    ApplyHighlight();
                });
            }
            catch (Exception ex)
            {
                // Failures only write debug output, and the lists keep their previous content.
                System.Diagnostics.Debug.WriteLine($"[HistoryStandViewModel] 加载失败: {ex.Message}");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>以模态方式打开全屏展示台（已打开时不重复打开）</summary>
        [RelayCommand]
        private async Task Expand()
        {
            var page = RootPageResolver.Current;
            if (page == null) return;
            // If the full-screen page is already the top modal, no second copy is pushed.
            if (page.Navigation.ModalStack.LastOrDefault() is HistoryStandFullScreenPage) return;

            // The page gets this view model, so it shares the same lists and highlight state.
            await page.Navigation.PushModalAsync(new HistoryStandFullScreenPage(this));
        }

        /// <summary>复制整行：期号与 7 个号码（特码以 + 分隔）</summary>
        [RelayCommand]
        private async Task CopyRow(HistoryStandRow? row)
        {
            if (row == null) return;
            // Positions 1–6 are joined with spaces and position 7 follows after "+", e.g. "123: 01
            // 02 03 04 05 06 + 07".
            var normals = string.Join(" ", Enumerable.Range(1, 6).Select(row.GetBall));
            await Clipboard.Default.SetTextAsync($"{row.IssueNumber}: {normals} + {row.GetBall(7)}");
        }

        [RelayCommand]
        private void Highlight(string? ball)
        {
            if (string.IsNullOrWhiteSpace(ball)) return;
            // Tapping the highlighted number again clears it; tapping a different number switches
            // the highlight to it.
            HighlightedBall = string.Equals(HighlightedBall, ball, StringComparison.Ordinal) ? null : ball;
            ApplyHighlight();
        }

        private void ApplyHighlight()
        {
            // Only the full list is walked; preview rows are the same objects, so they pick up the
            // change too.
            foreach (var row in FullHistoryRows)
            {
                for (int position = 1; position <= 7; position++)
                {
                    // Ordinal comparison, so "07" and "7" do not match.
                    var isHighlighted = HighlightedBall != null && string.Equals(row.GetBall(position), HighlightedBall, StringComparison.Ordinal);
                    row.SetHighlight(position, isHighlighted, HighlightColor);
                }
            }
        }

        public override void Dispose()
        {
            WeakReferenceMessenger.Default.UnregisterAll(this);
            base.Dispose();
        }
    }
}
