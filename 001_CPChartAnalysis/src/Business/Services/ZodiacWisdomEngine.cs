/*
 * Rates a single zodiac on a 0–100 scale from a base of 50. The rating adds bonuses for
 * six-harmony and triple-harmony partners in a caller-supplied recent list, subtracts for a
 * six-clash partner, and then applies a gap-based adjustment. The adjustment is computed by
 * scanning GlobalDataManager.MainData rows from the newest. The relation tables are fixed per
 * instance of a lazily created singleton. GetZodiacInsight formats the same tables as a readable
 * summary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Business.Services.AI;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 生肖智囊引擎 (Zodiac Wisdom Engine)
    /// 
    /// 核心功能：
    /// 1. 生肖关系评分：近期开出的六合、三合生肖加分，六冲生肖扣分。
    /// 2. 遗漏回归修正：根据当前遗漏期数给予回归加分或热号扣分。
    /// 3. 生肖关系解释：列出六合、三合、六冲关系。
    /// </summary>
    public class ZodiacWisdomEngine
    {
        /// <summary>
        /// The instance is created on first access to Instance; the private constructor prevents
        /// other copies.
        /// </summary>
        private static readonly Lazy<ZodiacWisdomEngine> _lazy = new(() => new ZodiacWisdomEngine());
        public static ZodiacWisdomEngine Instance => _lazy.Value;

        // 六合关系映射
        private readonly Dictionary<string, string> _sixHarmonies = new()
        {
            {"鼠", "牛"}, {"牛", "鼠"},
            {"虎", "猪"}, {"猪", "虎"},
            {"兔", "狗"}, {"狗", "兔"},
            {"龙", "鸡"}, {"鸡", "龙"},
            {"蛇", "猴"}, {"猴", "蛇"},
            {"马", "羊"}, {"羊", "马"}
        };

        // 三合关系映射
        private readonly List<string[]> _tripleHarmonies = new()
        {
            new[]{"猴", "鼠", "龙"}, new[]{"猪", "兔", "羊"},
            new[]{"虎", "马", "狗"}, new[]{"蛇", "鸡", "牛"}
        };

        // 六冲关系映射 (相冲)
        private readonly Dictionary<string, string> _sixConflicts = new()
        {
            {"鼠", "马"}, {"马", "鼠"},
            {"牛", "羊"}, {"羊", "牛"},
            {"虎", "猴"}, {"猴", "虎"},
            {"兔", "鸡"}, {"鸡", "兔"},
            {"龙", "狗"}, {"狗", "龙"},
            {"蛇", "猪"}, {"猪", "蛇"}
        };

        private ZodiacWisdomEngine() { }

        /// <summary>
        /// 计算生肖智囊综合得分
        /// </summary>
        public double CalculateWisdomScore(string zodiac, List<string> recentZodiacs)
        {
            // Example: target 鼠 with recent ["牛","猴","龙","龙","马"] gets +15 harmony, +24 for three
            // trio matches and −10 for the 马 clash. A gap of 20 then adds +10, giving 89.
            double score = 50.0; // 基础分

            // A missing zodiac or list returns the neutral 50 without consulting MainData.
            if (string.IsNullOrEmpty(zodiac) || recentZodiacs == null)
                return score;

            // 1. 生肖关系增益 (六合/三合/六冲)
            score += CalculateRelationshipBonus(zodiac, recentZodiacs);

            // 2. 遗漏回归修正
            score += CalculateRegressionBonus(zodiac);

            // Caps the result to 0–100, since bonuses can reach 50 + 15 + 16 + 20 or more when
            // trio partners repeat.
            return Math.Max(0, Math.Min(100, score));
        }

        private double CalculateRelationshipBonus(string target, List<string> recent)
        {
            double bonus = 0;
            
            // 六合加分
            if (_sixHarmonies.TryGetValue(target, out var harmony))
            {
                // The harmony partner adds 15 once, however many times it appears in the recent
                // list.
                if (!string.IsNullOrEmpty(harmony) && recent.Contains(harmony)) bonus += 15;
            }

            // 三合加分
            foreach (var trio in _tripleHarmonies)
            {
                if (trio.Contains(target))
                {
                    // 如果近期开出了群组中的其他生肖
                    int matches = recent.Count(r => trio.Contains(r) && r != target);
                    // Each occurrence counts, so a trio partner drawn twice adds 16.
                    bonus += matches * 8;
                }
            }

            // 六冲扣分
            if (_sixConflicts.TryGetValue(target, out var conflict))
            {
                // A clash partner subtracts 10 once, regardless of repetitions.
                if (!string.IsNullOrEmpty(conflict) && recent.Contains(conflict)) bonus -= 10;
            }

            return bonus;
        }
        
        private double CalculateRegressionBonus(string zodiac)
        {
            // 基于主数据中该生肖的当前遗漏值做回归修正
            try
            {
                // Any exception while reading MainData yields no adjustment rather than failing
                // the whole score.
                int omission = GetCurrentOmission(zodiac);
                
                // 大遗漏回归倾向 (遗漏越久，反弹概率越大)
                if (omission > 30) return 20; // 极大反弹相
                if (omission > 15) return 10; // 中度回归
                if (omission == 0) return -5; // 走势热烈
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        private int GetCurrentOmission(string zodiac)
        {
            var mainData = GlobalDataManager.MainData;
            // Returning 0 here means "no data" and "drawn in the latest issue" look the same to
            // the caller.
            if (mainData == null || mainData.Rows.Count == 0) return 0;

            int omission = 0;
            // 从最新一期往回找
            for (int i = 0; i < mainData.Rows.Count; i++)
            {
                // MainData is newest first, so the scan starts from row 0.
                var row = mainData.Rows[i];
                bool found = false;
                
                // 检查所有 7 个生肖字段
                for (int s = 1; s <= 7; s++)
                {
                    string colName = $"sx{s}";
                    // Absent sxN columns are skipped, so tables with fewer than seven zodiac
                    // columns still work.
                    if (mainData.Columns.Contains(colName))
                    {
                        // The comparison is exact and case-sensitive with no trimming, so stored
                        // values must match the zodiac character exactly.
                        if (row[colName]?.ToString() == zodiac)
                        {
                            found = true;
                            break;
                        }
                    }
                }

                if (found) return omission;
                omission++;
                // Stops after 51 consecutive misses and returns 51; a shorter table without the
                // zodiac returns its row count instead.
                if (omission > 50) break; // 最多查最近50期
            }
            return omission;
        }

        /// <summary>
        /// 获取生肖关系解释
        /// </summary>
        public string GetZodiacInsight(string zodiac)
        {
            var relations = new List<string>();
            // Each of the twelve standard zodiacs has one six-harmony partner, one trio and one
            // clash partner, so all three parts appear for them.
            if (_sixHarmonies.TryGetValue(zodiac, out var h)) relations.Add($"六合({h})");
            
            var trio = _tripleHarmonies.FirstOrDefault(t => t.Contains(zodiac));
            if (trio != null) relations.Add($"三合({string.Join("/", trio.Where(x => x != zodiac))})");

            if (_sixConflicts.TryGetValue(zodiac, out var c)) relations.Add($"六冲({c})");

            // The fallback text appears only for strings that are not among the twelve zodiacs.
            return relations.Count > 0 ? string.Join(" | ", relations) : "孤平生肖";
        }
    }
}
