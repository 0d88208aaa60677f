/*
 * Computes the countdown to the next boundary of a five-minute cycle from the minute and second of
 * a given time. It keeps no state, so the same input always gives the same tuple.
 */
using System;
using CP_ChartAnalysis.Business.Interfaces;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 计时器逻辑服务 - 处理开奖倒计时与等待时间计算
    /// </summary>
    public class TimerLogicService : ITimerLogicService
    {
        private static readonly Lazy<TimerLogicService> _instance = 
            new Lazy<TimerLogicService>(() => new TimerLogicService());
        
        public static TimerLogicService Instance => _instance.Value;

        private TimerLogicService() { }

        /// <summary>
        /// 计算下一次开奖的倒数时间
        /// </summary>
        /// <param name="now">当前时间</param>
        /// <returns>倒数分, 倒数秒, 已过秒数, 是否正好处于开奖点</returns>
        public (int countdownMinutes, int countdownSeconds, int waitedSeconds, bool isNormalTime) CalculateCountdown(DateTime now)
        {
            // Only the minute and second are used; the hour, the date and the milliseconds do not
            // affect the result.
            int minute = now.Minute;
            int second = now.Second;
            
            // 每5分钟开奖周期
            int cyclePosition = minute % 5;
            
            // 计算距离下次开奖的分钟数
            int countdownMinutes = 4 - cyclePosition;
            
            // 秒数倒计时：到下一分钟还有 (60 - second) 秒
            int countdownSeconds = 60 - second;
            
            // 处理特殊情况：开奖点后的前10秒内，倒计时保持4分
            if (cyclePosition == 0 && second < 10)
            {
                countdownMinutes = 4;
                countdownSeconds = 60 - second;
            }
            
            // 已等待秒数 = 300秒 - (倒数分钟*60 + 倒数秒)
            int totalCountdownSeconds = countdownMinutes * 60 + countdownSeconds;
            // The seconds part runs from 1 to 60 and is never 0. At 12:07:20 the cycle position is
            // 2, which gives 2 min 40 s, 160 s in total and 140 s waited. At 12:05:00 it gives 4
            // min 60 s, 300 s in total, 0 waited and isNormalTime true.
            int waitedSeconds = 300 - totalCountdownSeconds;
            
            // 判断是否正好处于开奖点 (分钟为5的倍数且秒为0)
            bool isNormalTime = cyclePosition == 0 && second == 0;
            
            return (countdownMinutes, countdownSeconds, waitedSeconds, isNormalTime);
        }
    }
}
