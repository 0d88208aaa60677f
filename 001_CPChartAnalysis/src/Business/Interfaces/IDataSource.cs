/*
 * A disposable external draw-data source. It exposes Name and IsAvailable, tests its link with
 * ValidateConnectionAsync, and fetches either one issue by number or the latest count issues for a
 * lottery type.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Interfaces
{
    /// <summary>
    /// 数据源接口：从外部来源获取开奖数据
    /// </summary>
    public interface IDataSource : IDisposable
    {
        string Name { get; }
        bool IsAvailable { get; }
        Task<LotteryIssue> FetchIssueAsync(string lotteryType, string issueNumber);
        Task<List<LotteryIssue>> FetchLatestIssuesAsync(string lotteryType, int count);
        Task<bool> ValidateConnectionAsync();
    }
}
