/*
 * Keeps an older data-access surface working by passing every call straight through to
 * UnifiedDataService.Instance, which holds the data and logic. Each method returns that service's
 * value or task as it is, without awaiting it. Exceptions and null results therefore reach callers
 * exactly as the unified service produces them. The class keeps no data of its own besides its
 * single shared instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.GarravanDialog.Business
{
    /// <summary>
    /// [DEPRECATED] 使用 CP_ChartAnalysis.Business.Services.UnifiedDataService 替代
    /// 彩票数据服务 - 兼容性包装器
    /// </summary>
    [Obsolete("请使用CP_ChartAnalysis.Business.Services.UnifiedDataService,此类仅用于向后兼容")]
    public class MivavikDataService
    {
        private static MivavikDataService? _instance;
        private static readonly object _lock = new object();

        public static MivavikDataService Instance
        {
            get
            {
                // Double-checked locking: the unlocked null test skips the lock once the instance
                // exists, and the ??= inside the lock ensures that two threads racing past the
                // first test still create only one object.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= new MivavikDataService();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private so that Instance is the only way to obtain an object.
        /// </summary>
        private MivavikDataService()
        {
        }

        /// <summary>
        /// The task is returned directly rather than awaited, so no extra async state machine is
        /// added; a null lotteryType is passed on as null.
        /// </summary>
        public Task<List<LotteryIssue>> GetRecentIssuesAsync(int count, string? lotteryType = null)
        {
            return UnifiedDataService.Instance.GetRecentIssuesAsync(count, lotteryType);
        }

        public Task<LotteryIssue?> GetLatestIssueAsync(string? lotteryType = null)
        {
            return UnifiedDataService.Instance.GetLatestIssueAsync(lotteryType);
        }

        public Task<List<LotteryIssue>> GetAllIssuesAsync(string? lotteryType = null)
        {
            return UnifiedDataService.Instance.GetAllIssuesAsync(lotteryType);
        }

        public Task<LotteryIssue?> GetIssueByNumberAsync(string issueNumber, string? lotteryType = null)
        {
            return UnifiedDataService.Instance.GetIssueByNumberAsync(issueNumber, lotteryType);
        }

        public Task<List<LotteryIssue>> GetIssuesByDateRangeAsync(DateTime startDate, DateTime endDate, string? lotteryType = null)
        {
            return UnifiedDataService.Instance.GetIssuesByDateRangeAsync(startDate, endDate, lotteryType);
        }

        public DataTable GetMainDataTable()
        {
            return UnifiedDataService.Instance.GetMainDataTable();
        }

        public string GetCurrentLotteryType()
        {
            return UnifiedDataService.Instance.GetCurrentLotteryType();
        }

        public List<string> GetAllIssueNumbers()
        {
            return UnifiedDataService.Instance.GetAllIssueNumbers();
        }

        public int[] GetDrawNumbers(LotteryIssue issue)
        {
            return UnifiedDataService.Instance.GetDrawNumbers(issue);
        }

        public Task<DataStatistics> GetStatisticsAsync(string? lotteryType = null)
        {
            return UnifiedDataService.Instance.GetStatisticsAsync(lotteryType);
        }
    }
}
