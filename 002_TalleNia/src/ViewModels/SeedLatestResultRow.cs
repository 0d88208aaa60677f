/*
 * Holds one lottery type's display row: fixed identity text plus an observable latest result,
 * issue label and countdown. The countdown setter is written out by hand so it can skip unchanged
 * values and, after a failed change notification, ignore new values for two seconds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CP_ChartAnalysis.Business.Models;
using System;
using System.Threading;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 多种子最新开奖「单行表格」数据模型（页面专属）。
    /// </summary>
    public partial class SeedLatestResultRow : ObservableObject
    {
        public string LotteryTypeId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string IconText { get; set; } = string.Empty;

        // 单个表格数据模型；初始使用占位值。
        [ObservableProperty]
        private LotteryResultModel latestResult = new LotteryResultModel
        {
            LotteryType = "---",
            IssueNumber = "---"
        };

        // 倒计时高频更新（1s），使用自定义 backing 字段与属性。
        private string countdownText = "00:00";

        // 页头期号简写。
        [ObservableProperty]
        private string issueShortText = "---";

        /// <summary>
        /// 倒计时更新静默截止时间（UTC Ticks）；更新出现异常后 2 秒内忽略新值。
        /// </summary>
        private long countdownUpdateMutedUntilUtcTicks;

        public string CountdownText
        {
            get => countdownText;
            set
            {
                // Null becomes '00:00', and equal text is skipped before any mute check or
                // notification.
                var next = value ?? "00:00";
                if (string.Equals(countdownText, next, StringComparison.Ordinal)) return;

                // Interlocked reads and writes keep the 64-bit tick value whole when the setter
                // runs on different threads.
                var muteUntil = Interlocked.Read(ref countdownUpdateMutedUntilUtcTicks);
                var nowUtc = DateTime.UtcNow;

                if (muteUntil > nowUtc.Ticks)
                {
                    return;
                }

                try
                {
                    SetProperty(ref countdownText, next);

                }
                catch (ObjectDisposedException)
                {
                    // SetProperty stores the value before raising PropertyChanged, so if a handler
                    // throws, the new text is kept but updates are muted for the next two seconds.
                    Interlocked.Exchange(ref countdownUpdateMutedUntilUtcTicks, DateTime.UtcNow.AddSeconds(2).Ticks);
                    return;
                }
                catch (Exception)
                {
                    Interlocked.Exchange(ref countdownUpdateMutedUntilUtcTicks, DateTime.UtcNow.AddSeconds(2).Ticks);
                    return;
                }

            }
        }

        partial void OnLatestResultChanging(LotteryResultModel value)
        {
            if (LatestResult != null && value != null && LatestResult.IssueNumber == value.IssueNumber)
            {
                return;
            }
        }

        public SeedLatestResultRow()
        {
        }
    }
}
