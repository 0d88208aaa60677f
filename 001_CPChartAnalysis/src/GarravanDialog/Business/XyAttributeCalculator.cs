/*
 * Derives numeric attributes for records of numbered balls (1–49) and caches them per record for
 * lookup by attribute index. A static part builds zodiac maps lazily under a lock from
 * ZodiacMappingHelper, and every zodiac lookup triggers that build first. CalculateAllAttributes
 * copies the caller's list, computes each record in parallel for two orderings, and swaps in a new
 * cache list in one step. GetAttributeValue reads that cache by record index, ordering and
 * attribute index, but for ordering 0 it first tries the loaded XyAttributeCache. ReloadZodiacMaps
 * clears the ready flag so the maps are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CP_ChartAnalysis.GarravanDialog.Models;
using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.GarravanDialog.Services;

namespace CP_ChartAnalysis.GarravanDialog.Business
{


    /// <summary>
    /// Instance state is only the per-record cache, which CalculateAllAttributes writes and
    /// GetAttributeValue reads; the zodiac maps are static and shared by all instances.
    /// </summary>
    public class XyAttributeCalculator
    {
        // 全局生肖映射表 (统一放在这里)
        // 记录大球(1-49)对应的生肖属性ID
        private static int[] _ballToZodiacMap = new int[50];

        // 辅助映射表
        private static readonly int[] FiveElementsMap = new int[] {
            1,1,4,4,2,2,5,5,1,1,3,3,2,2,5,5,4,4,3,3,2,2,1,1,4,
            4,3,3,5,5,1,1,4,4,2,2,5,5,1,1,3,3,2,2,5,5,4,4,3
        };

        /// <summary>
        /// Both tables have 49 entries and are read at index ball − 1, so ball 1 reads element 0;
        /// five-element values run 1–5 and color values 1–3.
        /// </summary>
        private static readonly int[] ColorMap = new int[] {
            1,1,2,2,3,3,1,1,2,2,3,1,1,2,2,3,3,1,1,2,3,3,1,1,2,
            2,3,3,1,1,2,3,3,1,1,2,2,3,3,1,2,2,3,3,1,1,2,2,3
        };

        // --- 生肖核心逻辑 ---

        // 动态生肖映射与生克缓存（根据服务端数据中心周期计算）
        // Key=生肖ID(1-12), Value=生肖名称
        private static Dictionary<int, string> _zodiacIdToName = new Dictionary<int, string>();
        // Key=生肖名称, Value=生肖ID(1-12)
        private static Dictionary<string, int> _zodiacNameToId = new Dictionary<string, int>();
        // Key=生肖ID(1-12), Value=生肖Emoji
        private static Dictionary<int, string> _zodiacIdToEmoji = new Dictionary<int, string>();
        /// <summary>
        /// Guards the static map build; it is taken both by ReloadZodiacMaps and by
        /// EnsureZodiacMapInitialized.
        /// </summary>
        private static readonly object _initLock = new object();
        private static bool _isInitialized = false;

        /// <summary>
        /// 强制重新加载生肖映射（供外部窗口主动刷新缓存）
        /// </summary>
        public static void ReloadZodiacMaps()
        {
            // C# lock is reentrant, so the nested lock inside EnsureZodiacMapInitialized does not
            // block this thread, and no other caller can see the cleared flag half-way through a
            // rebuild.
            lock (_initLock)
            {
                _isInitialized = false;
                EnsureZodiacMapInitialized();
            }
        }

        /// <summary>
        /// 确保生肖映射已初始化（按服务端当前年份+03=鼠 的规则动态计算）
        /// </summary>
        private static void EnsureZodiacMapInitialized()
        {
            // Fast path once built; the second check inside the lock stops two threads that both
            // passed here from building twice.
            if (_isInitialized) return;

            lock (_initLock)
            {
                if (_isInitialized) return;

                // 12生肖顺序
                var zodiacNames = new List<string> { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };

                // 使用数据中心接口获取当前生肖偏移（01号球对应的生肖）
                string zodiacAt01 = "龙"; // 默认龙（2024年）
                // Any exception from this first helper call is swallowed and the default name is
                // kept.
                try
                {
                    // 通过 Business.Helpers.ZodiacMappingHelper 获取数据中心的实时生肖映射
                    // 查询 01号球 的生肖，推导出当前年份生肖偏移
                    string at01 = CP_ChartAnalysis.Business.Helpers.ZodiacMappingHelper.GetZodiac("01");
                    if (!string.IsNullOrEmpty(at01) && at01 != "?")
                    {
                        zodiacAt01 = at01;
                    }
                }
                catch (Exception) { }

                // 根据 01号球生肖 反推 index_03（服务端 offset 变量）
                int indexAt01 = zodiacNames.IndexOf(zodiacAt01);
                // Reached when the helper returns a name not in the twelve-name list.
                if (indexAt01 < 0) indexAt01 = 5; // fallback: 蛇

                // 构建 IdToName: 生肖ID 1-12
                _zodiacIdToName = new Dictionary<int, string>();
                _zodiacNameToId = new Dictionary<string, int>();
                _zodiacIdToEmoji = new Dictionary<int, string>();

                // 完整12生肖 Emoji 映射表
                var zodiacEmojiMap = new Dictionary<string, string>
                {
                    {"鼠","🐭"}, {"牛","🐮"}, {"虎","🐯"}, {"兔","🐰"},
                    {"龙","🐲"}, {"蛇","🐍"}, {"马","🐴"}, {"羊","🐑"},
                    {"猴","🐵"}, {"鸡","🐔"}, {"狗","🐶"}, {"猪","🐷"}
                };

                // 按服务端规则构建：i=0~11 → ID=1~12
                // zodiac_val = m_ZodiacMap_v2[(idx - i) % 12]
                // 其中 idx 是 01号球 的序号，i 是球位置（0-11）
                for (int i = 0; i < 12; i++)
                {
                    int zodiacId = i + 1;
                    // Zodiac IDs walk backwards through the name list from ball 01's sign. With
                    // ball 01 = 龙 (index 4): ID 1 → 龙, ID 2 → 兔, ID 5 → 鼠, ID 6 → (4−5) % 12 = −1
                    // → 11 → 猪.
                    int idx = (indexAt01 - i) % 12;
                    // C# % keeps the sign of the dividend, so negative remainders are shifted into
                    // 0–11 here.
                    if (idx < 0) idx += 12;
                    string name = zodiacNames[idx];
                    _zodiacIdToName[zodiacId] = name;
                    // The twelve idx values are all different, so the two maps stay exact inverses
                    // of each other.
                    _zodiacNameToId[name] = zodiacId;
                    if (zodiacEmojiMap.TryGetValue(name, out var emoji))
                    {
                        _zodiacIdToEmoji[zodiacId] = emoji;
                    }
                }

                // ★★★ 关键：动态计算 49个大球的生肖属性映射表 ★★★
                // 使用 ZodiacMappingHelper.GetZodiac 通过数据中心接口查询每个球的当前生肖
                // 这样就能自动适应历史年份对照 (如2025年=蛇, 2026年=马) 的动态变化
                int zodiacInitFailCount = 0;
                for (int ball = 1; ball <= 49; ball++)
                {
                    // The ball is passed as a two-digit string such as "07"; unlike the first
                    // query this call is not wrapped in try, so an exception leaves _isInitialized
                    // false and the next lookup retries the whole build.
                    string ballZodiac = ZodiacMappingHelper.GetZodiac(ball.ToString().PadLeft(2, '0'));
                    if (!string.IsNullOrEmpty(ballZodiac) && _zodiacNameToId.ContainsKey(ballZodiac))
                    {
                        // Going through the name map keeps each ball's ID consistent with the ID
                        // numbering built above.
                        _ballToZodiacMap[ball] = _zodiacNameToId[ballZodiac];
                    }
                    else
                    {
                        // 兜底: 如果数据中心接口查询失败，记录但先赖给ID 0
                        _ballToZodiacMap[ball] = 0;
                        zodiacInitFailCount++;
                    }
                }

                // Set only after every map is filled, so the fast path never sees half-built maps
                // as ready.
                _isInitialized = true;
            }
        }

        /// <summary>
        /// Null, empty or unknown names give 0, the same value used for unresolved balls.
        /// </summary>
        public static int GetZodiacId(string name)
        {
            EnsureZodiacMapInitialized();
            if (string.IsNullOrEmpty(name)) return 0;
            if (!_zodiacNameToId.ContainsKey(name)) return 0;
            return _zodiacNameToId[name];
        }

        /// <summary>
        /// The fixed list is read only when the dynamic map lacks the ID; IDs outside 1–12 give
        /// "未知".
        /// </summary>
        public static string GetZodiacName(int z)
        {
            EnsureZodiacMapInitialized();
            if (_zodiacIdToName.TryGetValue(z, out var ret))
                return ret;
            var zodiacNames = new string[] { "?", "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };
            if (z < 1 || z > 12) return "未知";
            return zodiacNames[z];
        }

        /// <summary>
        /// 根据生肖ID获取对应Emoji表情
        /// </summary>
        /// <param name="zodiacId">生肖ID (1-12)</param>
        /// <returns>Emoji字符串</returns>
        public static string GetZodiacEmoji(int zodiacId)
        {
            // Unknown IDs, including 0, give "❓".
            EnsureZodiacMapInitialized();
            if (!_zodiacIdToEmoji.ContainsKey(zodiacId)) return "❓";
            return _zodiacIdToEmoji[zodiacId];
        }

        /// <summary>
        /// Returns 0 for balls outside 1–49 and for balls the build could not resolve.
        /// </summary>
        public static int GetZodiacOfNumber(int ball)
        {
            EnsureZodiacMapInitialized();
            if (ball >= 1 && ball <= 49 && _ballToZodiacMap != null)
            {
                return _ballToZodiacMap[ball];
            }
            return 0;
        }

        /// <summary>
        /// Wraps any positive value into 1–12: 12 → 12, 13 → 1, 25 → 1; zero or negative gives 0.
        /// </summary>
        public static int GetSmartZodiacId(int val)
        {
            if (val <= 0) return 0;
            EnsureZodiacMapInitialized();
            int mod = (val - 1) % 12 + 1;
            if (mod < 1 || mod > 12) return 0;
            return mod;
        }

        /// <summary>
        /// Wraps any positive value into 1–49: 49 → 49, 50 → 1, 98 → 49.
        /// </summary>
        public static int GetSmartBallId(int val)
        {
            if (val <= 0) return 0;
            return (val - 1) % 49 + 1;
        }
        // -----------------------------------------------

        private volatile List<SiXyCanshu> m_AttributeCache = new List<SiXyCanshu>();
        /// <summary>
        /// Serializes whole recomputations so two callers never build caches at the same time.
        /// </summary>
        private readonly object _calcLock = new object();

        public XyAttributeCalculator()
        {
            m_AttributeCache = new List<SiXyCanshu>();
        }

        /// <summary>
        /// Null or empty input returns early and leaves the previous cache in place.
        /// </summary>
        public void CalculateAllAttributes(List<Tx50Data> dataList)
        {
            if (dataList == null || dataList.Count == 0) return;

            lock (_calcLock)
            {
                Tx50Data[] snapshot;
                // Locks the caller's list only while copying it, so writers that also lock on the
                // list cannot change it mid-copy; all later work reads the snapshot.
                lock (dataList) { snapshot = dataList.ToArray(); }

                int n = snapshot.Length;
                var results = new SiXyCanshu[n];

                // 使用较少并行度，防止后台计算占满CPU影响UI
                var options = new ParallelOptions { MaxDegreeOfParallelism = 2 };

                // Each iteration writes only its own results slot, so the array needs no locking;
                // two workers keep the CPU free for the UI.
                Parallel.For(0, n, options, i =>
                {
                    try
                    {
                        var d = snapshot[i];
                        var r = new SiXyCanshu();
                        // Records flagged invalid still get an empty entry, so cache positions
                        // keep matching input positions.
                        if (d.m_nValid == 0)
                        {
                            results[i] = r;
                            return;
                        }
                        r.m_SiXyCanshu[0] = CalculateAttributesForSort(d, 0);
                        r.m_SiXyCanshu[1] = CalculateAttributesForSort(d, 1);
                        results[i] = r;
                    }
                    catch (Exception)
                    {
                        results[i] = new SiXyCanshu();
                    }
                });

                // A new list replaces the volatile field in one assignment, so readers see either
                // the old cache or the complete new one.
                m_AttributeCache = new List<SiXyCanshu>(results);
            }
        }

        /// <summary>
        /// Ordering 0 reads m_nLuoQiuData and any other value reads m_nDaXiaoData; at most six
        /// bytes are copied, so a short or null array leaves zeros, and slot 6 always holds m_nS1.
        /// </summary>
        private XyCanshu CalculateAttributesForSort(Tx50Data data, int sortType)
        {
            var res = new XyCanshu();
            byte[] arrBalls = (sortType == 0)
                ? data.m_nLuoQiuData
                : data.m_nDaXiaoData;

            byte zodVal = data.m_nS1;
            var nums = new byte[7];
            if (arrBalls != null)
            {
                int copyLen = Math.Min(arrBalls.Length, 6);
                if (copyLen > 0) Array.Copy(arrBalls, nums, copyLen);
            }
            nums[6] = zodVal;

            // 存储原始数据
            for (int i = 0; i < 7; i++) res.m_XyCanshu[i] = nums[i];

            // Sum of all seven values; for 1,2,3,4,5,6 and 7 this is 28, and index 28 later holds
            // its last digit 8.
            int fullSum = 0;
            foreach (var x in nums) fullSum += x;
            res.m_XyCanshu[7] = (short)fullSum;
            res.m_XyCanshu[7] = (short)fullSum;

            DateTime dt = DateTime.Now;
            bool validDate = data.m_nDate > 0;
            // m_nDate is read as seconds since the Unix epoch; year, month and day are written
            // only when it is positive.
            if (validDate)
            {
                dt = DateTime.UnixEpoch.AddSeconds(data.m_nDate);
                res.m_XyCanshu[9] = (short)dt.Year;
                res.m_XyCanshu[10] = (short)dt.Month;
                res.m_XyCanshu[11] = (short)dt.Day;
            }

            // Keeps the last three digits of m_nTimes: 2024123 → 123, digit sum 6 at index 80 and
            // 6 at index 20, last digit 3 at index 29.
            int timesNum = data.m_nTimes % 1000;
            res.m_XyCanshu[82] = (short)timesNum;
            int digitSumTimesNum = (timesNum / 100) + ((timesNum / 10) % 10) + (timesNum % 10);
            res.m_XyCanshu[80] = (short)digitSumTimesNum;
            res.m_XyCanshu[29] = (short)(timesNum % 10);

            for (int i = 0; i < 6; i++)
            {
                // Digit sum reduced to its last digit: 38 → 3 + 8 = 11 → 1.
                int tenOnesSum = (nums[i] / 10) + (nums[i] % 10);
                res.m_XyCanshu[12 + i] = (short)(tenOnesSum % 10);
            }

            res.m_XyCanshu[28] = (short)(fullSum % 10);
            res.m_XyCanshu[20] = (short)(digitSumTimesNum % 10);
            for (int i = 0; i < 7; i++) res.m_XyCanshu[21 + i] = (short)(nums[i] % 10);

            res.m_XyCanshu[28] = res.m_XyCanshu[28];
            res.m_XyCanshu[29] = res.m_XyCanshu[29];

            // 生肖属性
            for (int i = 0; i < 7; i++) res.m_XyCanshu[30 + i] = (short)GetZodiacOfNumber(nums[i]);

            // Indexes 37–43 repeat the zodiac IDs of 30–36.
            for (int i = 0; i < 7; i++) res.m_XyCanshu[37 + i] = res.m_XyCanshu[30 + i]; // 生肖大小(Same as zodiac)

            // 球号范围 (44-50)
            for (int i = 0; i < 7; i++)
            {
                int n = nums[i];
                // Decade bands: 1–10 → 1, 11–20 → 2, 41–49 → 5; the cap also puts any value above
                // 50 in band 5, and a zero leaves the slot unset.
                if (n != 0) { int range = (n - 1) / 10 + 1; if (range > 5) range = 5; res.m_XyCanshu[44 + i] = (short)range; }
            }
            // 头分布 (51-57)
            for (int i = 0; i < 7; i++) res.m_XyCanshu[51 + i] = (short)(nums[i] / 10);

            // 五行属性 (58-64)
            for (int i = 0; i < 7; i++)
            {
                int bin = nums[i];
                // Only values 1–49 are looked up, so zero or a larger seventh value leaves the
                // slot unset.
                if (bin > 0 && bin <= FiveElementsMap.Length) res.m_XyCanshu[58 + i] = (short)FiveElementsMap[bin - 1];
            }

            // 单双属性 (200-206)
            for (int i = 0; i < 7; i++) { int n = nums[i]; if (n != 0) res.m_XyCanshu[200 + i] = (short)(n % 2 == 0 ? 2 : 1); }
            // 大小属性 (210-216)
            for (int i = 0; i < 7; i++) { int n = nums[i]; if (n != 0) res.m_XyCanshu[210 + i] = (short)(n <= 24 ? 1 : 2); }
            // 颜色属性 (65-71)
            for (int i = 0; i < 7; i++)
            {
                int bin = nums[i];
                if (bin > 0 && bin <= ColorMap.Length) res.m_XyCanshu[65 + i] = (short)ColorMap[bin - 1];
            }

            // 尾数 (72-78)
            for (int i = 0; i < 7; i++) { int n = nums[i]; int sum = (n / 10) + (n % 10); res.m_XyCanshu[72 + i] = (short)sum; }

            // Adds the unreduced digit sums from 72–78, so 38 contributes 11, not 1.
            int tailSumTotal = 0;
            for (int i = 0; i < 7; i++) tailSumTotal += res.m_XyCanshu[72 + i];
            res.m_XyCanshu[79] = (short)tailSumTotal;
            res.m_XyCanshu[80] = (short)digitSumTimesNum; // Ensure 80 is set

            // 波色属性 (100-106), 色数(110-116), 色序(120-126), 色五行(130-136), 色生肖(141-147)
            for (int i = 0; i < 7; i++)
            {
                int n = nums[i];
                if (n > 0)
                {
                    int c = ColorMap[n - 1];
                    int m = (n % 2 == 0) ? 2 : 1;
                    // Joins color and parity into one code from 2 to 7: color 2 with an odd ball →
                    // 4, color 3 with an even ball → 7.
                    res.m_XyCanshu[100 + i] = (short)(c * 2 + (m - 1));

                    res.m_XyCanshu[110 + i] = (short)(n % 10);

                    // 色序
                    int[] colorMapSort = { 8, 1, 2, 3, 4, 5, 6, 7 };
                    // n % 8 picks from the table, so 8 → 8, 9 → 1, 15 → 7.
                    res.m_XyCanshu[120 + i] = (short)colorMapSort[n % 8];

                    // 色五行 (使用五行+位置)
                    int fe = FiveElementsMap[n - 1];
                    // Adds the position to the five-element value and wraps into 1–5: element 4 at
                    // position 2 → 6 % 5 + 1 = 2.
                    res.m_XyCanshu[130 + i] = (short)((fe + i) % 5 + 1);

                    // 色生肖 (使用号码+日期)
                    int dayOfMonth = 1;
                    if (data.m_nDate > 0)
                    {
                        dt = DateTime.UnixEpoch.AddSeconds(data.m_nDate);
                        dayOfMonth = dt.Day;
                    }
                    // Without a valid date, dayOfMonth stays 1.
                    res.m_XyCanshu[141 + i] = (short)((n + dayOfMonth) % 10);
                }
            }
            // Index 150 holds the raw seventh value.
            res.m_XyCanshu[150] = nums[6];

            // 叠拼属性 (300-571)
            int[] zodiacArr = new int[7];
            // Copies the zodiac IDs from 30–36 for the combined blocks below.
            for (int i = 0; i < 7; i++) zodiacArr[i] = res.m_XyCanshu[30 + i];

            for (int i = 0; i < 7; i++)
            {
                int n = nums[i];
                if (n > 0)
                {
                    res.m_XyCanshu[300 + i] = (short)n;
                    int zod = zodiacArr[i];
                    // Shifts the zodiac ID by six around the 12-cycle: 1 → 7, 7 → 1, 12 → 6; an
                    // unresolved ID 0 leaves the slot unset.
                    if (zod > 0) res.m_XyCanshu[310 + i] = (short)((zod + 5) % 12 + 1);

                    res.m_XyCanshu[320 + i] = (short)((n - 1) % 10 + 1);
                    res.m_XyCanshu[330 + i] = (short)zod;
                    res.m_XyCanshu[340 + i] = (short)((n - 1) % 5 + 1);
                    // Adds the date's seconds value mod 31 to the ball and keeps the last digit.
                    res.m_XyCanshu[350 + i] = (short)((n + data.m_nDate % 31) % 10);

                    int cid = ColorMap[n - 1];
                    res.m_XyCanshu[400 + i] = (short)((cid * 12 + zod) % 10);
                    res.m_XyCanshu[410 + i] = (short)((n - 1) / 10);
                    // Shifts the zodiac ID by four around the cycle: 9 → 1, 12 → 4.
                    if (zod > 0) res.m_XyCanshu[420 + i] = (short)((zod + 3) % 12 + 1);
                    res.m_XyCanshu[430 + i] = (short)((n + 7) % 10);
                    res.m_XyCanshu[440 + i] = (short)((n / 10 + n % 10) % 10);
                    res.m_XyCanshu[450 + i] = (short)((n - 1) % 4 + 1);
                    res.m_XyCanshu[460 + i] = (short)((n - 1) % 4 + 1);
                    res.m_XyCanshu[470 + i] = (short)((n - 1) % 7 + 1);
                    res.m_XyCanshu[510 + i] = (short)((n - 1) % 7);

                    int onesDigit = n % 10;
                    int tensDigit = n / 10;
                    // For 37: |7 − 3| = 4, digit-sum parity (3 + 7) % 2 = 0, not a repeated digit;
                    // for 33 index 540 is 1.
                    res.m_XyCanshu[520 + i] = (short)Math.Abs(onesDigit - tensDigit);
                    res.m_XyCanshu[530 + i] = (short)((tensDigit + onesDigit) % 2);
                    res.m_XyCanshu[540 + i] = (short)((tensDigit == onesDigit) ? 1 : 0);
                    res.m_XyCanshu[350 + i] = (short)((n + data.m_nDate % 31) % 10);

                    int cid2 = ColorMap[n - 1];
                    res.m_XyCanshu[400 + i] = (short)((cid2 * 12 + zod) % 10);
                    res.m_XyCanshu[410 + i] = (short)((n - 1) / 10);
                    if (zod > 0) res.m_XyCanshu[420 + i] = (short)((zod + 3) % 12 + 1);
                    res.m_XyCanshu[430 + i] = (short)((n + 7) % 10);
                    res.m_XyCanshu[440 + i] = (short)((n / 10 + n % 10) % 10);
                    res.m_XyCanshu[450 + i] = (short)((n - 1) % 4 + 1);
                    res.m_XyCanshu[460 + i] = (short)((n - 1) % 4 + 1);
                    res.m_XyCanshu[470 + i] = (short)((n - 1) % 7 + 1);

                    int section = 0;
                    // 25 and above count as big, the same split as indexes 210–216: 25 → 1 (big
                    // odd), 24 → 4 (small even).
                    bool isBig = (n >= 25);
                    bool isOdd = (n % 2 != 0);
                    if (isBig && isOdd) section = 1;       // 大单
                    else if (isBig && !isOdd) section = 2; // 大双
                    else if (!isBig && isOdd) section = 3; // 小单
                    else if (!isBig && !isOdd) section = 4; // 小双
                    res.m_XyCanshu[220 + i] = (short)section;

                    // 季节属性 (230-236)
                    int zodId = zodiacArr[i];
                    int season = 0;
                    // Seasons group zodiac IDs, not names, in threes (3–5, 6–8, 9–11, 12 with
                    // 1–2), so they follow the ID numbering built from ball 01; ID 0 gives season
                    // 0.
                    if (zodId == 3 || zodId == 4 || zodId == 5) season = 1;
                    else if (zodId == 6 || zodId == 7 || zodId == 8) season = 2;
                    else if (zodId == 9 || zodId == 10 || zodId == 11) season = 3;
                    else if (zodId == 12 || zodId == 1 || zodId == 2) season = 4;
                    res.m_XyCanshu[230 + i] = (short)season;
                }
            }

            // 联动属性 (3000-4000)
            for (int i = 0; i < 7; i++)
            {
                int num = nums[i];
                if (num > 0)
                {
                    // Each position gets a block of 100 from 3000, and slot base + m holds num % m
                    // for m 1–49; position 6 uses 3601–3649, below the 4000 limit in
                    // GetAttributeValue.
                    int baseIdx = 3000 + i * 100;
                    for (int modulo = 1; modulo <= 49; modulo++)
                    {
                        short r = (short)(num % modulo);
                        res.m_XyCanshu[baseIdx + modulo] = r;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// For ordering 0 with XyAttributeCache loaded, any positive stored value wins; zero or
        /// negative falls through to the local cache.
        /// </summary>
        public short GetAttributeValue(int periodIndex, int sortType, int attributeId)
        {
            // 对于综合排序(sortType=0)，优先从当期属性缓存(attr50.ch)查询预计算值
            if (sortType == 0 && XyAttributeCache.Instance.IsLoaded)
            {
                short cachedVal = XyAttributeCache.Instance.GetValue(periodIndex, attributeId);
                if (cachedVal > 0) return cachedVal;
            }

            // 本地实时计算路径
            var cache = m_AttributeCache;
            // Out-of-range record index, ordering or attribute index returns 0, the same value as
            // an unset attribute.
            if (cache == null || periodIndex < 0 || periodIndex >= cache.Count) return 0;
            if (sortType < 0 || sortType > 1) return 0;
            if (attributeId < 0 || attributeId >= 4000) return 0;

            var pcanshu = cache[periodIndex];
            if (pcanshu == null || pcanshu.m_SiXyCanshu == null || sortType >= pcanshu.m_SiXyCanshu.Length) return 0;
            var xycanshu = pcanshu.m_SiXyCanshu[sortType];
            if (xycanshu == null || xycanshu.m_XyCanshu == null || attributeId >= xycanshu.m_XyCanshu.Length) return 0;
            return xycanshu.m_XyCanshu[attributeId];
        }

        #region 生肖号码列表（统一入口）

        /// <summary>
        /// 根据生肖ID获取该生肖对应的所有球号
        /// </summary>
        public static List<int> GetZodiacNumbers(int zodiacId)
        {
            // Scans balls 1–49 with GetZodiacOfNumber, which triggers the map build; IDs of 0 or
            // below return an empty list.
            var nums = new List<int>();
            if (zodiacId <= 0) return nums;
            for (int i = 1; i <= 49; i++)
            {
                if (GetZodiacOfNumber(i) == zodiacId) nums.Add(i);
            }
            return nums;
        }

        #endregion
    }
}
