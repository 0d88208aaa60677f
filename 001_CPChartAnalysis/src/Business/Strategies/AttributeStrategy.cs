/*
 * Recommends numbers from the last digit of recent special codes. Analyze takes the newest
 * _windowSize draws by DrawTime, counts how often each last digit occurs, keeps the two most
 * frequent digits and expands each into the numbers from 1 to 49 that end in it. Only
 * AttributeType.Tail produces keys, so any other type yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Strategies
{
    public class AttributeStrategy : IRecommendationStrategy
    {
        private readonly AttributeType _type;
        private readonly int _windowSize;

        public AttributeStrategy(AttributeType type, int windowSize)
        {
            _type = type;
            _windowSize = windowSize;
        }

        public string Name => $"Attr-{_type}-Hot-{_windowSize}";
        public string Description => $"属性趋势 - {_type} (近{_windowSize}期热态)";

        public List<int> Analyze(List<LotteryIssue> history)
        {
            // At least 20 draws are required whatever the window size. A window larger than the
            // history simply uses all of it.
            if (history == null || history.Count < 20) return new List<int>();

            // 获取最近 N 期
            var recent = history.OrderByDescending(h => h.DrawTime).Take(_windowSize).ToList();
            
            // 统计属性出现频率
            var freq = new Dictionary<string, int>();
            foreach (var issue in recent)
            {
                // Special codes that do not parse as integers are skipped and do not count toward
                // the frequencies.
                if (int.TryParse(issue.SpecialCode, out int special))
                {
                    string key = "";
                    switch (_type)
                    {
                        case AttributeType.Tail: // Tail
                            key = (special % 10).ToString();
                            break;
                    }

                    if (!string.IsNullOrEmpty(key))
                    {
                        if (!freq.ContainsKey(key)) freq[key] = 0;
                        freq[key]++;
                    }
                }
            }

            // 找出最热的属性 (Top 2)
            var hotKeys = freq.OrderByDescending(kv => kv.Value).Take(2).ToList();
            
            if (hotKeys.Count == 0) return new List<int>();

            // 转换为具体号码
            var result = new List<int>();
            
            if (_type == AttributeType.Tail)
            {
                foreach (var key in hotKeys)
                {
                    if (int.TryParse(key.Key, out int tail))
                    {
                        // 生成该尾数的所有可能: tail, 10+tail, 20+tail ... 
                        for (int i = 0; i <= 4; i++) // 0-49
                        {
                            // Example: tail 7 gives 7, 17, 27, 37, 47, while tail 0 gives only 10,
                            // 20, 30, 40 because 0 is excluded. Two hot tails therefore yield nine
                            // or ten numbers.
                            int num = i * 10 + tail;
                            if(num > 0 && num <= 49) result.Add(num);
                        }
                    }
                }
            }
            
            return result;
        }
    }
}
