/*
 * Ranks special-code numbers 1-49 by how often they appeared in recent draws and returns the top
 * few, either the most frequent (hot) or the least frequent (cold). Frequency is counted only over
 * the newest _windowSize issues by DrawTime. Ties are broken by each number's most recent position
 * across the whole history. Name and Description are built from the constructor settings.
 */
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Strategies
{
    /// <summary>
    /// 频率策略 (热/冷号)
    /// </summary>
    public class FrequencyStrategy : IRecommendationStrategy
    {
        /// <summary>
        /// The number of newest issues used for counting; ties are broken against the full history,
        /// not only this window.
        /// </summary>
        private readonly int _windowSize;
        private readonly bool _targetHot;
        private readonly int _count;

        public FrequencyStrategy(int windowSize, bool targetHot, int count = 5)
        {
            _windowSize = windowSize;
            _targetHot = targetHot;
            _count = count;
        }

        public string Name => $"Freq-{(_targetHot ? "Hot" : "Cold")}-{_windowSize}";
        public string Description => $"频率分析 - {(_targetHot ? "热号" : "冷号")} (近{_windowSize}期 Top{_count})";

        public List<int> Analyze(List<LotteryIssue> history)
        {
            // A null history or one with fewer than 10 issues returns an empty list, whatever the
            // window size.
            if (history == null || history.Count < 10) return new List<int>();

            var window = history.OrderByDescending(h => h.DrawTime).Take(_windowSize).ToList();

            var freq = new Dictionary<int, int>();
            var lastAppearance = new Dictionary<int, int>(); // 记录最近一次出现的索引 (0=最近)

            // Every key from 1 to 49 starts at frequency 0, so numbers missing from the window
            // still get ranked; a last position of -1 marks a number never seen.
            for (int i = 1; i <= 49; i++)
            {
                freq[i] = 0;
                lastAppearance[i] = -1;
            }

            // 统计频率
            foreach (var item in window)
            {
                // Removes every "T" and any surrounding whitespace before parsing. Codes that do
                // not parse are skipped, and parsed values outside 1-49 are dropped by the
                // ContainsKey check below.
                if (int.TryParse(item.SpecialCode?.Replace("T", "").Trim(), out int num))
                {
                    if (freq.ContainsKey(num)) freq[num]++;
                }
            }

            // 计算最近出现位置（在完整历史中）
            var fullHistory = history.OrderByDescending(h => h.DrawTime).ToList();
            for (int i = 0; i < fullHistory.Count; i++)
            {
                if (int.TryParse(fullHistory[i].SpecialCode?.Replace("T", "").Trim(), out int num))
                {
                    // Only the first match in newest-first order is kept, so the stored index is
                    // the most recent appearance, with 0 meaning the latest issue.
                    if (lastAppearance.ContainsKey(num) && lastAppearance[num] == -1)
                    {
                        lastAppearance[num] = i;
                    }
                }
            }

            List<int> result;
            // Example: 12 and 5 each appear twice in the window, 12 last at index 0 and 5 at index
            // 3. Hot ranking puts 12 before 5, and cold ranking puts 5 before 12. A number never
            // seen counts as int.MaxValue, so it comes last among hot ties and first among cold
            // ties.
            if (_targetHot)
            {
                // 热号: 频率从高到低，频率相同则选最近出现的
                result = freq.OrderByDescending(kv => kv.Value)
                             .ThenBy(kv => lastAppearance[kv.Key] == -1 ? int.MaxValue : lastAppearance[kv.Key])
                             .Select(kv => kv.Key)
                             .ToList();
            }
            else
            {
                // 冷号: 频率从低到高，频率相同则选最久未出现的
                result = freq.OrderBy(kv => kv.Value)
                             .ThenByDescending(kv => lastAppearance[kv.Key] == -1 ? int.MaxValue : lastAppearance[kv.Key])
                             .Select(kv => kv.Key)
                             .ToList();
            }

            // All 49 keys are always present, so the result holds the smaller of _count and 49
            // numbers.
            return result.Take(_count).ToList();
        }
    }
}
