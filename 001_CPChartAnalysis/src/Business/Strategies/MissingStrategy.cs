/*
 * For each number from 1 to 49, counts how many of the newest issues have passed since it last
 * appeared as the special code. It then returns either the longest-missing numbers or those
 * missing 8 to 15 issues, up to _count of them.
 */
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Strategies
{
    /// <summary>
    /// 遗漏策略 (回补/长遗漏)
    /// </summary>
    public class MissingStrategy : IRecommendationStrategy
    {
        private readonly bool _findMaxOmission;
        private readonly int _count;

        public MissingStrategy(bool findMaxOmission, int count = 5)
        {
            _findMaxOmission = findMaxOmission;
            _count = count;
        }

        public string Name => $"Miss-{(_findMaxOmission ? "Max" : "Return")}-{_count}";
        public string Description => $"遗漏分析 - {(_findMaxOmission ? "长遗漏" : "遗漏回补")} (Top{_count})";

        public List<int> Analyze(List<LotteryIssue> history)
        {
            // Needs at least 50 issues; a null or shorter history returns an empty list.
            if (history == null || history.Count < 50) return new List<int>();

            // 计算每个号码距离当前的遗漏期数
            // Dictionary<Number, Missing>
            var missingMap = new Dictionary<int, int>();
            // Every number starts in the map, so each one gets a miss count even if it never
            // appears.
            for (int i = 1; i <= 49; i++) missingMap[i] = 0;

            // 按开奖时间倒序（最新在前）
            var sortedHistory = history.OrderByDescending(h => h.DrawTime).ToList();

            foreach (var key in missingMap.Keys.ToList())
            {
                int miss = 0;
                // Counts issues from the newest until the first match. A number that is never
                // found gets a miss count equal to the history length, for example 120 for 120
                // issues.
                foreach (var issue in sortedHistory)
                {
                    if (int.TryParse(issue.SpecialCode, out int num) && num == key)
                        break;
                    miss++;
                }

                missingMap[key] = miss;
            }

            // Example: with misses 5→20, 9→12, 30→8 and 41→16, max mode puts 5 first. Return mode
            // keeps only 9 and 30, ordered shortest first as 30 then 9, and can return fewer than
            // _count numbers or none at all.
            if (_findMaxOmission)
            {
                return missingMap.OrderByDescending(kv => kv.Value)
                                 .Take(_count)
                                 .Select(kv => kv.Key)
                                 .ToList();
            }
            else
            {
                // 遗漏回补: 选择遗漏期数在 8-15 之间的号码
                return missingMap.Where(kv => kv.Value >= 8 && kv.Value <= 15)
                                 .OrderBy(kv => kv.Value)
                                 .Take(_count)
                                 .Select(kv => kv.Key)
                                 .ToList();
            }
        }
    }
}
