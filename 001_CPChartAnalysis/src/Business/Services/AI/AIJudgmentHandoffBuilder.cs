/*
 * Links stored deduction results to AI judgment reports. A process-wide cooldown gate hands out
 * one forced-recompute token per lottery type and forecast issue, and callers release it when the
 * recompute was skipped. Issue numbers are matched loosely by stripping non-digits and accepting
 * equal digits or a suffix match, so strings that differ only in prefixes or extra leading digits
 * count as the same issue. A deduction's delimited text fields are parsed into the report's zodiac
 * tiers, codes and lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CP_ChartAnalysis.Models;

namespace CP_ChartAnalysis.Business.Services.AI
{
    /// <summary>
    /// 从本地算号结果构造 <see cref="AIJudgmentReport"/>，供衔接订阅服务使用（算号与AI共盘）。
    /// </summary>
    public static class AIJudgmentHandoffBuilder
    {
        /// <summary>
        /// One lock guards the token dictionary for both acquire and release, because callers may
        /// run on different threads.
        /// </summary>
        private static readonly object ForecastForceRededuceLock = new object();
        /// <summary>
        /// Maps "lotteryType|trimmed issue" to the UTC time its token was granted, with keys
        /// compared case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, DateTime> ForecastForceRededuceIssuedForForecast =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan ForecastForceRededuceCooldown = TimeSpan.FromSeconds(45);

        /// <summary>
        /// 切换预约期号时，为新的 forecast.expectIssue 为每个彩种尝试申请一次「强制再算」令牌。
        /// 同一彩种+同一 forecast 在冷却时间内仅放行一次，避免与定时 60s 轮询、锁后二次调用形成多路并发。
        /// </summary>
        public static bool TryAcquireForecastForceRededuceToken(string lotteryType, string forecastIssue)
        {
            // Blank issues and the "---" placeholder never receive a token.
            if (string.IsNullOrWhiteSpace(forecastIssue) || forecastIssue.Trim() == "---")
                return false;

            var key = lotteryType + "|" + forecastIssue.Trim();
            lock (ForecastForceRededuceLock)
            {
                var now = DateTime.UtcNow;
                // Expired entries are purged on each call so the map stays small. ToList copies
                // the keys first, so the loop does not remove entries while enumerating the
                // dictionary.
                foreach (var drop in ForecastForceRededuceIssuedForForecast
                    .Where(p => now - p.Value > ForecastForceRededuceCooldown)
                    .Select(p => p.Key)
                    .ToList())
                    ForecastForceRededuceIssuedForForecast.Remove(drop);

                // A token granted at t=0 refuses a call at t=30s. At t=50s the purge above has
                // already dropped the entry, so the call is granted.
                if (ForecastForceRededuceIssuedForForecast.TryGetValue(key, out var last)
                    && (now - last) < ForecastForceRededuceCooldown)
                    return false;

                ForecastForceRededuceIssuedForForecast[key] = now;
                return true;
            }
        }

        /// <summary>
        /// 当强制再算因「无新号」跳过时释放令牌，便于下一轮 60s 轮询或 lock 后重试仍能触发一次扫描。
        /// </summary>
        public static void ReleaseForecastForceRededuceToken(string lotteryType, string forecastIssue)
        {
            // Trims the issue the same way acquire does so the keys line up. Removing a key that
            // is absent does nothing.
            var key = lotteryType + "|" + (forecastIssue ?? "").Trim();
            lock (ForecastForceRededuceLock)
                ForecastForceRededuceIssuedForForecast.Remove(key);
        }

        /// <summary>
        /// 在已落库或内存缓存的算号历史中，查找与预约期号对应的结果。数据库里常见「2026031」与 AI「202603104」
        /// 前者无前导 0、后者多位序号，直接字符串比较会导致无法代入预约盘面并在结束后结算。
        /// </summary>
        public static DeductionResult FindDeductionForForecast(
            IEnumerable<DeductionResult> history,
            string forecastIssue,
            string lotteryType)
        {
            if (history == null || string.IsNullOrWhiteSpace(forecastIssue) || forecastIssue == "---")
                return null;

            var target = forecastIssue.Trim();
            // Digit-only form of the target, used when the exact comparison fails.
            var tDigits = Regex.Replace(target, @"\D", "");

            foreach (var h in history)
            {
                // Lottery type must match exactly and case-sensitively. The first qualifying entry
                // in enumeration order wins, so the order of history matters.
                if (h == null || h.LotteryType != lotteryType) continue;
                var rawI = h.IssueNumber?.Trim() ?? "";
                if (string.IsNullOrEmpty(rawI)) continue;

                if (string.Equals(rawI, target, StringComparison.OrdinalIgnoreCase))
                    return h;

                var dbDigits = Regex.Replace(rawI, @"\D", "");
                // Entries are skipped when either side has no digits, since empty strings would
                // otherwise suffix-match everything.
                if (string.IsNullOrEmpty(tDigits) || string.IsNullOrEmpty(dbDigits)) continue;

                // For example, target "0815" and stored "815" match because "0815" ends with
                // "815".
                if (dbDigits == tDigits || dbDigits.EndsWith(tDigits, StringComparison.Ordinal) ||
                    tDigits.EndsWith(dbDigits, StringComparison.Ordinal))
                {
                    return h;
                }

                // 与 ChartVisualizationService 中「数据库较短、预约申请较长」一致
                if (tDigits.Length >= 8 && dbDigits.Length >= 8 &&
                    (dbDigits.EndsWith(tDigits, StringComparison.Ordinal) ||
                     tDigits.EndsWith(dbDigits, StringComparison.Ordinal)))
                {
                    return h;
                }
            }

            return null;
        }

        /// <summary>
        /// 判断预约期号挂单与「当前算号里程碑」是否指向同一期。
        /// 开奖 WebSocket 缺失或滞后时，真实开奖仍可能已写入 issues，分析应以此为准结清。
        /// </summary>
        public static bool IssuesLikelyMatch(string a, string b)
        {
            // Applies the same digit and suffix rules as the lookup above, without a length floor.
            // A one-digit value such as "5" therefore matches any issue ending in 5.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
                return false;
            if (string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;
            var da = Regex.Replace(a, @"\D", "");
            var db = Regex.Replace(b, @"\D", "");
            if (string.IsNullOrEmpty(da) || string.IsNullOrEmpty(db)) return false;
            if (da == db) return true;
            return da.EndsWith(db, StringComparison.Ordinal) || db.EndsWith(da, StringComparison.Ordinal);
        }

        public static AIJudgmentReport FromDeduction(DeductionResult d)
        {
            if (d == null)
                return null;

            // The report is built only when at least one zodiac or one code parses; otherwise null
            // is returned.
            var zodiac9 = SplitZodiacs(d.TeXiao);
            var codesN = SplitCodes(d.Tema);
            if (zodiac9.Count == 0 && codesN.Count == 0)
                return null;

            var px = SplitCsv(d.Pingxiao);
            var pw = SplitCsv(d.Pingwei);
            var excl = SplitZodiacs(d.ExcludedTeXiaoCsv);

            // Zodiac7/5/3/1 and HighStepZodiacs are leading slices of the zodiac list in its
            // original order. With 4 zodiacs, Zodiac7 and Zodiac5 both hold all 4. Zodiac9 can
            // hold up to 12 entries because of the cap in SplitZodiacs.
            return new AIJudgmentReport
            {
                TargetIssue = d.IssueNumber ?? string.Empty,
                Zodiac9 = zodiac9.Count > 0 ? zodiac9 : new List<string>(),
                TeXiaoExcluded = excl,
                Zodiac7 = zodiac9.Count > 0 ? zodiac9.Take(Math.Min(7, zodiac9.Count)).ToList() : new List<string>(),
                Zodiac5 = zodiac9.Count > 0 ? zodiac9.Take(Math.Min(5, zodiac9.Count)).ToList() : new List<string>(),
                Zodiac3 = zodiac9.Count > 0 ? zodiac9.Take(Math.Min(3, zodiac9.Count)).ToList() : new List<string>(),
                Zodiac1 = zodiac9.Count > 0 ? zodiac9.Take(1).ToList() : new List<string>(),
                MainRecommendedCodes = codesN.Count > 0 ? codesN.ToList() : new List<int>(),
                Codes5 = codesN.Count > 0 ? codesN.Take(Math.Min(5, codesN.Count)).ToList() : new List<int>(),
                Codes3 = codesN.Count > 0 ? codesN.Take(Math.Min(3, codesN.Count)).ToList() : new List<int>(),
                HighStepZodiacs = zodiac9.Count > 0 ? zodiac9.Take(Math.Min(3, zodiac9.Count)).ToList() : new List<string>(),
                Pingxiao = px,
                Pingwei = pw,
                Recommendation = string.Empty
            };
        }

        private static List<string> SplitZodiacs(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return new List<string>();
            // Splits on ASCII comma, full-width comma, space and tab. It drops placeholder tokens
            // and keeps at most the first 12 items.
            return raw.Split(new[] { ',', '，', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0 && s != "待分析" && s != "-")
                .Take(12)
                .ToList();
        }

        private static List<int> SplitCodes(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return new List<int>();
            var list = new List<int>();
            foreach (var part in raw.Split(new[] { ',', '，', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = part.Trim();
                if (t == "-" || t == "分析中...") continue;
                // Only integers from 1 to 49 survive.
                if (int.TryParse(t, out var n) && n >= 1 && n <= 49)
                    list.Add(n);
            }
            // Distinct keeps the first occurrence of each code in its original position, so the
            // order used for slicing is preserved.
            return list.Distinct().ToList();
        }

        private static List<string> SplitCsv(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return new List<string>();
            // Unlike the zodiac splitter, this one splits only on commas, so values containing
            // spaces stay whole. It applies no cap and no de-duplication.
            return raw.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0 && s != "-" && s != "分析中...")
                .ToList();
        }
    }
}
