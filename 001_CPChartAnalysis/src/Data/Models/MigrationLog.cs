/*
 * Plain records for data import. One is a migration log entry whose string fields start empty
 * instead of null. The other is ImportHistory, which declares no members.
 */
using System;

namespace CP_ChartAnalysis.Data.Models
{
    /// <summary>
    /// 数据迁移日志
    /// </summary>
    public class MigrationLog
    {
        public string SourceFile { get; set; } = string.Empty;
        public DateTime MigrationDate { get; set; }
        /// <summary>STARTED / FAILED / SUCCESS</summary>
        public string Status { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
        public int RecordsMigrated { get; set; }
    }

    /// <summary>
    /// 导入历史记录
    /// </summary>
    public class ImportHistory
    {
    }
}
