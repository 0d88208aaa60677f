/*
 * A disposable async store for issues. It counts issues by lottery type (the parameter defaults to
 * null), adds a migration log and batch-saves issues under one lottery type. Every call returns an
 * int.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Data.Repositories
{
    /// <summary>
    /// 彩票仓储接口
    /// </summary>
    public interface ILotteryRepository : IDisposable
    {
        Task<int> GetTotalCountAsync(string lotteryType = null);
        Task<int> AddMigrationLogAsync(MigrationLog log);
        Task<int> BatchSaveIssueDataAsync(IEnumerable<LotteryIssue> issues, string lotteryType);
    }
}
