/*
 * Tracks collection outcomes per lottery type and decides when the next fetch is due. Each type
 * has one CollectionStats record, created on first lookup. RecordResult updates the record's
 * counters and back-off interval. IsTimeToCollect compares the last success and failure times with
 * the current five-minute slot, and GetNextCollectionTime gives the start of the next slot from
 * the clock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Services;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 数据采集监控统计
    /// </summary>
    public class CollectionStats
    {
        /// <summary>
        /// 总请求数
        /// </summary>
        public long TotalRequests { get; set; }

        /// <summary>
        /// 成功数
        /// </summary>
        public long SuccessCount { get; set; }

        /// <summary>
        /// 失败数
        /// </summary>
        public long FailureCount { get; set; }

        /// <summary>
        /// 连续失败数
        /// </summary>
        public int ConsecutiveFailures { get; set; }

        /// <summary>
        /// 最后检测时间
        /// </summary>
        public DateTime LastCheckTime { get; set; }

        /// <summary>
        /// 最后成功时间
        /// </summary>
        public DateTime LastSuccessTime { get; set; }

        /// <summary>
        /// 最后失败时间
        /// </summary>
        public DateTime LastFailureTime { get; set; }

        /// <summary>
        /// 最后错误信息
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// 当前截止时间间隔（秒）
        /// </summary>
        public int CurrentIntervalSeconds { get; set; }

        /// <summary>
        /// 系统类型
        /// </summary>
        public string LotteryType { get; set; } = string.Empty;

        /// <summary>
        /// 获取成功率
        /// </summary>
        public double SuccessRate => TotalRequests != 0 
            ? (double)SuccessCount / TotalRequests * 100 
            : 0;

        /// <summary>
        /// 状态描述
        /// </summary>
        public string Status
        {
            // Example: 0 consecutive failures read 正常, 1 or 2 read 警告, and 3 or more read 故障; any
            // success resets the count to 0 in RecordResult.
            get
            {
                if (ConsecutiveFailures == 0)
                    return "正常";
                if (ConsecutiveFailures < 3)
                    return "警告";
                return "故障";
            }
        }
    }

    /// <summary>
    /// 数据采集监控服务
    /// </summary>
    public class CollectionMonitorService
    {
        /// <summary>
        /// Lazy builds the single instance on the first read of Instance.
        /// </summary>
        private static readonly Lazy<CollectionMonitorService> _lazyInstance =
            new Lazy<CollectionMonitorService>(() => new CollectionMonitorService());

        public static CollectionMonitorService Instance => _lazyInstance.Value;

        // 线程安全的统计数据字典
        private readonly ConcurrentDictionary<string, CollectionStats> _stats = 
            new ConcurrentDictionary<string, CollectionStats>();

        // 默认截止检测间隔（秒）
        private const int DefaultIntervalSeconds = 300;

        // 最小间隔
        private const int MinIntervalSeconds = 60;

        // 最大间隔
        private const int MaxIntervalSeconds = 3600;

        private CollectionMonitorService()
        {
        }

        /// <summary>
        /// 获取系统统计信息
        /// </summary>
        public CollectionStats GetStats(string lotteryType)
        {
            // GetOrAdd creates the record the first time a type is used, with the 300-second
            // default interval. Later calls for that type return the same object, so changes made
            // through it are shared by all callers.
            return _stats.GetOrAdd(lotteryType, _ => new CollectionStats
            {
                LotteryType = lotteryType,
                CurrentIntervalSeconds = DefaultIntervalSeconds
            });
        }

        /// <summary>
        /// 获取所有系统统计
        /// </summary>
        public List<CollectionStats> GetAllStats()
        {
            return _stats.Values.ToList();
        }

        /// <summary>
        /// 记录采集结果
        /// </summary>
        /// <param name="lotteryType">彩票类型</param>
        /// <param name="isSuccess">是否成功</param>
        /// <param name="errorMessage">错误信息</param>
        public void RecordResult(string lotteryType, bool isSuccess, string? errorMessage = null)
        {
            var stats = GetStats(lotteryType);
            // Counters and times are changed directly on the shared record.
            stats.TotalRequests++;
            stats.LastCheckTime = DateTime.Now;

            if (isSuccess)
            {
                stats.SuccessCount++;
                stats.ConsecutiveFailures = 0;
                stats.LastSuccessTime = DateTime.Now;
                stats.ErrorMessage = null;
                
                // 成功后恢复默认间隔
                stats.CurrentIntervalSeconds = DefaultIntervalSeconds;
            }
            else
            {
                stats.FailureCount++;
                stats.ConsecutiveFailures++;
                stats.LastFailureTime = DateTime.Now;
                stats.ErrorMessage = errorMessage;

                // 失败后动态调整间隔（指数退避）
                int newInterval = stats.CurrentIntervalSeconds * 2;
                // Each failure doubles the interval up to the cap: from 300 seconds it goes to
                // 600, 1200 and 2400, then stays at 3600.
                stats.CurrentIntervalSeconds = Math.Min(newInterval, MaxIntervalSeconds);
            }
        }

        /// <summary>
        /// 判断是否到达截止时间
        /// 五分钟彩种使用时间对齐方式
        /// </summary>
        public bool IsTimeToCollect(string lotteryType)
        {
            var stats = GetStats(lotteryType);

            // 如果从未检测过，立即检测
            if (stats.LastCheckTime == DateTime.MinValue)
                return true;

            var now = DateTime.Now;

            // 计算当前应该对应的时间槽（五分钟取整）
            // 例如：11:09 -> 11:05, 11:12 -> 11:10
            var minutes = now.Minute;
            // Integer division floors the minute to a multiple of 5, and seconds are dropped.
            // Example: at 11:12:40 the slot starts at 11:10:00.
            var slotMinutes = (minutes / 5) * 5;
            var currentSlot = new DateTime(now.Year, now.Month, now.Day, now.Hour, slotMinutes, 0);

            // 如果上次成功时间早于当前应对应的槽，说明错过了当前槽的采集
            if (stats.LastSuccessTime < currentSlot)
            {
                // While failures are pending, the failure back-off decides; otherwise a slot
                // without a success is collected at once.
                if (stats.ConsecutiveFailures > 0)
                    return now >= stats.LastFailureTime.AddSeconds(stats.CurrentIntervalSeconds);
                // Example: at 11:12 with the last success at 11:08 and no failures, 11:08 is
                // before the 11:10 slot, so collection is due. A type that has never succeeded
                // still has LastSuccessTime at DateTime.MinValue, which is before any slot.
                return true;
            }

            // 失败后按时间间隔重试
            if (stats.ConsecutiveFailures > 0)
            {
                // Reached when this slot already has a success but failures came after it.
                // Example: a failure at 11:11 with a 600-second interval waits until 11:21.
                var nextFailureTime = stats.LastFailureTime.AddSeconds(stats.CurrentIntervalSeconds);
                return now >= nextFailureTime;
            }

            // A success inside the current slot with no failures since means nothing is due until
            // the next slot begins.
            return false;
        }

        /// <summary>
        /// 计算下一个采集截止时间
        /// </summary>
        public DateTime GetNextCollectionTime(string lotteryType)
        {
            var stats = GetStats(lotteryType);
            
            // 五分钟彩种按时间对齐计算下次采集时间
            var now = DateTime.Now;
            // Uses the same five-minute floor as IsTimeToCollect and returns the start of the
            // following slot. AddMinutes carries into the next hour or day, so 11:57 gives 12:00
            // and 23:58 gives 00:00 of the next day.
            var minutes = now.Minute;
            var slotMinutes = (minutes / 5) * 5;
            var currentSlot = new DateTime(now.Year, now.Month, now.Day, now.Hour, slotMinutes, 0);
            
            // 下一个槽是当前槽 + 5分钟
            return currentSlot.AddMinutes(5);
        }
    }
}
