/*
 * Lets only one refresh run at a time across the whole process and drops requests that arrive
 * within 300 ms of the last accepted one. Both methods share the same static semaphore and
 * timestamp, so sync and async callers throttle each other.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CP_ChartAnalysis.Business.Helpers
{
    public class RefreshThrottler
    {
        private static readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);
        private static DateTime _lastRefreshTime = DateTime.MinValue;
        private static readonly TimeSpan _throttleInterval = TimeSpan.FromMilliseconds(300);

        public static async Task<bool> ThrottledRefreshAsync(Func<Task> refreshAction)
        {
            var now = DateTime.Now;
            if (now - _lastRefreshTime < _throttleInterval)
            {
                LogHelper.LogInfo("[刷新节流] 请求被节流，跳过本次刷新");
                return false;
            }

            // A zero timeout makes this call return false at once when a refresh is already
            // running, rather than queue behind it.
            if (!await _refreshLock.WaitAsync(0))
            {
                LogHelper.LogInfo("[刷新节流] 已有刷新任务在执行，跳过本次刷新");
                return false;
            }

            try
            {
                // The timestamp marks the start of the accepted refresh. A 1-second refresh
                // started at 0 s makes a call at 0.5 s fail on the semaphore, while a call at 1.1
                // s is accepted. The timestamp stays set even if refreshAction throws, and the
                // exception propagates after the release.
                _lastRefreshTime = DateTime.Now;
                await refreshAction();
                return true;
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        public static bool ThrottledRefresh(Action refreshAction)
        {
            var now = DateTime.Now;
            if (now - _lastRefreshTime < _throttleInterval)
            {
                LogHelper.LogInfo("[刷新节流] 请求被节流，跳过本次刷新");
                return false;
            }

            if (!_refreshLock.Wait(0))
            {
                LogHelper.LogInfo("[刷新节流] 已有刷新任务在执行，跳过本次刷新");
                return false;
            }

            try
            {
                _lastRefreshTime = DateTime.Now;
                refreshAction();
                return true;
            }
            finally
            {
                _refreshLock.Release();
            }
        }
    }
}
