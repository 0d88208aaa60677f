// Stands in for the two lottery draw hosts: the draw history API (MobileLotteryApiClient.PAGE_API,
// https://cccpw.cc/api/result) and the latest-draw API (MobileLotteryApiClient.LATEST_API,
// https://n9g7.ccgoin.com/USR/API/Result/getNewResultNumber.jsp). The own backend's draw proxy
// (/api/vote/proxy/*) serves the same draws. Nothing is stored: every issue is drawn on demand.
using System.Globalization;
using System.Text;
using CP_ChartAnalysis.Business.Helpers;

namespace TalleNia.StubServers;

/// <summary>One drawn issue, as the server hands it out.</summary>
public sealed record Draw(int Issue, int SubIssue, string DisplayIssue, DateTime DrawTime, int[] Balls, string[] Zodiacs)
{
    /// <summary>The item shape MobileLotteryApiClient.ParseSingleIssue / ParsePageIssues read.</summary>
    public object ToJson() => new
    {
        result = new
        {
            displayballs = Balls,
            displayAnimals_native = Zodiacs,
        },
        issue = new
        {
            issue = Issue,
            subissue = SubIssue,
            displayissue = DisplayIssue,
            createtime = DrawTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        },
    };
}

public static class Draws
{
    /// <summary>How far back the history goes; pages beyond it come back empty (the client stops paging there).</summary>
    public const int MaxHistory = 5000;

    static readonly string[] ZodiacOrder = ZodiacMappingHelper.GetAllZodiacs().ToArray();

    /// <summary>
    /// The draws of one lottery, newest first, skipping <paramref name="skip"/> and taking <paramref name="take"/>.
    /// The schedule comes from the library's LotteryTypeConfig; a code it does not know is treated like
    /// its custom lotteries (one draw a day at 21:35, yearly numbering).
    /// Numbering, so that MobileLotteryApiClient.BuildIssueNumber and GlobalDataManager.CalculateNextIssue work:
    /// - yearly lotteries (CBHK, CBMOLHK, CBMACHK): one draw a day at DailyDrawTime; issue = subissue = n-th
    ///   draw of the year (= day of year), displayissue = "yyyy" + n:D3 → IssueNumber "CBHK-2026-347".
    /// - intraday lotteries (CBMO5HK: 288 a day, every 5 minutes): slot k (1..IssuesPerDay) is drawn at
    ///   00:00 + (k-1)·interval; issue = yyyyMMdd, subissue = k, displayissue = "yyyyMMdd" + k:D3
    ///   → IssueNumber "CBMO5HK-20261213-215"; after 288 the next day starts again at 001.
    /// Times are the server's local clock, as the app's own next-issue logic uses DateTime.Now.
    /// </summary>
    public static List<Draw> Newest(string cbid, int skip, int take, DateTime? now = null)
    {
        var list = new List<Draw>();
        if (skip < 0) skip = 0;
        var t = now ?? DateTime.Now;
        var cfg = LotteryTypeConfig.Get(cbid);
        bool yearly = cfg == null || cfg.IsYearlyIssue || cfg.IssuesPerDay <= 1;
        var zodiacs = new ZodiacBook();

        if (yearly)
        {
            var drawTime = cfg != null && cfg.DailyDrawTime > TimeSpan.Zero ? cfg.DailyDrawTime : new TimeSpan(21, 35, 0);
            var latestDay = t.TimeOfDay >= drawTime ? t.Date : t.Date.AddDays(-1);
            for (int i = skip; i < skip + take && i < MaxHistory; i++)
            {
                var day = latestDay.AddDays(-i);
                int n = day.DayOfYear;
                string display = $"{day.Year}{n:D3}";
                list.Add(Make(cbid, n, n, display, day + drawTime, zodiacs));
            }
        }
        else
        {
            int perDay = cfg!.IssuesPerDay;
            var interval = cfg.DrawInterval > TimeSpan.Zero ? cfg.DrawInterval : TimeSpan.FromMinutes(1440.0 / perDay);
            int todaySlot = (int)Math.Min(perDay - 1, Math.Floor((t - t.Date) / interval));
            long latest = (long)(t.Date - DateTime.MinValue).TotalDays * perDay + todaySlot;
            for (int i = skip; i < skip + take && i < MaxHistory; i++)
            {
                long g = latest - i;
                var day = DateTime.MinValue.AddDays(g / perDay);
                int k = (int)(g % perDay) + 1;
                int issue = int.Parse(day.ToString("yyyyMMdd", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                list.Add(Make(cbid, issue, k, $"{issue}{k:D3}", day + interval * (k - 1), zodiacs));
            }
        }
        return list;
    }

    static Draw Make(string cbid, int issue, int sub, string display, DateTime time, ZodiacBook zodiacs)
    {
        var balls = DrawBalls(cbid + "|" + display);
        return new Draw(issue, sub, display, time, balls, balls.Select(b => zodiacs.Of(b, time)).ToArray());
    }

    /// <summary>Six numbers and a special, 7 distinct of 1-49, fixed by the seed text (lottery code + issue).</summary>
    public static int[] DrawBalls(string seedText)
    {
        // FNV-1a 64 over UTF-8: stable across runs and machines (string.GetHashCode is randomized per process).
        ulong state = 14695981039346656037UL;
        foreach (var b in Encoding.UTF8.GetBytes(seedText)) { state ^= b; state *= 1099511628211UL; }
        var pool = Enumerable.Range(1, 49).ToArray();
        for (int i = 0; i < 7; i++)
        {
            // splitmix64 step, then a partial Fisher-Yates shuffle.
            state += 0x9E3779B97F4A7C15UL;
            ulong z = state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            z ^= z >> 31;
            int j = i + (int)(z % (ulong)(49 - i));
            (pool[i], pool[j]) = (pool[j], pool[i]);
        }
        return pool.Take(7).ToArray();
    }

    /// <summary>
    /// Number → zodiac for a draw date. The library's rule (ZodiacCalculationService, read through
    /// ZodiacMappingHelper): 01 is the zodiac of the year and each number up steps one zodiac back.
    /// The library only knows the mapping for today; a draw from another zodiac year gets that mapping
    /// rotated by the difference between the draw's zodiac year (Chinese lunisolar calendar) and the
    /// year the library's mapping stands for (the zodiac it gives 01).
    /// </summary>
    public sealed class ZodiacBook
    {
        readonly Dictionary<string, string> _today = ZodiacMappingHelper.GetNumberToZodiacMapping();
        readonly int _todayAnchor;
        static readonly ChineseLunisolarCalendar Lunar = new();

        public ZodiacBook() => _todayAnchor = Array.IndexOf(ZodiacOrder, _today.GetValueOrDefault("01", "?"));

        public string Of(int number, DateTime when)
        {
            string z = _today.GetValueOrDefault(number.ToString("D2"), "?");
            int idx = Array.IndexOf(ZodiacOrder, z);
            if (idx < 0 || _todayAnchor < 0) return z;
            int shift = YearIndex(when) - _todayAnchor;
            return ZodiacOrder[((idx + shift) % 12 + 12) % 12];
        }

        /// <summary>0 = 鼠 … 11 = 猪, by the lunar year the date falls in.</summary>
        public static int YearIndex(DateTime when)
        {
            var d = when < Lunar.MinSupportedDateTime || when > Lunar.MaxSupportedDateTime ? DateTime.Now : when;
            return Lunar.GetTerrestrialBranch(Lunar.GetSexagenaryYear(d)) - 1;
        }
    }
}
