/*
 * Keeps one row per known lottery type, each showing that type's latest draw and a live countdown
 * to its next draw. RebuildRowsAsync builds placeholder rows from the
 * MobileLotteryApiClient.DisplayNames keys and caches each type's config plus its next draw and
 * sync times. It then syncs every type at once; the constructor runs it and afterwards starts a
 * background loop that ticks about once a second. The initial sync, the message-driven refresh and
 * the loop's auto sync all fetch through LotterySyncManager.Instance.SyncLatestAsync, share one
 * three-slot semaphore, and write row results on the main thread. _stateLock guards the config
 * cache, both schedule dictionaries and the set of types currently syncing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Data.Services;
using CP_ChartAnalysis.Data.Models;
using TalleNia.Services;
using TalleNia.AppMessages;
using CP_ChartAnalysis.Business.Helpers;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 投注区「各种子最新开奖号码」tab 专用 ViewModel。
    /// 用已有彩种（MobileLotteryApiClient.DisplayNames）生成"全部种子"，
    /// 每个彩种显示该彩种自己最新一期开奖结果。
    /// - 开奖时间到后再延迟 2s 自动拉取该彩种最新结果。
    /// - 所有同步通过 LotterySyncManager.Instance.SyncLatestAsync。
    /// - Rows 更新在 MainThread 执行。
    /// </summary>
    public partial class MultiSeedLatestResultViewModel : BaseViewModel
    {
        /// <summary>
        /// 各彩种行数据集合
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SeedLatestResultRow> rows = new ObservableCollection<SeedLatestResultRow>();

        /// <summary>
        /// 单实例并发信号量（同时最多 3 个请求并发）。
        /// </summary>
        private readonly SemaphoreSlim _syncLimiter = new SemaphoreSlim(3, 3);

        /// <summary>
        /// 正在刷新中的彩种（防抖用）。
        /// </summary>
        private readonly HashSet<string> _syncingTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards the config cache, the schedule dictionaries and the syncing set across threads.
        /// </summary>
        private readonly object _stateLock = new object();

        /// <summary>
        /// 彩种配置缓存。
        /// </summary>
        private readonly Dictionary<string, LotteryTypeConfig> _configs = new Dictionary<string, LotteryTypeConfig>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 每种彩种的下一期开奖时间（本地时间）缓存，倒计时每秒从缓存读取。
        /// </summary>
        private readonly Dictionary<string, DateTime> _nextDrawTimeByType = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 每种彩种计算出来的下一次同步刷新时间（NextDrawTime + 2s）。
        /// </summary>
        private readonly Dictionary<string, DateTime> _nextSyncTimeByType = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Time of the last pass that pushed countdown text to the UI; the loop compares only its
        /// Second field, so a pass whose second-of-minute matches the previous push posts nothing.
        /// </summary>
        private DateTime _lastTickTime = DateTime.MinValue;

        /// <summary>
        /// 构造函数
        /// </summary>
        public MultiSeedLatestResultViewModel()
        {
            // 降耦合：其他页面拉取并写库后广播，本 ViewModel 只刷新自己关心的彩种。
            WeakReferenceMessenger.Default.Register<DataHydratedMessage>(this, (r, m) =>
            {
                if (_disposed) return;

                // A broadcast with a blank type or with no newly stored issues (NewCount of zero
                // or less) leaves nothing to refresh.
                if (string.IsNullOrWhiteSpace(m.LotteryType)) return;
                if (m.NewCount <= 0) return;

                // UI 更新必须在主线程执行
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Disposal is checked again because it can happen between posting and running
                    // this callback; the refresh is not awaited and logs its own failures.
                    if (_disposed) return;
                    _ = RefreshTypeIfRowExistsAsync(m.LotteryType);
                });
            });

            // 卡密导入的私人彩种入库后，通知本 ViewModel 重建行，否则新彩种不会出现在"各种子号码"里。
            WeakReferenceMessenger.Default.Register<CustomLotteryChangedMessage>(this, (r, m) =>
            {
                if (_disposed) return;
                // Any custom lottery change rebuilds every row and re-syncs all types, because the
                // type list is read fresh from DisplayNames.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await RebuildRowsAsync();
                });
            });

            // Not awaited: the rows are built synchronously up to the first real await, but the
            // initial sync and the countdown loop continue after the constructor returns.
            _ = LoadAndStartAsync();
        }

        /// <summary>
        /// 建好行并写好初始数据后启动倒计时循环。
        /// </summary>
        private async Task LoadAndStartAsync()
        {
            // The loop starts only after the initial sync has finished or failed for every type,
            // so its first pass sees the full rows and their scheduled sync times.
            await RebuildRowsAsync();

            // 启动后台倒计时循环。
            _ = Task.Run(async () =>
            {
                // Because the token is passed to Task.Run, an already cancelled token keeps the
                // loop from ever starting.
                await CountdownAndAutoSyncLoopAsync();
            }, _cts.Token);
        }

        /// <summary>
        /// 安全获取 Row。
        /// </summary>
        private SeedLatestResultRow TryGetRow(string lotteryType)
        {
            // Linear, case-insensitive search to match the dictionaries; returns null when the
            // type has no row, and each caller checks for that.
            return Rows.FirstOrDefault(x => string.Equals(x.LotteryTypeId, lotteryType, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 确保 _configs 已覆盖所有 typeId。
        /// </summary>
        private void EnsureRowTypesAreConfigured(IEnumerable<string> typeIds)
        {
            // Each type's config is looked up once and then kept; the ContainsKey check runs
            // outside _stateLock and only the write is locked.
            foreach (var typeId in typeIds)
            {
                if (_configs.ContainsKey(typeId))
                {
                    continue;
                }

                // The type id is mapped to a cbid to find its draw schedule; if the stored config
                // is null, CalculateNextDrawTime falls back to its default schedule.
                var cbid = MobileLotteryApiClient.GetCbid(typeId);
                var config = LotteryTypeConfig.Get(cbid);
                lock (_stateLock) { _configs[typeId] = config; }
            }
        }

        /// <summary>
        /// 初始化：建好全部 Rows（并写好各自的显示名/配置/倒计时），
        /// 再对全部彩种并发执行一次 SyncLatestAsync，更新最新开奖结果。
        /// </summary>
        private async Task RebuildRowsAsync()
        {
            if (_disposed) return;

            // IsBusy stays set across both the row build and the whole initial sync.
            IsBusy = true;

            try
            {
                var allTypeIds = GetAllSeedTypeIds().ToList();
                EnsureRowTypesAreConfigured(allTypeIds);

                // Rows are built into a new collection and assigned in one step, so the view sees
                // a single replacement rather than one add per type.
                var newRows = new ObservableCollection<SeedLatestResultRow>();
                foreach (var typeId in allTypeIds)
                {
                    // Falls back to the raw type id when no display name is found.
                    var displayName = MobileLotteryApiClient.DisplayNames.TryGetValue(typeId, out var dn) ? dn : typeId;

                    // Placeholder values ('--' balls, '-' animals, transparent colours, '---'
                    // issue) keep the row renderable until the first sync replaces LatestResult.
                    newRows.Add(new SeedLatestResultRow
                    {
                        LotteryTypeId = typeId,
                        DisplayName = displayName,
                        IconText = BuildIconText(displayName),
                        CountdownText = "00:00",
                        IssueShortText = "---",
                        LatestResult = new LotteryResultModel
                        {
                            LotteryType = typeId,
                            IssueNumber = "---",
                            DrawTime = "",

                            Ball1 = "--",
                            Ball2 = "--",
                            Ball3 = "--",
                            Ball4 = "--",
                            Ball5 = "--",
                            Ball6 = "--",
                            Ball7 = "--",

                            Animal1 = "-",
                            Animal2 = "-",
                            Animal3 = "-",
                            Animal4 = "-",
                            Animal5 = "-",
                            Animal6 = "-",
                            Animal7 = "-",

                            Color1 = "#00000000",
                            Color2 = "#00000000",
                            Color3 = "#00000000",
                            Color4 = "#00000000",
                            Color5 = "#00000000",
                            Color6 = "#00000000",
                            Color7 = "#00000000"
                        }
                    });
                }

                Rows = newRows;

                // One shared 'now' is used so every type is scheduled from the same instant.
                // Example with a 5-minute interval at 10:03:40: next draw 10:05:00, next sync
                // 10:05:02.
                var now = DateTime.Now;
                lock (_stateLock)
                {
                    foreach (var typeId in allTypeIds)
                    {
                        var cfg = _configs.TryGetValue(typeId, out var c) ? c : null;
                        var nextDrawTime = CalculateNextDrawTime(now, cfg);
                        _nextDrawTimeByType[typeId] = nextDrawTime;
                        _nextSyncTimeByType[typeId] = nextDrawTime.AddSeconds(2);
                    }
                }

                // Awaited, so IsBusy only clears once every type's first sync has finished or
                // failed.
                await SyncLatestForAllTypesAsync(allTypeIds);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// 全部种子 = 已有彩种的 Key 列表。
        /// </summary>
        private IEnumerable<string> GetAllSeedTypeIds()
        {
            // Blank keys are dropped, case-insensitive duplicates collapse to the first one seen,
            // and the result is sorted case-insensitively; this order becomes the row order.
            return MobileLotteryApiClient.DisplayNames.Keys
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// 图标文字取显示名前 4 个字符；为空则为 "?"。
        /// </summary>
        private static string BuildIconText(string displayName)
        {
            // Example: ' Alpha Beta ' trims to 'Alpha Beta' and yields 'Alph'; a name of four
            // characters or fewer is kept whole.
            if (string.IsNullOrWhiteSpace(displayName)) return "?";
            displayName = displayName.Trim();
            return displayName.Length <= 4 ? displayName : displayName.Substring(0, 4);
        }

        /// <summary>
        /// 并发拉所有彩种的本期结果，成功后写回对应 Row。
        /// </summary>
        private async Task SyncLatestForAllTypesAsync(IEnumerable<string> typeIds)
        {
            // ToList starts one task per type at once; the semaphore, shared with the refresh and
            // auto-sync paths, lets at most three reach SyncLatestAsync together. Each type's
            // exceptions are caught inside, so one failed type does not fault WhenAll.
            await Task.WhenAll(typeIds.Select(async typeId =>
            {
                await _syncLimiter.WaitAsync();
                try
                {
                    LotteryIssue issue;
                    try
                    {
                        issue = await LotterySyncManager.Instance.SyncLatestAsync(typeId);
                        // A null issue leaves the row on its placeholders.
                        if (issue == null) return;

                        // The row is looked up after the fetch, so a rebuild during the fetch
                        // leads here to the new row object, or to null if the type vanished.
                        var row = TryGetRow(typeId);
                        if (row == null) return;

                        var model = MapToLotteryResultModel(typeId, issue);
                        var issueShort = GetIssueShortText(issue.IssueNumber);

                        // Unlike the refresh path, this writes the result even when the issue
                        // number is unchanged.
                        await MainThread.InvokeOnMainThreadAsync(() =>
                        {
                            try
                            {
                                row.LatestResult = model;
                                row.IssueShortText = issueShort;
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Debug.WriteLine($"[MultiSeedLatestResultViewModel] SyncLatestForAllTypesAsync.UI异常: {typeId} -> {ex.Message}");
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[多种子最新开奖] 同步失败：{typeId} -> {ex.Message}");
                        return;
                    }
                }
                finally
                {
                    // Released in finally, so the slot comes back on every exit after the wait,
                    // including early returns and failures.
                    _syncLimiter.Release();
                }
            }).ToList());
        }

        /// <summary>
        /// 仅在该彩种行已存在时才拉取最新结果，期号变化时更新该行。
        /// </summary>
        private async Task RefreshTypeIfRowExistsAsync(string lotteryType)
        {
            if (_disposed) return;

            // Checked before taking a slot, so broadcasts for types without a row never wait on
            // the semaphore.
            var row = TryGetRow(lotteryType);
            if (row == null) return;

            // acquired records whether WaitAsync completed; if cancellation throws during the
            // wait, the outer finally must not release a slot it never took.
            bool acquired = false;
            try
            {
                // 等待并发信号量（防止全部同时打满）
                await _syncLimiter.WaitAsync(_cts.Token);
                acquired = true;

                // Rechecked because the wait for a slot may have been long.
                if (_disposed) return;
                lock (_stateLock)
                {
                    // If the countdown loop or another refresh is already syncing this type, the
                    // call ends here; the outer finally still returns the slot.
                    if (_syncingTypes.Contains(lotteryType)) return;

                    _syncingTypes.Add(lotteryType);
                }
                try
                {
                    var issue = await LotterySyncManager.Instance.SyncLatestAsync(lotteryType);
                    if (issue == null)
                    {
                        return;
                    }
                    var model = MapToLotteryResultModel(lotteryType, issue);
                    var issueShort = GetIssueShortText(issue.IssueNumber);

                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        if (_disposed) return;
                        try
                        {
                            // Only a different issue number replaces the row's result, so a
                            // repeated broadcast for the same issue leaves the row untouched.
                            if (row.LatestResult?.IssueNumber != model.IssueNumber)
                            {
                                row.LatestResult = model;
                                row.IssueShortText = issueShort;
                            }
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"[MultiSeedLatestResultViewModel] RefreshTypeIfRowExistsAsync.UI异常: lotteryType={lotteryType}, ex={ex.Message}");
                        }
                    });
                }
                finally
                {
                    // The syncing mark is cleared before the outer finally releases the slot.
                    lock (_stateLock) { _syncingTypes.Remove(lotteryType); }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[多种子最新开奖] 触发同步失败：{lotteryType} -> {ex.Message}");
                return;
            }
            finally
            {
                if (acquired) _syncLimiter.Release();
            }
        }

        /// <summary>
        /// 更新各彩种倒计时 + 时间到了自动拉取。
        /// </summary>
        private async Task CountdownAndAutoSyncLoopAsync()
        {
            // Each pass takes about one second plus its own work; a cancelled delay is swallowed,
            // and the while condition then ends the loop.
            while (!_disposed && !_cts.IsCancellationRequested)
            {
                var now = DateTime.Now;
                var updates = new List<(string typeId, string countdownText)>();

                // Enumerates a copy of the current collection, so a rebuild that assigns a new
                // Rows mid-pass does not disturb this pass.
                foreach (var row in Rows.ToList())
                {
                    var typeId = row.LotteryTypeId;
                    LotteryTypeConfig cfg;
                    DateTime nextDrawTime;
                    lock (_stateLock)
                    {
                        cfg = _configs.TryGetValue(typeId, out var c) ? c : null;

                        // A type with no cached draw time is given one computed from now, but that
                        // value is not stored here.
                        nextDrawTime = _nextDrawTimeByType.TryGetValue(typeId, out var t) ? t : CalculateNextDrawTime(now, cfg);

                        // Once the cached draw time has passed, a fresh one is computed and
                        // cached. Example with a 5-minute interval: cached 10:05:00, now
                        // 10:05:00.3 gives 10:10:00. The sync schedule is not touched here; it
                        // only advances after an auto sync attempt.
                        if (now >= nextDrawTime)
                        {
                            nextDrawTime = CalculateNextDrawTime(now, cfg);
                            _nextDrawTimeByType[typeId] = nextDrawTime;
                        }
                    }

                    var remaining = nextDrawTime - now;
                    var countdownText = FormatCountdown(remaining, cfg);

                    // Only texts that differ from the row's current one are queued; they are
                    // applied together in one main-thread call later in the pass.
                    if (!string.Equals(countdownText, row.CountdownText, StringComparison.Ordinal))
                    {
                        updates.Add((typeId, countdownText));
                    }

                    // 时间到了则只发起一次自动同步
                    // The type is marked before the task starts, so later ticks don't launch a
                    // second sync for it, and RefreshTypeIfRowExistsAsync skips it while the
                    // mark is set.
                    bool startSync;
                    lock (_stateLock)
                    {
                        // A sync starts only when the scheduled sync time has passed and the type
                        // is not already syncing; a type missing from _nextSyncTimeByType does not
                        // auto-sync.
                        startSync = _nextSyncTimeByType.TryGetValue(typeId, out var nextSyncTime) && now >= nextSyncTime && !_syncingTypes.Contains(typeId);
                        if (startSync) _syncingTypes.Add(typeId);
                    }
                    if (startSync)
                    {
                        // Not awaited, so several types can be launched in one pass; the shared
                        // semaphore throttles them.
                        _ = Task.Run(async () =>
                        {
                            bool acquired = false;
                            try
                            {
                                // If cancellation throws during the wait, the catch logs it and
                                // the finally skips the release.
                                await _syncLimiter.WaitAsync(_cts.Token);
                                acquired = true;

                                if (_disposed) return;

                                var issue = await LotterySyncManager.Instance.SyncLatestAsync(typeId);
                                // A null result is not retried before the next scheduled slot.
                                if (issue == null)
                                {
                                    return;
                                }
                                var model = MapToLotteryResultModel(typeId, issue);
                                var issueShort = GetIssueShortText(issue.IssueNumber);

                                await MainThread.InvokeOnMainThreadAsync(() =>
                                {
                                    if (_disposed) return;
                                    // The row is looked up on the main thread at write time, so a
                                    // rebuild during the fetch writes to the current row object.
                                    var targetRow = TryGetRow(typeId);
                                    if (targetRow == null) return;

                                    try
                                    {
                                        targetRow.LatestResult = model;
                                        targetRow.IssueShortText = issueShort;
                                    }
                                    catch (Exception ex)
                                    {
                                        System.Diagnostics.Debug.WriteLine($"[MultiSeedLatestResultViewModel] CountdownAndAutoSyncLoopAsync.UI异常: {typeId} -> {ex.Message}");
                                    }
                                });
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Debug.WriteLine($"[多种子最新开奖] 自动同步失败：{typeId} -> {ex.Message}");
                            }
                            finally
                            {
                                // The mark is cleared before the slot is released, in the same
                                // order as the refresh path.
                                lock (_stateLock) { _syncingTypes.Remove(typeId); }
                                if (acquired) _syncLimiter.Release();
                            }

                            // Runs after every attempt, successful or not, and reschedules from
                            // the current time. Example with a 5-minute interval: an attempt
                            // ending at 10:05:03 sets the next draw to 10:10:00 and the next sync
                            // to 10:10:02.
                            lock (_stateLock)
                            {
                                var cfg = _configs.TryGetValue(typeId, out var c) ? c : null;
                                var nextTime = CalculateNextDrawTime(DateTime.Now, cfg);
                                _nextDrawTimeByType[typeId] = nextTime;
                                _nextSyncTimeByType[typeId] = nextTime.AddSeconds(2);
                            }
                        }, _cts.Token);
                    }
                }

                // 若存在倒计时变化则统一更新
                if (updates.Count > 0 && now.Second != _lastTickTime.Second)
                {
                    // Countdown text is pushed only when something changed and the
                    // second-of-minute differs from the last push; otherwise this pass's queued
                    // texts are dropped and recomputed on the next pass.
                    _lastTickTime = now;
                    try
                    {
                        await MainThread.InvokeOnMainThreadAsync(() =>
                        {
                            if (_disposed) return;
                            foreach (var (typeId, countdownText) in updates)
                            {
                                try
                                {
                                    var targetRow = TryGetRow(typeId);
                                    if (targetRow == null) continue;
                                    targetRow.CountdownText = countdownText;
                                }
                                catch (Exception ex)
                                {
                                    System.Diagnostics.Debug.WriteLine($"[MultiSeedLatestResultViewModel] CountdownAndAutoSyncLoopAsync.TickUpdates.UI异常: typeId={typeId}, ex={ex.Message}");
                                }
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        // 忽略UI更新期间的任何异常，继续循环
                        System.Diagnostics.Debug.WriteLine($"[MultiSeedLatestResultViewModel] CountdownAndAutoSyncLoopAsync.TickUpdates.Invoke ex={ex.Message}");
                    }
                }

                try
                {
                    await Task.Delay(1000, _cts.Token);
                }
                catch (TaskCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// 取期号最后一个 "-" 之后的段并加 "期"；为空则给 "---"。
        /// </summary>
        private static string GetIssueShortText(string issueNumber)
        {
            // Examples: 'X-0457' gives '0457期', '0457' gives '0457期', and '0457-' has an empty
            // last segment, so it gives '---'.
            if (string.IsNullOrWhiteSpace(issueNumber)) return "---";
            issueNumber = issueNumber.Trim();
            if (issueNumber == "---") return "---";

            if (issueNumber.Contains('-'))
            {
                var seg = issueNumber.Split('-').LastOrDefault();
                return string.IsNullOrWhiteSpace(seg) ? "---" : (seg + "期");
            }

            return issueNumber + "期";
        }

        /// <summary>
        /// Copies every ball, animal and colour field as is; only a null issue number gets the
        /// '---' placeholder, and DrawTime is formatted to the minute, dropping seconds.
        /// </summary>
        internal static LotteryResultModel MapToLotteryResultModel(string lotteryType, LotteryIssue issue)
        {
            return new LotteryResultModel
            {
                LotteryType = lotteryType,
                IssueNumber = issue.IssueNumber ?? "---",
                DrawTime = issue.DrawTime.ToString("yyyy-MM-dd HH:mm"),

                Ball1 = issue.Ball1,
                Ball2 = issue.Ball2,
                Ball3 = issue.Ball3,
                Ball4 = issue.Ball4,
                Ball5 = issue.Ball5,
                Ball6 = issue.Ball6,
                Ball7 = issue.Ball7,

                Animal1 = issue.Animal1,
                Animal2 = issue.Animal2,
                Animal3 = issue.Animal3,
                Animal4 = issue.Animal4,
                Animal5 = issue.Animal5,
                Animal6 = issue.Animal6,
                Animal7 = issue.Animal7,

                Color1 = issue.Color1,
                Color2 = issue.Color2,
                Color3 = issue.Color3,
                Color4 = issue.Color4,
                Color5 = issue.Color5,
                Color6 = issue.Color6,
                Color7 = issue.Color7
            };
        }

        /// <summary>
        /// 计算当前理论下一期开奖时间（本地时间）。
        /// </summary>
        private static DateTime CalculateNextDrawTime(DateTime now, LotteryTypeConfig cfg)
        {
            // Without a cached config, a default schedule with 5-minute draws is assumed.
            cfg ??= new LotteryTypeConfig
            {
                DrawInterval = TimeSpan.FromMinutes(5),
                DailyDrawTime = new TimeSpan(21, 35, 0),
                IssuesPerDay = 288,
                IsYearlyIssue = false
            };

            // 日内高频（IssuesPerDay 多、DrawInterval < 1 天）：
            // 采用“时刻对齐”算法：从当天 00:00 起整数步长累加，保证与开奖时刻完全一致。
            if (cfg.DrawInterval.TotalDays < 1 && cfg.IssuesPerDay > 1)
            {
                // Slots are aligned to midnight in whole minutes; intervals under a minute become
                // 1 and fractional minutes are truncated. Example: interval 5 at 23:58:10 gives
                // minutesOfDay 1438 and slot 1440, which is 00:00 the next day. The seconds of now
                // are ignored, so at exactly 10:05:00 the result is 10:10:00.
                var intervalMinutes = (int)Math.Max(1, cfg.DrawInterval.TotalMinutes);
                var minutesOfDay = now.Hour * 60 + now.Minute;
                var nextSlot = ((minutesOfDay / intervalMinutes) + 1) * intervalMinutes;
                var nextTime = now.Date.AddMinutes(nextSlot);
                return new DateTime(nextTime.Year, nextTime.Month, nextTime.Day,
                                    nextTime.Hour, nextTime.Minute, 0, DateTimeKind.Local);
            }

            // 日级开奖：当天 DailyDrawTime 已过则 +1 天。
            var todaysDraw = now.Date.Add(cfg.DailyDrawTime);
            // Daily draws, and any interval of a day or more or at most one issue a day, take this
            // path, which ignores DrawInterval; at exactly the draw time, the next day's draw is
            // returned.
            return now < todaysDraw ? todaysDraw : todaysDraw.AddDays(1);
        }

        /// <summary>
        /// 小时内高频彩种用 "MM 分 ss 秒" 显示；其余格式化为 HH:mm:ss。
        /// </summary>
        private static string FormatCountdown(TimeSpan remaining, LotteryTypeConfig cfg)
        {
            // The zero-text check here tests a sub-day interval while the branch below tests a
            // sub-hour interval, so an interval between one hour and one day shows '00 分 00 秒' at
            // zero but HH:mm:ss before it.
            if (remaining.TotalSeconds <= 0)
            {
                return (cfg != null && cfg.DrawInterval.TotalDays < 1 && cfg.IssuesPerDay > 1)
                    ? "00 分 00 秒"
                    : "00:00";
            }

            if (cfg != null && cfg.DrawInterval.TotalHours < 1 && cfg.IssuesPerDay > 1)
            {
                // Example: 4 min 37.6 s remaining gives '04 分 37 秒'; the minute count comes from
                // TotalMinutes and is not limited to 59.
                var totalMinutes = (int)Math.Max(0, remaining.TotalMinutes);
                var secs = remaining.Seconds;
                return $"{totalMinutes:D2} 分 {secs:D2} 秒";
            }

            // Example: 3725.9 s truncates to 3725, giving 1 hour, 2 minutes, 5 seconds, shown as
            // 01:02:05.
            var total = (int)remaining.TotalSeconds;
            var hours = total / 3600;
            var minutes = (total % 3600) / 60;
            var seconds = total % 60;
            return $"{hours:D2}:{minutes:D2}:{seconds:D2}";
        }
    }
}
