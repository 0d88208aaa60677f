/*
 * Satisfies ILotteryRepository without any storage. Each call completes at once with a fresh empty
 * collection, null, zero or a fixed boolean, and no argument is kept. No state is shared between
 * calls, so results never reflect earlier adds, saves or deletes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Data.Repositories
{
    /// <summary>
    /// 彩票仓储
    /// 所有方法均返回空值或默认值
    /// </summary>
    public class LotteryRepository : ILotteryRepository
    {
        /// <summary>
        /// Nothing is held, so there is nothing to release and repeated calls are harmless.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// The lotteryType filter is ignored, and every call returns a new empty list.
        /// </summary>
        public Task<List<LotteryIssue>> GetAllAsync(string lotteryType = null)
            => Task.FromResult(new List<LotteryIssue>());

        /// <summary>
        /// Lookups yield null, so callers must handle a missing issue.
        /// </summary>
        public Task<LotteryIssue> GetByIdAsync(int id)
            => Task.FromResult<LotteryIssue>(null);

        public Task<LotteryIssue> GetByIssueNumberAsync(string issueNumber)
            => Task.FromResult<LotteryIssue>(null);

        public Task<List<LotteryIssue>> GetRecentAsync(int count, string lotteryType = null)
            => Task.FromResult(new List<LotteryIssue>());

        public Task<List<LotteryIssue>> GetByDateRangeAsync(DateTime start, DateTime end, string lotteryType = null)
            => Task.FromResult(new List<LotteryIssue>());

        public Task<List<LotteryIssue>> GetLatestIssuesAsync(string lotteryType, int count = 100)
            => Task.FromResult(new List<LotteryIssue>());

        /// <summary>
        /// Returns zero whatever is passed, so a caller treating this as a count sees nothing
        /// written.
        /// </summary>
        public Task<int> AddAsync(LotteryIssue issue) => Task.FromResult(0);

        public Task<int> AddRangeAsync(IEnumerable<LotteryIssue> issues) => Task.FromResult(0);

        public Task<int> UpdateAsync(LotteryIssue issue) => Task.FromResult(0);

        public Task<int> DeleteAsync(int id) => Task.FromResult(0);

        /// <summary>
        /// Unlike the int-based overload, this reports success.
        /// </summary>
        public Task<bool> DeleteAsync(string issueNumber, string lotteryType = null) => Task.FromResult(true);

        public Task<int> DeleteRangeAsync(IEnumerable<int> ids) => Task.FromResult(0);

        public Task<int> GetTotalCountAsync(string lotteryType = null) => Task.FromResult(0);

        /// <summary>
        /// Because this is always false, exists-then-save flows take the save path, and
        /// SaveIssueDataAsync then returns true.
        /// </summary>
        public Task<bool> ExistsAsync(string issueNumber, string lotteryType = null) => Task.FromResult(false);

        public Task<int> AddMigrationLogAsync(MigrationLog log) => Task.FromResult(0);

        public Task<bool> SaveIssueDataAsync(LotteryIssue issue) => Task.FromResult(true);

        public Task<HashSet<string>> GetAllIssueNumbersAsync(string lotteryType) => Task.FromResult(new HashSet<string>());

        public Task<int> BatchSaveIssueDataAsync(IEnumerable<LotteryIssue> issues, string lotteryType) => Task.FromResult(0);

        public Task<ImportHistory> GetLastImportHistoryAsync(string fileName) => Task.FromResult<ImportHistory>(null);

        public Task<int> AddImportHistoryAsync(ImportHistory history) => Task.FromResult(0);

        public Task CompactDatabaseAsync() => Task.CompletedTask;

        public Task<int> RemoveDuplicatesAsync() => Task.FromResult(0);

        public Task<int> RepairCorruptedRecordsAsync() => Task.FromResult(0);

        public Task<int> CleanOrphanedRecordsAsync() => Task.FromResult(0);

        /// <summary>
        /// Reports the data as valid with an empty error list.
        /// </summary>
        public Task<(bool IsValid, List<string> Errors)> ValidateRelationalIntegrityAsync()
            => Task.FromResult((true, new List<string>()));
    }
}
