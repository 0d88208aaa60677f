/*
 * Read access to the main draw table, which may be null, together with an initialization flag and
 * a read-only snapshot of recent zodiac rows that takes maxIssues.
 */
using System.Collections.Generic;
using System.Data;

namespace CP_ChartAnalysis.Data.Interfaces
{
    /// <summary>
    /// 数据容器接口：持有开奖主数据表
    /// </summary>
    public interface IDataContainer
    {
        DataTable? MainData { get; }
        bool IsInitialized { get; }
        IReadOnlyList<IReadOnlyList<string>> SnapshotRecentZodiacRows(int maxIssues);
    }
}
