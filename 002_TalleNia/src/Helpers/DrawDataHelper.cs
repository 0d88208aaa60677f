/*
 * Fetches the latest issues for the current lottery type and syncs them into GlobalDataManager.
 * EnsureLoadedAsync fetches only when the table holds too few rows.
 */
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Data.Services;

namespace TalleNia.Helpers;

/// <summary>
/// 取当前彩种最近的开奖并同步进全局数据表（与 TemaViewModel 相同的数据路径）
/// </summary>
public static class DrawDataHelper
{
    /// <summary>
    /// Falls back to Valrelia5Min when no lottery type is set.
    /// </summary>
    public static string CurrentLotteryType => GlobalDataManager.CurrentLotteryType ?? "Valrelia5Min";

    /// <summary>
    /// 拉取最近 count 期（最新在前）并写入 GlobalDataManager；无数据时返回空列表且不改动数据表
    /// </summary>
    public static async Task<List<LotteryIssue>> LoadRecentAsync(int count, CancellationToken ct = default)
    {
        var issues = await MobileLotteryApiClient.Instance.FetchRecentAsync(CurrentLotteryType, count, ct);
        if (issues == null || issues.Count == 0)
        {
            return new List<LotteryIssue>();
        }

        await GlobalDataManager.SyncDataFromIssuesAsync(issues);
        return issues;
    }

    /// <summary>
    /// 全局数据表不足 count 期时才重新拉取
    /// </summary>
    public static async Task EnsureLoadedAsync(int count, CancellationToken ct = default)
    {
        // A missing table counts as 0 rows. With 20 rows and a count of 50, it fetches 50 issues
        // and ignores the returned list.
        if ((GlobalDataManager.MainData?.Rows.Count ?? 0) < count)
        {
            await LoadRecentAsync(count, ct);
        }
    }
}
