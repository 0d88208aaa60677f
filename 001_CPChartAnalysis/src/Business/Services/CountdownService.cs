/*
 * Computes the next draw time and a countdown string from a cached close time and lottery type,
 * held in a lazily created singleton. UpdateCloseTime records a close time and type.
 * SwitchLotteryType sets the type and clears the close time, so the schedule falls back to config
 * defaults until the next update. CalculateNextDrawTime picks a daily or interval-based path from
 * LotteryTypeConfig.DrawInterval. GetCountdownText and GetNextDrawTimeText both call it and
 * compare the result with the local clock.
 */
using System;
using CP_ChartAnalysis.Business.Helpers;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 倒计时服务 - 单例模式
    /// 负责管理倒计时时间的计算和缓存，支持动态彩票类型
    /// </summary>
    public class CountdownService
    {
        /// <summary>
        /// Lazy&lt;T&gt; built with its default constructor creates the instance once, on the first
        /// read of Instance, and that creation is thread-safe.
        /// </summary>
        private static readonly Lazy<CountdownService> _instance =
            new Lazy<CountdownService>(() => new CountdownService());

        public static CountdownService Instance => _instance.Value;

        // 缓存的上次截止时间
        private DateTime? _lastCloseTime;
        /// <summary>
        /// This is the key passed to LotteryTypeConfig.Get and compared against
        /// AppConfig.LotteryTypes.Valrelia5Min. UpdateCloseTime and SwitchLotteryType store the
        /// caller's string as given, without passing it through GetCbid.
        /// </summary>
        private string _currentLotteryType;

        private CountdownService()
        {
            // With no current type the service starts on "Valrelia5Min". It stores what GetCbid
            // returns for that name, and later config lookups and type comparisons use the stored
            // form.
            string lotteryType = Data.GlobalDataManager.CurrentLotteryType ?? "Valrelia5Min";
            _currentLotteryType = Data.Services.MobileLotteryApiClient.GetCbid(lotteryType);
        }

        /// <summary>
        /// 更新倒计时基准时间
        /// </summary>
        public void UpdateCloseTime(DateTime closeTime, string lotteryType)
        {
            // The close time is not checked against the clock; a past close time is handled by the
            // calculation paths, which roll forward from it.
            _lastCloseTime = closeTime;
            _currentLotteryType = lotteryType;
            LogHelper.LogInfo($"[倒计时] 更新截止时间: {closeTime:yyyy-MM-dd HH:mm:ss}, 彩票类型: {lotteryType}");
        }

        /// <summary>
        /// 计算下一期开奖时间
        /// 高频/分钟彩按 DrawInterval 递推，每日彩票按截止时间的时分秒计算
        /// </summary>
        public DateTime CalculateNextDrawTime()
        {
            // DateTime.Now is local time and is compared directly with _lastCloseTime, so both
            // need the same time-zone basis.
            DateTime now = DateTime.Now;
            var config = LotteryTypeConfig.Get(_currentLotteryType);

            // With no close time (at start, or after SwitchLotteryType), the schedule comes only
            // from config and the clock.
            if (!_lastCloseTime.HasValue)
            {
                return CalculateDefaultNextDrawTime(config);
            }

            DateTime lastCloseTime = _lastCloseTime.Value;

            // 根据彩票类型决定计算方式
            if (config != null)
            {
                // An interval of a day or more uses the close time's time of day. For example, a
                // close at 21:30 gives 21:30 today or tomorrow. A null config also lands on the
                // daily path below.
                if (config.DrawInterval.TotalDays >= 1)
                {
                    // 每日一期的彩票：使用 TimeOfDay 计算
                    return CalculateDailyNextDrawTime(now, lastCloseTime);
                }
                else
                {
                    // 高频/分钟彩：使用 DrawInterval 计算
                    return CalculateGenericNextDrawTime(now, lastCloseTime, config.DrawInterval);
                }
            }

            // 默认：每日彩票
            return CalculateDailyNextDrawTime(now, lastCloseTime);
        }

        /// <summary>
        /// 通用下一期时间计算（适用于高频彩票）
        /// </summary>
        private DateTime CalculateGenericNextDrawTime(DateTime now, DateTime lastCloseTime, TimeSpan interval)
        {
            // 如果还没有开奖（当前时间小于封盘时间），返回封盘时间本身
            if (now < lastCloseTime)
            {
                // A close time still ahead of now is the next draw time as it stands.
                return lastCloseTime;
            }

            // 返回封盘时间
            DateTime nextDrawTime = lastCloseTime;

            // 健壮性检查：如果时间跨度过长（超过60分钟），使用整数倍块定位
            // 场景：休盘/API停更后恢复，防止陷入极耗时的循环
            if ((now - lastCloseTime).TotalMinutes > 60)
            {
                // 跨休盘/断网场景：使用除法直接计算跨了多少期
                // Next = lastClose + (Math.Floor((now - lastClose) / interval)+1) * interval
                var totalMins = (now - lastCloseTime).TotalMinutes;
                var intervalMinutes = interval.TotalMinutes;
                // The cast truncates, which equals floor here because the gap is over 60 minutes
                // and positive. Example: a 5-minute interval and a 73.5-minute gap give
                // skippedCycles 14 and next = lastClose + 75 min, which is 1.5 minutes after now.
                int skippedCycles = (int)(totalMins / intervalMinutes);
                nextDrawTime = lastCloseTime.AddMinutes((skippedCycles + 1) * intervalMinutes);
                return nextDrawTime;
            }

            // 正常场景：在 lastCloseTime 基础上每次叠加一个 interval
            while (nextDrawTime <= now)
            {
                // Steps one interval at a time until the result is strictly after now. Example:
                // close 10:00, now 10:07, 5-minute interval goes 10:05, then returns 10:10.
                nextDrawTime = nextDrawTime.Add(interval);
            }

            return nextDrawTime;
        }

        /// <summary>
        /// 每日彩票下一期时间计算
        /// 以截止时间的时分秒作为每日开奖时间
        /// </summary>
        private DateTime CalculateDailyNextDrawTime(DateTime now, DateTime lastCloseTime)
        {
            // A close time still in the future is returned directly, even when it falls on a later
            // day.
            if (now < lastCloseTime)
            {
                return lastCloseTime;
            }

            // 今天的开奖时间，已过则顺延到明天
            DateTime nextDrawTime = now.Date.Add(lastCloseTime.TimeOfDay);
            // Equality rolls to tomorrow, so the result is always strictly after now. Example:
            // close 21:30 and now exactly 21:30 today gives 21:30 tomorrow.
            if (nextDrawTime <= now)
            {
                nextDrawTime = nextDrawTime.AddDays(1);
            }

            return nextDrawTime;
        }

        /// <summary>
        /// 默认下一期时间计算（根据彩票类型配置）
        /// </summary>
        private DateTime CalculateDefaultNextDrawTime(LotteryTypeConfig config)
        {
            // Reads the clock again, separately from the caller's reading.
            DateTime now = DateTime.Now;

            // 高频/分钟彩的默认计算
            if (config != null && config.DrawInterval.TotalDays < 1)
            {
                // The cast drops fractional minutes, so a sub-minute interval becomes 0 and falls
                // back to 5.
                var intervalMinutes = (int)config.DrawInterval.TotalMinutes;
                if (intervalMinutes <= 0) intervalMinutes = 5;

                // Aligns to the next multiple of the interval within the hour. Example: 10:07:30
                // with 5 minutes gives remainder 2, add 3, 10:10:30, then seconds are zeroed to
                // 10:10:00. An exact boundary such as 10:05:00 moves a full interval to 10:10.
                // Intervals that don't divide 60 align by minute of the hour: 7 minutes at minute
                // 58 gives remainder 2, add 5, minute 03 of the next hour.
                int remainderMinutes = now.Minute % intervalMinutes;
                int addMinutes = intervalMinutes - remainderMinutes;

                DateTime nextTime = now.AddMinutes(addMinutes);
                return new DateTime(nextTime.Year, nextTime.Month, nextTime.Day,
                                   nextTime.Hour, nextTime.Minute, 0, 0);
            }

            // 每日彩票的默认计算
            TimeSpan dailyDrawTime = config?.DailyDrawTime ?? new TimeSpan(21, 35, 0);
            // A daily type uses its DailyDrawTime, and a null config uses 21:35. Being exactly at
            // that time returns tomorrow's.
            DateTime todayDrawTime = now.Date.Add(dailyDrawTime);
            return (now < todayDrawTime) ? todayDrawTime : todayDrawTime.AddDays(1);
        }

        /// <summary>
        /// 获取格式化的倒计时文本（正常密度，兼容旧调用）
        /// </summary>
        public string GetCountdownText()
        {
            // Normal density gives MM:SS for high-frequency types and HH:MM:SS otherwise.
            return GetCountdownText(CountdownTextDensity.Normal);
        }

        /// <summary>
        /// 获取格式化的倒计时文本，支持密度控制
        /// </summary>
        public string GetCountdownText(CountdownTextDensity density)
        {
            // CalculateNextDrawTime returns a time after its own clock reading, but now is read
            // afterwards, so remaining can come out zero or slightly negative; the later
            // non-positive check shows 00:00 for that.
            DateTime nextDrawTime = CalculateNextDrawTime();
            DateTime now = DateTime.Now;
            TimeSpan remaining = nextDrawTime - now;

            // 健壮性检查：剩余时间异常时记录警告
            // 5分钟彩超过10分钟、其他彩票超过48小时，或已过期超过1分钟，视为异常
            bool isAbnormal;
            // The 10-minute ceiling applies only when the stored type equals
            // AppConfig.LotteryTypes.Valrelia5Min. Every other type gets 48 hours.
            if (_currentLotteryType == AppConfig.LotteryTypes.Valrelia5Min)
            {
                // This only logs; the text is still built. For example, 12 minutes left on this
                // type is logged as abnormal and still shown.
                isAbnormal = remaining.TotalMinutes > 10 || remaining.TotalSeconds < -60;
            }
            else
            {
                isAbnormal = remaining.TotalHours > 48 || remaining.TotalSeconds < -60;
            }

            if (isAbnormal)
            {
                LogHelper.LogWarning($"[倒计时] 异常倒计时: 当前={now:HH:mm:ss}, 下期={nextDrawTime:HH:mm:ss}, 剩余={remaining.TotalMinutes:F2}分钟, _lastCloseTime={_lastCloseTime?.ToString("HH:mm:ss") ?? "null"}");
            }

            // A non-positive remaining time shows 00:00 whatever the density.
            if (remaining.TotalSeconds <= 0)
            {
                return "00:00";
            }

            // 获取彩票配置
            var config = LotteryTypeConfig.Get(_currentLotteryType);
            // High frequency needs both an interval under an hour and more than one issue a day. A
            // null config takes the hours path.
            bool isHighFrequency = config != null && config.DrawInterval.TotalHours < 1 && config.IssuesPerDay > 1;

            if (isHighFrequency)
            {
                // 高频彩票：总是显示分钟和秒 (MM:SS)
                int totalSeconds = (int)remaining.TotalSeconds;
                // Whole seconds only, and minutes are not capped at 59: 4500 seconds shows 75:00.
                int minutes = totalSeconds / 60;
                int seconds = totalSeconds % 60;

                // 极简模式(Minimal)时，分钟小于10不补0
                if (density == CountdownTextDensity.Minimal && minutes < 10)
                {
                    // Example: 245 seconds gives 4:05 in Minimal and 04:05 otherwise.
                    return $"{minutes}:{seconds:D2}";
                }

                return $"{minutes:D2}:{seconds:D2}";
            }
            else
            {
                // 低频彩票：需要完整时间显示
                int totalSeconds = (int)remaining.TotalSeconds;
                // Example: 3725 seconds gives hours 1, minutes 2, seconds 5. Hours are not capped
                // at 24.
                int hours = totalSeconds / 3600;
                int minutes = (totalSeconds % 3600) / 60;
                int seconds = totalSeconds % 60;

                // 根据密度控制格式
                switch (density)
                {
                    case CountdownTextDensity.Normal:
                        // 正常格式: HH:MM:SS
                        return $"{hours:D2}:{minutes:D2}:{seconds:D2}";

                    case CountdownTextDensity.Compact:
                        // 紧凑格式: 如果小时为0则只保留分秒,否则显示时分
                        if (hours <= 0)
                        {
                            return $"{minutes:D2}:{seconds:D2}";
                        }
                        else
                        {
                            // Compact with hours drops seconds: 3725 seconds gives 1h02m.
                            return $"{hours}h{minutes:D2}m";
                        }

                    case CountdownTextDensity.Minimal:
                        // 极简格式: 小时不补0
                        if (hours <= 0)
                        {
                            return $"{minutes:D2}:{seconds:D2}";
                        }
                        else
                        {
                            // Same as Compact without the trailing m: 1h02.
                            return $"{hours}h{minutes:D2}";
                        }

                    default:
                        // Any other enum value falls back to the Normal format.
                        return $"{hours:D2}:{minutes:D2}:{seconds:D2}";
                }
            }
        }

        /// <summary>
        /// 获取下一期开奖时间文本(HH:MM:SS)
        /// </summary>
        public string GetNextDrawTimeText()
        {
            // Only the clock time is formatted, so a draw tomorrow shows the same text as one
            // today at that hour.
            DateTime nextDrawTime = CalculateNextDrawTime();
            return nextDrawTime.ToString("HH:mm:ss");
        }

        /// <summary>
        /// 重置缓存（切换彩票类型时调用）
        /// </summary>
        public void SwitchLotteryType(string lotteryType)
        {
            // Stores the name as given and clears the close time, so calculations use the
            // config-based default until UpdateCloseTime runs again.
            _currentLotteryType = lotteryType;
            _lastCloseTime = null;
            LogHelper.LogInfo($"[倒计时] 切换彩票类型: {lotteryType}");
        }
    }
}
