/*
 * Builds a chronological list of draw records (`Tx50Data`), oldest first. It loads them from the
 * `GlobalDataManager.MainData` table, or from `UnifiedDataService` when that table gives nothing,
 * then appends two undrawn placeholder rows and has `XyAttributeCalculator` precompute per-row
 * attributes on a background task. The formula methods sum a row's attribute values plus a
 * constant, turn the sum into a zodiac or ball fold, and compare it with the following row's draw.
 * They report hits, streaks and rates as text. Formula lists come from GB2312 text files under
 * LocalApplicationData/Data/<code>, and some methods rewrite those files in place by removing
 * duplicates, shuffling or changing constants. All methods share the list field, the attribute
 * calculator and the data directory, and the scans find nothing until `InitDataAsync` or
 * `LoadDataFromMemory` has filled the list.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using CP_ChartAnalysis.GarravanDialog.Models;
using System.Text.RegularExpressions;

namespace CP_ChartAnalysis.GarravanDialog.Business
{
    /// <summary>
    /// Also exposed as a lazily created shared `Instance`, but the public constructor lets callers
    /// build separate objects, each with its own record list and directory.
    /// </summary>
    public class XyCalculator
    {
        /// <summary>
        /// Ball numbers run from 1 to 49. This is the modulus for formula types 0 and 36 in the
        /// public `CalculateFormulaValue` and the key range of the counts in `MakeXy1XinyunQy`.
        /// </summary>
        private const int g_nTotalQiushu = 49;
        private const int g_nTypeCountXiazhu = 65535;
        private const int g_nXyCanshuTotal = 100;

        /// <summary>
        /// Rebuilt from `m_strCode` whenever the code changes; the batch and formula-library
        /// folders are resolved beneath it.
        /// </summary>
        private string _txDir = string.Empty;
        /// <summary>
        /// Last folder segment of `_txDir`, and the value compared with `_lastLoadedType` by the
        /// load throttle.
        /// </summary>
        private string m_strCode = "CBMO5HK";
        /// <summary>
        /// Loaders build a new list and swap this reference in one assignment, so readers keep
        /// whichever list they captured. After `LoadDataFromMemoryAsync`, drawn rows (`m_nValid` =
        /// 1) come first and two undrawn rows (`m_nValid` = 0) follow them. The scans count the
        /// drawn rows and use that count as the index bound.
        /// </summary>
        private volatile List<Tx50Data> m_Tx50DataDA1 = new List<Tx50Data>();
        /// <summary>
        /// Created in the constructor; `EnsureAttributes` recreates it if it is ever null. Its row
        /// indexes are the indexes of the list it was last given.
        /// </summary>
        private XyAttributeCalculator m_AttributeCalculator;
        /// <summary>
        /// Initial and maximum count of 1, so only one `InitDataAsync` body runs at a time; later
        /// callers wait instead of parsing in parallel.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _dataSemaphore = new(1, 1);
        
        // 加载节流阀：防止高频切换导致重复解析
        private DateTime _lastLoadTime = DateTime.MinValue;
        /// <summary>
        /// Together with `_lastLoadTime`, records which code was loaded and when, so a repeated
        /// `InitDataAsync` for the same code within `LOAD_CACHE_SECONDS` is skipped.
        /// </summary>
        private string _lastLoadedType = string.Empty;
        /// <summary>
        /// Throttle window in seconds; the comparison in `InitDataAsync` is strict, so a call made
        /// exactly 30 seconds later reloads.
        /// </summary>
        private const int LOAD_CACHE_SECONDS = 30;

        /// <summary>
        /// Starts with the default code, so `_txDir` points at that code's folder before any
        /// `SetCodeAsync`; no data is loaded here.
        /// </summary>
        public XyCalculator()
        {
            _txDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Data", m_strCode);
            m_AttributeCalculator = new XyAttributeCalculator();
        }

        /// <summary>
        /// Read-only view of the current data folder, which changes after `SetCodeAsync`.
        /// </summary>
        public string TxDir => _txDir;

        /// <summary>
        /// 切换号码类型（CBMO5HK/PLACCBMO5 等）
        /// </summary>
        public async Task SetCodeAsync(string code)
        {
            // A null or empty code is ignored, and an unchanged code returns before the reload, so
            // repeated calls with the same code cost nothing.
            if (string.IsNullOrEmpty(code)) return;
            if (m_strCode == code) return;

            // Set before `InitDataAsync` runs, so the throttle sees a code different from
            // `_lastLoadedType` and reloads instead of skipping.
            m_strCode = code;
            _txDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Data", m_strCode);

            LogHelper.LogInfo($"[XyCalculator] Switched to {code}. TxDir: {_txDir}");
            // The caller's await covers the whole reload, including the background attribute pass.
            await InitDataAsync();
        }
        
        /// <summary>
        /// 强制失效加载缓存（当生肖算法切换等全局设置变化时应调用此方法）
        /// </summary>
        public void InvalidateLoadCache()
        {
            // Pushing the time back to `MinValue` makes the elapsed time far above 30 seconds, so
            // the next `InitDataAsync` reloads even for the same code and a non-empty list.
            _lastLoadTime = DateTime.MinValue;
        }

        /// <summary>
        /// Serialised by `_dataSemaphore`. It loads records, stamps the throttle only on a
        /// non-empty result, then recalculates attributes on the loaded snapshot before releasing
        /// the semaphore.
        /// </summary>
        public async Task InitDataAsync()
        {
            // 防止并发重入
            await _dataSemaphore.WaitAsync();
            try
            {
                // A skip needs all three: data present, same code, and under 30 seconds since the
                // stamp. For example, a load at second 0 and a call at second 20 skip, while a
                // call at second 31 reloads.
                if (m_Tx50DataDA1.Count > 0 && _lastLoadedType == m_strCode)
                {
                    // 如果距离上次加载不到30秒，直接跳过
                    if ((DateTime.Now - _lastLoadTime).TotalSeconds < LOAD_CACHE_SECONDS)
                    {
                        LogHelper.LogInfo($"[XyCalculator] Data is already fresh ({m_strCode}), skipping redundant InitData.");
                        return; 
                    }
                }

                LogHelper.LogInfo($"[XyCalculator] Starting InitData for {m_strCode}...");
                // Replaces `m_Tx50DataDA1` unless the load throws, in which case the previous list
                // stays in place.
                await LoadDataFromMemoryAsync();

                // The stamp is written only when rows were loaded, so an empty load is retried on
                // the next call rather than cached for 30 seconds.
                if (m_Tx50DataDA1.Count > 0)
                {
                    _lastLoadTime = DateTime.Now;
                    _lastLoadedType = m_strCode;
                }
                else
                {
                    // With no rows loaded, a null `MainData` or an exception while reading it
                    // returns at once. Otherwise control falls through, and the empty snapshot
                    // makes the attribute step below do nothing.
                    try
                    {
                        var raw = CP_ChartAnalysis.Data.GlobalDataManager.MainData;
                        if (raw == null) return;
                    }
                    catch (Exception) { return; }
                }

                // Background ZodiacId pre-calculation
                var dataSnapshot = m_Tx50DataDA1;
                // The snapshot is captured before the await, so the background pass works on the
                // list that was just loaded even if another load swaps the field meanwhile.
                if (dataSnapshot.Count > 0)
                {
                    try
                    {
                        LogHelper.LogInfo($"[XyCalculator] 正在后台重算属性 (Count={dataSnapshot.Count})...");
                        // The static zodiac maps are reloaded before each recalculation, which is
                        // why `InvalidateLoadCache` is enough to pick up a changed zodiac setting
                        // on the next init.
                        XyAttributeCalculator.ReloadZodiacMaps();

                        // Runs on a pool thread but is awaited inside the `try` that holds the
                        // semaphore, so a concurrent `InitDataAsync` waits until the attributes
                        // are finished.
                        await Task.Run(() =>
                        {
                            try
                            {
                                // Exceptions here are logged and swallowed; the records stay
                                // loaded even if their attributes were not computed.
                                m_AttributeCalculator.CalculateAllAttributes(dataSnapshot);
                                LogHelper.LogInfo("[XyCalculator] 属性后台重算完成。");
                            }
                            catch (Exception ex)
                            {
                                LogHelper.LogError($"[XyCalculator] 属性计算失败: {ex.Message}");
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogError($"[XyCalculator] 属性计算发生非致命异常: {ex.Message}");
                    }
                }
            }
            finally
            {
                // Released in `finally`, so the early returns above also free the semaphore for
                // the next caller.
                _dataSemaphore.Release();
            }
        }

        /// <summary>
        /// [Async Version] Uses UnifiedDataService for fresh data without blocking UI
        /// </summary>
        public async System.Threading.Tasks.Task LoadDataFromMemoryAsync()
        {
            // Any exception is logged and the field is left unchanged, because the new list is
            // assigned only at the end.
            try
            {
                // Filled by the memory path first; the service path runs only when that path added
                // nothing.
                var localList = new List<Tx50Data>();
                
                // 1. 尝试从内存获取 (GlobalDataManager.MainData)
                LoadDataFromMemoryInternal(localList);

                // 2. 如果内存无数据, 尝试通过 UnifiedDataService 异步获取最新数据
                if (localList.Count == 0)
                {
                    LogHelper.LogInfo("[XyCalculator] Memory empty, fetching from UnifiedDataService...");
                    // Asks the service for 200 recent issues; a null or empty answer leaves the
                    // list empty, so no placeholders are appended and the field becomes an empty
                    // list.
                    var issues = await CP_ChartAnalysis.Business.Services.UnifiedDataService.Instance
                        .GetRecentIssuesAsync(200);
                    
                    if (issues != null && issues.Count > 0)
                    {
                        // Sorted ascending so this path yields the same oldest-first order as the
                        // memory path.
                        foreach (var issue in issues.OrderBy(x => x.IssueNumber))
                        {
                            try
                            {
                                var item = new Tx50Data();
                                item.m_nQihao = issue.IssueNumber;
                                item.m_nValid = 1;
                                
                                // 解析字符串为 byte (Ball1 -> index 0, ..., Ball7 -> index 6)
                                byte[] bytes = new byte[7];
                                // A failed `TryParse` leaves that slot at 0, so a blank ball is
                                // stored as 0 and the row is still added.
                                byte.TryParse(issue.Ball1, out bytes[0]);
                                byte.TryParse(issue.Ball2, out bytes[1]);
                                byte.TryParse(issue.Ball3, out bytes[2]);
                                byte.TryParse(issue.Ball4, out bytes[3]);
                                byte.TryParse(issue.Ball5, out bytes[4]);
                                byte.TryParse(issue.Ball6, out bytes[5]);
                                byte.TryParse(issue.Ball7, out bytes[6]);
                                
                                // 统计
                                int total = 0;
                                for (int k = 0; k < 7; k++) total += bytes[k];
                                // Seven balls of at most 49 can sum to 343, beyond a byte. For
                                // example, 49+48+47+46+45+44+43 = 322 is stored as 255.
                                item.m_nQiushuTotal = (byte)Math.Min(total, 255);
                                // The seventh value is the special ball; the first six become the
                                // normal balls below.
                                item.m_nS1 = bytes[6]; // Special is 7th
                                
                                // Normal balls in draw order; the formula scans index this array
                                // by position 0 to 5.
                                item.m_nLuoQiuData = new byte[6];
                                Array.Copy(bytes, item.m_nLuoQiuData, 6);
                                
                                // A separate copy is sorted ascending and kept as `m_nDaXiaoData`,
                                // so sorting does not disturb the draw-order array.
                                byte[] sorted = new byte[6];
                                Array.Copy(item.m_nLuoQiuData, sorted, 6);
                                Array.Sort(sorted);
                                item.m_nDaXiaoData = sorted;
        
                                // times
                                if (long.TryParse(Regex.Replace(item.m_nQihao, @"\D", ""), out long lval))
                                    item.m_nTimes = (int)(lval % 100000);
                                    
                                // An exception while building one issue skips only that issue.
                                localList.Add(item);
                            }
                            catch { continue; }
                        }
                    }
                }

                // 3. 追加预留空槽
                if (localList.Count > 0)
                {
                    // Placeholders follow the newest loaded issue; the `CalculateNextIssue` calls
                    // below derive their numbers in sequence from it.
                    string lastIss = localList.Last().m_nQihao;
                    string curType = CP_ChartAnalysis.Data.GlobalDataManager.CurrentLotteryType;
                    
                    // Exactly two undrawn rows are appended, chained so the second is the
                    // successor of the first.
                    for (int k = 1; k <= 2; k++)
                    {
                         // Uses the current lottery type from `GlobalDataManager` with the flag
                         // `true`; an exception here lands in the outer catch and discards the
                         // whole new list.
                         string nextIss = CP_ChartAnalysis.Data.GlobalDataManager.CalculateNextIssue(lastIss, curType, true);
                         var item = new Tx50Data();
                         item.m_nQihao = nextIss;
                         // `m_nValid` = 0 marks the row as undrawn; every `Count(d => d.m_nValid
                         // == 1)` in this class excludes it.
                         item.m_nValid = 0;
                         // Unlike the drawn rows, which join every digit, only the trailing run of
                         // digits is taken here before keeping the last five.
                         var m = Regex.Match(nextIss, @"(\d+)$");
                         if (m.Success && long.TryParse(m.Groups[1].Value, out long lval))
                             item.m_nTimes = (int)(lval % 100000);
                         // Zero-filled arrays rather than null, so code that reads
                         // `m_nLuoQiuData[pos]` on these rows does not throw.
                         item.m_nLuoQiuData = new byte[6];
                         item.m_nDaXiaoData = new byte[6];
                         item.m_nS1 = 0;
                         
                         localList.Add(item);
                         // Feeds the first placeholder's number into the second call, so the two
                         // rows get consecutive issue numbers.
                         lastIss = nextIss;
                    }
                }
                
                // Single reference swap; readers holding the old list keep using it.
                m_Tx50DataDA1 = localList;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[XyCalculator] LoadDataFromMemoryAsync Error: {ex.Message}");
            }
        }
        
        // 保留同步方法供嵌套调用
        public void LoadDataFromMemory()
        {
            // Synchronous variant used by `MakeXy2GongshiZuheTiaoxuan` for a lazy load. It reads
            // only `MainData`, appends no placeholder rows, and does not recalculate attributes.
            var localList = new List<Tx50Data>();
            LoadDataFromMemoryInternal(localList);
            
            // An empty read keeps the current list rather than clearing it.
            if (localList.Count > 0)
            {
                 m_Tx50DataDA1 = localList;
            }
        }

        /// <summary>
        /// Appends into the caller's list instead of assigning the field, so both load paths decide
        /// themselves whether to publish the result.
        /// </summary>
        private void LoadDataFromMemoryInternal(List<Tx50Data> targetList)
        {
            try
            {
                // 直接从 GlobalDataManager.MainData 读取, 这是已加载的完整历史数据
                var dt = CP_ChartAnalysis.Data.GlobalDataManager.MainData;
                
                // A null or empty table adds nothing, which sends the async caller on to the
                // service path.
                if (dt != null && dt.Rows.Count > 0)
                {
                    LogHelper.LogInfo($"[XyCalculator] Sync Loading from GlobalDataManager.MainData ({dt.Rows.Count} rows)");
                    int loadedCount = 0;
                    // MainData is newest first; the list is built oldest first.
                    foreach (DataRow row in dt.Rows.Cast<DataRow>().Reverse())
                    {
                        try
                        {
                            var item = new Tx50Data();
                            // The issue number comes from the "displayissue" column; a null value
                            // becomes an empty string, and then `m_nTimes` stays unset.
                            item.m_nQihao = row["displayissue"]?.ToString() ?? string.Empty;
                            item.m_nValid = 1;
                            
                            // 列名是 "一", "二", "三", "四", "五", "六", "特"
                            byte[] bytes = new byte[7];
                            // `Convert.ToByte` throws on values it cannot convert or above 255,
                            // and the catch below then skips that row.
                            bytes[0] = Convert.ToByte(row["一"]);
                            bytes[1] = Convert.ToByte(row["二"]);
                            bytes[2] = Convert.ToByte(row["三"]);
                            bytes[3] = Convert.ToByte(row["四"]);
                            bytes[4] = Convert.ToByte(row["五"]);
                            bytes[5] = Convert.ToByte(row["六"]);
                            bytes[6] = Convert.ToByte(row["特"]);
                            
                            // 统计特殊参数
                            int total = 0;
                            for(int k=0; k<7; k++) total += bytes[k];
                            // Same clamp as the service path: a sum above 255 is stored as 255.
                            item.m_nQiushuTotal = (byte)Math.Min(total, 255); // Added Total Calculation
                            item.m_nS1 = bytes[6]; // Special is 7th
                            
                            item.m_nLuoQiuData = new byte[6];
                            Array.Copy(bytes, item.m_nLuoQiuData, 6);
                            
                            byte[] sorted = new byte[6];
                            Array.Copy(item.m_nLuoQiuData, sorted, 6);
                            Array.Sort(sorted);
                            // Ascending copy of the six normal balls; the draw-order array above
                            // is left as drawn.
                            item.m_nDaXiaoData = sorted;
                            
                            // times
                            if (long.TryParse(Regex.Replace(item.m_nQihao, @"\D", ""), out long lval))
                            {
                                // Last five digits of the digits-only issue number, as on the
                                // service path.
                                item.m_nTimes = (int)(lval % 100000);
                            }
                            
                            // Rows are added in reversed table order, so the oldest issue ends up
                            // at index 0.
                            targetList.Add(item);
                            loadedCount++;
                        }
                        catch { continue; }
                    }
                    // Counts rows that parsed; rows skipped by the per-row catch are missing from
                    // it.
                    LogHelper.LogInfo($"[XyCalculator] Sync loaded {loadedCount} records.");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[XyCalculator] Sync LoadDataFromMemory Error: {ex.Message}");
            }
        }


        /// <summary>
        /// Pins the array so the garbage collector cannot move it while `Marshal.PtrToStructure`
        /// copies from its address; the array must hold at least the marshalled size of `T`.
        /// </summary>
        private T ByteArrayToStructure<T>(byte[] bytes) where T : struct
        {
            // Allocating with `GCHandleType.Pinned` fixes the array in memory until `Free`.
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                // The structure is copied out of the pinned memory, so the result does not depend
                // on the array after the handle is freed.
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Runs the zodiac scan with fixed settings: mode 2, target type 0, constants 1 to 10 and a
        /// 20-row window. The two calls below differ only in the file name they pass.
        /// </summary>
        public string MakeXy2Yangzheng(string pathName = "")
        {
            // 验证功能：使用默认参数生成一条演示公式
            StepOfFangan step = new StepOfFangan();
            XiaZhu xiazhu = new XiaZhu();
            
            // 默认演示参数：Mode=2 (生肖/杂), TargetType=0 (平特), left=1-10, period=20
            if (string.IsNullOrEmpty(pathName))
            {
                 // With no path, the literal name "Default" is passed; `File.Exists` then resolves
                 // it against the current directory, and if it is absent the result is the
                 // no-formula message.
                 return MakeXy2GongshiZuheTiaoxuan(step, xiazhu, "Default", mode: 2, targetType: 0, leftMin: 1, leftMax: 10, periodCount: 20);
            }

            return MakeXy2GongshiZuheTiaoxuan(step, xiazhu, pathName, mode: 2, targetType: 0, leftMin: 1, leftMax: 10, periodCount: 20);
        }

        /// <summary>
        /// For each formula in the file, computes hit statistics over a window of past rows and
        /// keeps those that pass the thresholds and any custom conditions. It then tallies the
        /// zodiac each kept formula predicts from the newest drawn row and prints the zodiacs
        /// grouped by vote count. `xiazhuResult` and `step` are not read here.
        /// </summary>
        public string MakeXy2GongshiZuheTiaoxuan(StepOfFangan step, XiaZhu xiazhuResult, string pathName, 
            int mode, 
            int targetType = 0, 
            int leftMin = 1, 
            int leftMax = 10, 
            int periodCount = 20,
            int filterMaxLianError = 3, 
            int filterMaxLianRight = 4, 
            int filterCurLianRight = 2, 
            int filterMinRate = 10,
            int customPosScroll = -1,
            string customFilterA = "",
            string customFilterB = "")
        {
            StringBuilder sb = new StringBuilder();
            
            // 1. 数据准备 - 直接使用内存数据
            if (m_Tx50DataDA1.Count == 0) LoadDataFromMemory();
            // The lazy load appends no placeholders, so in that case the drawn count below equals
            // the list size.
            if (m_Tx50DataDA1.Count == 0) return "数据不足";

            // 2. 读取公式文件
            List<ZuheGongshiTiaoxuan> listGongshi = new List<ZuheGongshiTiaoxuan>();
            // A missing file or an empty path leaves the list empty and returns the no-formula
            // message.
            if (!string.IsNullOrEmpty(pathName) && File.Exists(pathName))
            {
                listGongshi = XyFormulaParser.ParseFromTextFile(pathName);
            }
            // Both early returns contain no "挑选了0条" text, which matters to `MakeXy1JibieTiaoxuan`,
            // since it looks for that text.
            if (listGongshi.Count == 0) return "没有找到有效的公式";

            // 3. 确定扫描范围
            // Default: up to the newest drawn issue (the undrawn ones follow it), as the verification counts.
            int posScroll = (customPosScroll > 0 && customPosScroll <= m_Tx50DataDA1.Count) 
                            ? customPosScroll 
                            : m_Tx50DataDA1.Count(d => d.m_nValid == 1);
                            
            // When periodCount is 0 or negative, 18 periods are used. The window is then clamped
            // to posScroll - 1, as each tested row is foretold by the row before it.
            int realPeriod = periodCount > 0 ? periodCount : 18; // Default 18
            // The window is clamped to `posScroll` - 1, because each target row needs a predictor
            // row before it. For example, a 20-row window with `posScroll` = 15 becomes 14. With
            // `posScroll` = 1 it becomes 0, and the statistics stay at their defaults.
            if (realPeriod >= posScroll) realPeriod = posScroll - 1;

            // 4. 开始Loop
            List<ZuheGongshiTiaoxuan> listCandidate = new List<ZuheGongshiTiaoxuan>();
            // Kept in step with `listCandidate`: one zodiac id for each formula that passed.
            List<int> listTakeZodiac = new List<int>();
            
            // Statistics and Debug
            int madFailures = 0; // Track Failures (Mismatch with Last Period)

            // Captured once so the whole scan reads one list even if a load swaps the field
            // meanwhile.
            var allData = m_Tx50DataDA1;
            
            // Define Previous Data Point (posScroll - 1)
            var prev = (posScroll >= 1 && posScroll <= allData.Count) ? allData[posScroll - 1] : allData.Last();
            // Index `posScroll` - 1 is the newest drawn row by default; its issue is the base for
            // the next-issue heading.
            string curIss = prev.m_nQihao;
            string prevIss = "";
            string prevData = "";
            string prevSpecial = "";
            
            // Second to last (posScroll - 2)
            if (posScroll >= 2)
            {
                 // The row before it supplies the earlier line of the printed draw summary; with
                 // fewer than two rows that line is omitted.
                 var pp = allData[posScroll - 2];
                 prevIss = pp.m_nQihao;
                 prevData = string.Join("-", pp.m_nLuoQiuData.Select(b => b.ToString("D2")));
                 prevSpecial = $"T{pp.m_nS1:D2}";
            }

            // Balls are formatted as two digits joined by dashes, as in "03-17-25-…", followed by
            // the special ball as T plus two digits.
            string curData = string.Join("-", prev.m_nLuoQiuData.Select(b => b.ToString("D2")));
            string curSpecial = $"T{prev.m_nS1:D2}";


            string nextIss;
            try 
            {
                // The heading's issue is computed from the newest drawn row's number.
                nextIss = CP_ChartAnalysis.Data.GlobalDataManager.CalculateNextIssue(curIss, CP_ChartAnalysis.Data.GlobalDataManager.CurrentLotteryType, true);
            }
            catch 
            {
                // If `CalculateNextIssue` throws, the heading shows the current issue with "+1"
                // appended instead.
                nextIss = curIss + "+1"; // Fallback
            }
            
            // Custom filters (Arrow A + Arrow B), applied in addition to the standard checks
            var filtersA = XyFilterParser.ParseConditionString(customFilterA);
            // Conditions from both strings are pooled into one list, and
            // `TiaoxuanGongshiInZuheTiaojian` requires every one of them to hold.
            var filtersB = XyFilterParser.ParseConditionString(customFilterB);
            // An empty pool skips the custom check entirely.
            var customFilters = new List<ZuheGongshiTiaoxuan>();
            customFilters.AddRange(filtersA);
            customFilters.AddRange(filtersB);

            // Debug counters
            var rejectionReasons = new Dictionary<string, int>();
            // Counts formulas dropped by the constant range, reported separately from the
            // threshold rejections.
            int skippedByRange = 0;

            foreach (var gongshit in listGongshi)
            {
                // Range Check
                if (leftMin != 0 || leftMax != 0)
                {
                    // The range test applies unless both bounds are 0. With bounds 1 to 10, a
                    // formula whose constant is 12 is counted as skipped and never evaluated.
                    if (gongshit.m_nCanshu < leftMin || gongshit.m_nCanshu > leftMax)
                    {
                        skippedByRange++;
                        continue;
                    }
                }

                GongshiZuheData data = new GongshiZuheData();
                // Fills `data` with window statistics; when the window is invalid the structure
                // keeps its defaults, so the thresholds judge all-zero figures.
                GetXy2GongshiZuheData(ref data, gongshit, posScroll, realPeriod, mode, targetType);
                
                // MAD Stats/Log
                if (posScroll >= 2)
                {
                     // This check uses the public overload, which folds the sum by the formula
                     // type, applied to the second-newest drawn row. The prediction at 488 uses
                     // the unfolded sum instead.
                     int zCur = CalculateFormulaValue(posScroll - 2, gongshit, targetType);
                     // Compares against the newest drawn row's special ball; `zCur` and `zLast`
                     // are both mapped with `GetZodiacOfNumber`.
                     int zLast = allData[posScroll - 1].m_nS1;
                     int zdCur = XyAttributeCalculator.GetZodiacOfNumber(zCur);
                     int zdLast = XyAttributeCalculator.GetZodiacOfNumber(zLast);
                     // Each formula whose zodiac differs from the newest special ball's adds one;
                     // the total is printed as FALS next to the current issue.
                     if (zdCur != zdLast) madFailures++;
                }

                bool passed = true;
                string failureReason = "";
                
                // Only the first failing threshold is recorded, in this order. A formula with a
                // longest miss run of 5 against a limit of 3 is logged as MaxLianErr even if its
                // rate also fails.
                if (data.m_sMaxLianError > filterMaxLianError) 
                {
                    passed = false;
                    failureReason = $"MaxLianErr({data.m_sMaxLianError})>{filterMaxLianError}";
                }
                else if (data.m_sMaxLianRight < filterMaxLianRight)
                {
                    passed = false;
                    failureReason = $"MaxLianRight({data.m_sMaxLianRight})<{filterMaxLianRight}";
                }
                else if (data.m_sCurLianRight < filterCurLianRight) 
                {
                    passed = false;
                    failureReason = $"CurLianRight({data.m_sCurLianRight})<{filterCurLianRight}";
                }
                else if (data.m_sPercentRight < filterMinRate) 
                {
                    passed = false;
                    failureReason = $"Rate({data.m_sPercentRight}%)<{filterMinRate}%";
                }

                // [Request] Apply Arrow Filters (only if passed standard checks)
                if (passed && customFilters.Count > 0)
                {
                    // Custom conditions are checked only for formulas that already passed the four
                    // thresholds, so they never replace an earlier failure reason.
                    if (!TiaoxuanGongshiInZuheTiaojian(data, customFilters))
                    {
                        passed = false;
                        failureReason = "自定义筛选不满足";
                    }
                }

                if (passed)
                {
                    listCandidate.Add(gongshit);
                    // The private overload returns the sum plus constant unfolded, applied to the
                    // newest drawn row. `GetSmartZodiacId` turns it into the zodiac that this
                    // formula votes for.
                    int nZodiac = XyAttributeCalculator.GetSmartZodiacId(CalculateFormulaValue(gongshit, posScroll - 1, targetType));
                    listTakeZodiac.Add(nZodiac);
                }
                else
                {
                    // Track rejection reason (shorten log)
                    if (!rejectionReasons.ContainsKey(failureReason)) rejectionReasons[failureReason] = 0;
                    // Rejections are grouped by their exact reason text, which includes the
                    // measured value, so the same check with different values forms separate
                    // entries.
                    rejectionReasons[failureReason]++;
                    
                    // Debug first 10 formulas to see why they fail
                    if (listGongshi.IndexOf(gongshit) < 10)
                    {
                        sb.AppendLine($"[调试] 公式{listGongshi.IndexOf(gongshit) + 1} 未入选: {failureReason} (stats: MaxErr={data.m_sMaxLianError}, MaxRight={data.m_sMaxLianRight}, CurRight={data.m_sCurLianRight}, Rate={data.m_sPercentRight}%)");
                    }
                }
            }
            
            // The heading gives the next issue, the number of formulas read and the number picked.
            sb.AppendLine($"{nextIss},区域公式挑选结果(公式{listGongshi.Count}条,挑选了{listCandidate.Count}条):");
            
            // The breakdown is printed only when nothing was picked; percentages use all formulas
            // read as the base, including those skipped by range.
            if (listCandidate.Count == 0 && listGongshi.Count > 0)
            {
                sb.AppendLine("-".PadRight(30, '-'));
                sb.AppendLine("【未入选原因统计】");
                if (skippedByRange > 0) 
                {
                    // For example, 30 skipped out of 120 prints as 25.0%.
                    double skipPercent = skippedByRange * 100.0 / listGongshi.Count;
                    sb.AppendLine($"左界过滤: {skippedByRange}条 ({skipPercent:F1}%) [leftMin={leftMin}, leftMax={leftMax}]");
                }
                if (rejectionReasons.Count > 0)
                {
                    sb.AppendLine("拒绝原因分布:");
                    foreach (var kvp in rejectionReasons.OrderByDescending(x => x.Value))
                    {
                        double percent = kvp.Value * 100.0 / listGongshi.Count;
                        sb.AppendLine($"  • {kvp.Key}: {kvp.Value}条 ({percent:F1}%)");
                    }
                }
                else if (skippedByRange == 0)
                {
                    // Reached only when no formula was skipped by range or rejected, yet none was
                    // picked.
                    sb.AppendLine("⚠️ 警告: 没有记录到任何拒绝原因,这可能是一个BUG!");
                }
                sb.AppendLine("提示: 建议尝试放宽筛选条件 (如降低准确率要求或增加允许连错数)。");
                sb.AppendLine("具体拒绝原因请查看上方[调试]日志。");
            }
            
            if (!string.IsNullOrEmpty(prevIss)) sb.AppendLine($" {prevIss}: {prevData}-{prevSpecial}");
            sb.AppendLine($" {curIss}: {curData}-{curSpecial}[FALS{madFailures}]");
            sb.AppendLine("-".PadRight(50, '-'));
            
            // With no picked formula, the vote table is replaced by a single notice line.
            if (listTakeZodiac.Count > 0)
            {
                // Heatmap Generation
                int[] countMap = new int[13]; // 1-12
                foreach (int z in listTakeZodiac)
                {
                    // Ids outside 1 to 12 from `GetSmartZodiacId` are left out of the tally.
                    if (z >= 1 && z <= 12) countMap[z]++;
                }
                
                // Group by Count
                Dictionary<int, List<string>> dictCountToNames = new Dictionary<int, List<string>>();
                
                // [VERIFY] Check Opening Zodiacs for Highlight
                var prevPeriod = prev;
                
                // Holds the zodiacs of all seven balls of the newest drawn row, so a zodiac that
                // just appeared gets a star.
                HashSet<int> openingZodiacs = new HashSet<int>();
                // Special Code
                openingZodiacs.Add(XyAttributeCalculator.GetZodiacOfNumber(prevPeriod.m_nS1));
                // Normal Balls
                foreach (var b in prevPeriod.m_nLuoQiuData) 
                {
                    openingZodiacs.Add(XyAttributeCalculator.GetZodiacOfNumber(b));
                }

                // All twelve zodiacs are placed, including those with no votes, so a count-0 group
                // lists every zodiac nobody chose.
                for (int z = 1; z <= 12; z++)
                {
                    int cnt = countMap[z];
                    if (!dictCountToNames.ContainsKey(cnt)) dictCountToNames[cnt] = new List<string>();
                    
                    string displayName = XyAttributeCalculator.GetZodiacName(z);   // ids follow 01's zodiac, not 鼠=1
                    
                    // [User Request] Highlight Opening Zodiac (Mark previous opening zodiacs)
                    if (openingZodiacs.Contains(z))
                    {
                        // The star is added to the display name only, so grouping and counting are
                        // unaffected.
                        displayName = "☆" + displayName;
                    }
                    
                    dictCountToNames[cnt].Add(displayName);
                }
                
                // Groups are printed from the most votes down. If zodiacs 1 and 5 both got 3
                // votes, one line shows 3 votes with both names and "(2码)".
                foreach (int key in dictCountToNames.Keys.OrderByDescending(k => k).ToList())
                {
                    string joined = string.Join(",", dictCountToNames[key]);
                    sb.AppendLine($"〖{key}次〗:{joined},({dictCountToNames[key].Count}码)");
                }
            }
            else
            {
                // Printed when no formula was picked.
                sb.AppendLine("没有符合条件的公式。");
            }

            return sb.ToString();
        }

        /// <summary>
        /// 计算公式对某期数据的值 (属性和 + 常数)
        /// </summary>
        private int CalculateFormulaValue(ZuheGongshiTiaoxuan criteria, int nRow, int targetType = 0)
        {
            // Returns 0 without a calculator or for a negative row. Otherwise it returns the raw
            // sum plus the constant, with no folding into a range.
            if (m_AttributeCalculator == null || nRow < 0) return 0;
            
            int value = 0;
            // Uses only as many items as both the declared count and the array length allow, so a
            // count larger than the array does not index past it.
            int count = Math.Min((int)criteria.m_nCount, criteria.m_nItem.Length);
            
            for (int i = 0; i < count; i++)
            {
                // Each item is looked up for this row under the formula's sort value, and the
                // results add up. Three items worth 4, 7 and 9 with constant 10 give 30.
                int attrOffset = m_AttributeCalculator.GetAttributeValue(nRow, criteria.m_nSort, criteria.m_nItem[i]);
                value += attrOffset;
            }
            
            // The constant is added once per formula, not once per item.
            value += criteria.m_nCanshu;
            
            return value;
        }

        /// <summary>
        /// Maps a ball number to its zodiac id through the shared static mapping in
        /// `XyAttributeCalculator`.
        /// </summary>
        private int BallToZodiac(int ballNumber)
        {
            return XyAttributeCalculator.GetZodiacOfNumber(ballNumber);
        }

        // Helper to get modulo based on type
        private int GetModuloByType(int type)
        {
             // Modulus used by the public `CalculateFormulaValue` to fold a sum into 1 to m for
             // the given type. Any type not listed falls back to 49, like type 19.
             switch(type) {
             case 0: case 1: case 18: return 12;
             case 2: return 3;
             case 3: return 10;
             case 4: case 5: case 6: 
             case 10: case 11: case 12: case 13: return 2;
             case 7: case 8: case 9: return 5; // 12-7=5
             case 14: return 6;
             case 17: return 10;
             case 19: return 49;
             default: return 49;
             }
        }

        /// <summary>
        /// 公式变异功能：将公式中最后一个数字随机加1或减1
        /// </summary>
        /// <param name="filePath">公式文件路径</param>
        /// <returns></returns>
        public string MakeXy2Bianyi(string filePath)
        {
            // A missing file is reported as text instead of throwing, as are all later failures
            // through the catch.
            if (!File.Exists(filePath))
                return "文件不存在: " + filePath;

            try
            {
                // GB2312 is read and written back with the same encoding; on .NET Core this needs
                // a code-pages encoding provider to be registered, and otherwise the failure
                // message is returned.
                var lines = File.ReadAllLines(filePath, Encoding.GetEncoding("GB2312"));
                var newLines = new List<string>();
                var rnd = new Random();
                var count = 0;

                foreach (var line in lines)
                {
                    // Blank lines are dropped from the file when it is written back.
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    // 寻找最后一个 +NN (匹配 + 后面跟着数字，然后是 = 或结尾)
                    var match = System.Text.RegularExpressions.Regex.Match(line, @"\+(\d+)(?==|$)");
                    // Lines without a "+digits" run followed by "=" or the line end are kept
                    // unchanged and not counted.
                    if (match.Success)
                    {
                        // One random direction per matched line: +1 or -1 with equal chance from
                        // `Next(0, 2)`.
                        int oldVal = int.Parse(match.Groups[1].Value);
                        int delta = (rnd.Next(0, 2) == 0 ? 1 : -1);
                        int newVal = oldVal + delta;
                        // Results of 0 or less become 1; for example, "+01" moved down stays
                        // "+01".
                        if (newVal <= 0) newVal = 1; // 保护

                        // The new value is padded to two digits, so "+7" moved up becomes "+08".
                        string newLine = line.Replace(match.Value, $"+{newVal:D2}" + (match.Value.EndsWith("=") ? "=" : ""));
                        newLines.Add(newLine);
                        count++;
                    }
                    else
                    {
                        newLines.Add(line);
                    }
                }

                // The file is overwritten in place with no backup; the count reports how many
                // lines got a new value.
                File.WriteAllLines(filePath, newLines, Encoding.GetEncoding("GB2312"));
                return $"公式变异完成。\n已变异: {count} 条公式";
            }
            catch (Exception ex)
            {
                return "操作失败: " + ex.Message;
            }
        }



        /// <summary>
        /// Parses each non-empty line into a formula and appends it to the caller's list. It
        /// returns true when the list is non-empty afterwards, which also counts entries the caller
        /// put there before.
        /// </summary>
        public bool GetGongshiZuheTiaojian(string strText, List<ZuheGongshiTiaoxuan> list)
        {
            // Null or empty text returns false without touching the list.
            if (string.IsNullOrEmpty(strText)) return false;
            
            // Splitting on both CR and LF with empty entries removed means CRLF line ends produce
            // no blank entries.
            string[] lines = strText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                
                // Lines the parser rejects are skipped; the other lines still count.
                var formula = XyFormulaParser.ParseFormulaLine(line);
                if (formula != null)
                {
                    list.Add(formula);
                }
            }

            // The result reflects the whole list, not only the lines parsed in this call.
            return list.Count > 0;
        }

        /// <summary>
        /// Tests one formula over `nTotalTerm` target rows ending at `nPosScroll` - 1, each
        /// predicted from the row before it. With `nPosScroll` = 100 and `nTotalTerm` = 20, targets
        /// 80 to 99 are predicted from rows 79 to 98. `mode` is not read.
        /// </summary>
        private void GetXy2GongshiZuheData(ref GongshiZuheData data, ZuheGongshiTiaoxuan gongshit, int nPosScroll, int nTotalTerm, int mode, int targetType)
        {
             var allItems = m_Tx50DataDA1;
             // -1 means no row has been judged yet, so the first row starts a streak instead of
             // ending one.
             int lastRight = -1; // -1: none, 1: hit, 0: miss
             int lianCount = 0;
             
             // 确保范围有效
             if (nTotalTerm <= 0 || nTotalTerm >= nPosScroll) return;
             // Guards against a scroll position beyond the list, since the loop reads up to index
             // `nPosScroll` - 1.
             if (nPosScroll > allItems.Count) return;

             // Set only when the window is valid, so a formula whose window was rejected keeps its
             // default sequence number.
             data.m_sXuhao = 1;
             
             // 遍历历史窗口
             // Target rows (nPosScroll - nTotalTerm) up to (nPosScroll - 1), each foretold by the row before it
             for (int uiRowidTarget = nPosScroll - nTotalTerm; uiRowidTarget <= nPosScroll - 1; uiRowidTarget++)
             {
                 // 1. Calculate Formula Value (Predicted)
                 int xy = 0;
                 // Added to the sum after all items, as in the private `CalculateFormulaValue`.
                 int canshu = gongshit.m_nCanshu;
                 // A null item array yields a sum of 0, so the prediction then rests on the
                 // constant alone.
                 int count = gongshit.m_nItem != null ? Math.Min((int)gongshit.m_nCount, gongshit.m_nItem.Length) : 0;
                 var items = gongshit.m_nItem;

                 for (int n = 0; n < count; n++)
                 {
                     short itemVal = items[n];
                     int stat = 0;

                     if (m_AttributeCalculator != null)
                     {
                         // Attributes are read from the predictor row, one before the target, so a
                         // prediction never uses the row it is judged against.
                         stat = m_AttributeCalculator.GetAttributeValue(uiRowidTarget - 1, gongshit.m_nSort, itemVal);
                     }
                     else
                     {
                         // Without a calculator, each item contributes the predictor row's special
                         // ball.
                         stat = allItems[uiRowidTarget - 1].m_nS1;
                     }

                     xy += stat;
                 }
                 
                 // Value calculation (Sum + Const)
                 int value = xy + canshu;
                 // 0 means a miss unless one of the branches below finds a match.
                 int t = 0;

                 // 2. Compare with the target period
                 int targetIdx = uiRowidTarget;
                 // Always true for valid windows, because the loop never goes past `nPosScroll` -
                 // 1 and the guard above keeps that inside the list.
                 if (targetIdx < allItems.Count)
                 {
                     var target = allItems[targetIdx];
                     // The unfolded sum goes straight to `GetSmartZodiacId`, as in the prediction
                     // at 488.
                     int predictedZodiac = XyAttributeCalculator.GetSmartZodiacId(value);

                     // Target types 1 to 5 index `m_nLuoQiuData` by the type itself, so type 1
                     // checks the second ball in draw order and type 5 the sixth.
                     if (targetType >= 1 && targetType <= 5) // 平B-平F (LuoQiuData 1-5)
                     {
                        // A hit requires that single ball's zodiac to equal the predicted one.
                        int tTarget = XyAttributeCalculator.GetZodiacOfNumber(target.m_nLuoQiuData[targetType]);
                        if (predictedZodiac == tTarget) t = 1;
                     }
                     else if (targetType == 6) // 特码
                     {
                        // Type 6 compares with the special ball's zodiac only.
                        int tTarget = XyAttributeCalculator.GetZodiacOfNumber(target.m_nS1);
                        if (predictedZodiac == tTarget) t = 1;
                     }
                     else if (targetType == 0 || targetType == 7) // 平特 / 平码: any normal ball
                     {
                        // Types 0 and 7 count a hit when any of the six normal balls has the
                        // predicted zodiac; the special ball is ignored.
                        t = 0;
                        foreach (var b in target.m_nLuoQiuData)
                        {
                            if (XyAttributeCalculator.GetZodiacOfNumber(b) == predictedZodiac)
                            {
                                t = 1; break;
                            }
                        }
                     }
                     else if (targetType == 8) // 混杂: matches special or any normal ball
                     {
                        // Type 8 checks the special ball first and scans the normal balls only if
                        // that missed.
                        t = 0;
                        if (XyAttributeCalculator.GetZodiacOfNumber(target.m_nS1) == predictedZodiac) {
                            t = 1;
                        }
                        if (t == 0) {
                            foreach (var b in target.m_nLuoQiuData) {
                                 if (XyAttributeCalculator.GetZodiacOfNumber(b) == predictedZodiac) {
                                     t = 1; break;
                                 }
                            }
                        }
                     }
                     else
                     {
                         // Other targets: compare with special code mapped to 1-12
                         int tTarget = (target.m_nS1 - 1) % 12 + 1;
                         // Any other type folds the special ball to 1 to 12 directly, so 13 and 49
                         // both give 1.
                         if (predictedZodiac == tTarget) t = 1;
                     }
                 }
                 else
                 {
                     // A target beyond the list counts as a miss.
                     t = 0;
                 }


                 // 3. Update Stats
                 if (t == 1) data.m_sTotalRight++;
                 else data.m_sTotalError++;
                 
                 // Consecutive Stats Calculation
                 if (lastRight < 0)
                 {
                     // The first row opens a streak of length 1 whatever its result.
                     lianCount = 1;
                     lastRight = t;
                 }
                 else if (lastRight == t)
                 {
                     // The same result as the previous row extends the running streak.
                     lianCount++;
                 }
                 else
                 {
                     // Status Changed (End of Streak)
                     if (t == 1) // Was Miss Streak
                     {
                         // A hit after misses closes a miss streak; the position stored is the row
                         // before the current one, the last miss of that streak.
                         if (lianCount > data.m_sMaxLianError) {
                             data.m_sMaxLianError = (short)lianCount;
                             data.m_sPosLianError = (short)(uiRowidTarget - 1);
                         }
                     }
                     else if (lianCount > data.m_sMaxLianRight) // Was Right Streak
                     {
                         // A miss after hits closes a hit streak and records it if it is longer
                         // than the best so far.
                         data.m_sMaxLianRight = (short)lianCount;
                         data.m_sPosLianRight = (short)(uiRowidTarget - 1);
                     }
                     // The new result starts a fresh streak of length 1.
                     lastRight = t;
                     lianCount = 1;
                 }

                 // Last row of the window: update Cur stats; the running streak counts towards the maxima too
                 if (uiRowidTarget + 1 >= nPosScroll)
                 {
                     // Only the current streak's own type is written; the other current figure
                     // keeps its default of 0.
                     if (lastRight > 0) data.m_sCurLianRight = (short)lianCount;
                     else data.m_sCurLianError = (short)lianCount;
                     // The running streak at the end can be the longest. For hit, hit, miss, hit,
                     // hit, hit, the best hit run is 2 when the miss arrives and becomes 3 here.
                     if (data.m_sCurLianRight > data.m_sMaxLianRight) data.m_sMaxLianRight = data.m_sCurLianRight;
                     if (data.m_sCurLianError > data.m_sMaxLianError) data.m_sMaxLianError = data.m_sCurLianError;
                     
                     // Integer division truncates: 5 hits in 6 rows gives 83, not 83.3.
                     data.m_sPercentRight = (short)(data.m_sTotalRight * 100 / nTotalTerm);
                 }
             }
        }

        /// <summary>
        /// Returns true only when every condition holds, and stops at the first one that fails. An
        /// empty list returns true.
        /// </summary>
        private bool TiaoxuanGongshiInZuheTiaojian(GongshiZuheData data, List<ZuheGongshiTiaoxuan> list)
        {
            // Starts true so an empty condition list passes.
            bool bAllPass = true;
            foreach (var c in list)
            {
                // -1 marks a statistic code outside 1 to 7; the condition is then never satisfied
                // and the formula fails.
                int actual = -1;
                bool satisfied = false;
                
                // Select value based on Type
                switch (c.m_nTiaoxuanType)
                {
                    case 1: actual = data.m_sTotalRight; break;
                    case 2: actual = data.m_sTotalError; break;
                    case 3: actual = data.m_sMaxLianRight; break;
                    case 4: actual = data.m_sMaxLianError; break;
                    case 5: actual = data.m_sCurLianRight; break;
                    case 6: actual = data.m_sCurLianError; break;
                    case 7: actual = data.m_sPercentRight; break;
                }

                // All listed statistics are counts or percentages of 0 or more, so only the
                // unknown-code value -1 is excluded here.
                if (actual >= 0)
                {
                    // A comparison code outside 1 to 6 leaves `satisfied` false and fails the
                    // formula. For example, code 7 with comparison 5 and value 60 means a rate of
                    // at least 60.
                    switch (c.m_nDuibiMode)
                    {
                        case 1: // ==
                            if (actual == c.m_nData) satisfied = true; 
                            break;
                        case 2: // >
                            if (actual > c.m_nData) satisfied = true; 
                            break;
                        case 3: // <
                            if (actual < c.m_nData) satisfied = true; 
                            break;
                        case 4: // !=
                            if (actual != c.m_nData) satisfied = true; 
                            break;
                        case 5: // >=
                            if (actual >= c.m_nData) satisfied = true; 
                            break;
                        case 6: // <=
                            if (actual <= c.m_nData) satisfied = true; 
                            break;
                    }
                }

                // The first failing condition ends the loop; the later ones are not evaluated.
                if (!satisfied)
                {
                    bAllPass = false;
                    break;
                }
            }
            // True only if the loop ran through every condition without a failure.
            return bAllPass;
        }

        /// <summary>
        /// Validates every .txt file in the batch folder and keeps one summary line per file. Mode
        /// 1 runs the ball check, 2 the region check, 17 the alien check, and any other value the
        /// standard service check with target type 0.
        /// </summary>
        public string MakeXy2PlYangzheng(int verifyMode, int periodCount = 1000)
        {
             StringBuilder sb = new StringBuilder();
             // The folder under Xy named 批量公式 is preferred; 批量xyk is the fallback, and the error
             // names the first path when neither exists.
             string batchDir = Path.Combine(_txDir, "Xy", "批量公式");
             if (!Directory.Exists(batchDir))
             {
                 // Only tried when the first folder is missing.
                 var alt = Path.Combine(_txDir, "Xy", "批量xyk");
                 if (Directory.Exists(alt)) batchDir = alt;
                 else return "批量公式目录不存在: " + batchDir;
             }

             // Only the top level is searched, and only .txt files, unlike `FindBatchFiles`, which
             // also takes .xyk.
             var files = Directory.GetFiles(batchDir, "*.txt");
             if (files.Length == 0) return "在批量公式目录中未找到任何 .txt 文件。";

             // The label covers modes 2 and 1 only; 17 and every other mode print the standard
             // label.
             string typeName = verifyMode == 2 ? "区域" : verifyMode == 1 ? "球模" : "标准";
             sb.AppendLine($"【批量{typeName}验证报告】 共找到 {files.Length} 个公式文件");
             sb.AppendLine("=".PadRight(50, '='));

             int success = 0;
             foreach (var file in files)
             {
                 string name = Path.GetFileName(file);
                 sb.AppendLine($"正在验证文件: {name} ...");
                 
                 try 
                 {
                     // The whole file is passed as one string; the single-formula validators then
                     // use only its first parsed formula.
                     string content = File.ReadAllText(file, Encoding.GetEncoding("GB2312"));
                     string res = "";
                     // `periodCount` is passed unchanged; each validator applies its own default
                     // when it is 0 or less.
                     switch (verifyMode)
                     {
                         case 1:
                             res = MakeXy2BallYangzheng(content, periodCount);
                             break;
                         case 2:
                             res = MakeXy2RegionYangzheng(content, periodCount);
                             break;
                         // Mode 17 runs the alien check, which adds a -1, 0 or +1 offset by row
                         // before folding the prediction.
                         case 17: // Alien
                             res = MakeXy2AlienYangzheng(content, periodCount);
                             break;
                         // The standard path goes to the service overload with target type 0.
                         default:
                             // 标准模式调用 MakeXy2Yangzheng(strIn, targetType, periodCount)
                             // 这里需要传递正确的 targetType，目前默认 0 (平特)
                             res = MakeXy2Yangzheng(content, 0, periodCount);
                             break;
                     }
                     
                     // 提取总结性信息 (如准确率等)
                     var summary = res.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                     .Where(l => l.Contains("准确率") || l.Contains("总计命中") || l.Contains("属性一致性") || l.Contains("外星人命中"))
                                     .LastOrDefault();
                     
                     // The summary is the last line containing one of the four result keywords; if
                     // none matches, a placeholder line is printed.
                     sb.AppendLine(string.IsNullOrEmpty(summary) ? "验证完成 (详情略)" : summary);
                     // Counts files that did not throw, including those whose result was an error
                     // message.
                     success++;
                 }
                 catch (Exception ex)
                 {
                     sb.AppendLine($"文件 {name} 处理失败: {ex.Message}");
                 }
                 sb.AppendLine("-".PadRight(30, '-'));
             }

             sb.AppendLine($"批量验证完成。已处理: {success}");
             return sb.ToString();
        }

        /// <summary>
        /// 单文件批量验证 (位置 1)
        /// 验证 xyk 文件中所有公式的准确率/连对
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="verifyMode">验证模式 (当前固定为标准验证)</param>
        /// <param name="periodCount">验证期数</param>
        /// <returns></returns>
        public string MakeXy2BatchVerifyFile(string filePath, int verifyMode, int periodCount)
        {
            // Checks every formula in one file against the special ball over up to `periodCount`
            // pairs of drawn rows, 50 by default. Each line shows its rate, best hit streak and
            // current streak; `verifyMode` is not read.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return "文件不存在。";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("【单文件批量验证】");
            sb.AppendLine($"文件: {Path.GetFileName(filePath)}");
            sb.AppendLine("=".PadRight(50, '='));

            try
            {
                // Read as GB2312; an exception anywhere below is appended to the report rather
                // than thrown.
                string content = File.ReadAllText(filePath, Encoding.GetEncoding("GB2312"));
                var listGongshi = new List<ZuheGongshiTiaoxuan>();
                
                // A file with no line the parser accepts returns a short message instead of the
                // report.
                if (!GetGongshiZuheTiaojian(content, listGongshi))
                    return "文件解析失败或没有有效公式。";

                // Reports how many formulas were parsed before any check output.
                sb.AppendLine($"共解析道 {listGongshi.Count} 条公式。");
                
                // 默认验证标准: 平特 (0)
                
                // Only drawn issues are verified (the undrawn ones follow them)
                int drawn = m_Tx50DataDA1.Count(d => d.m_nValid == 1);
                // Numbers the output lines from 1, padded to three digits.
                int index = 1;
                foreach (var gt in listGongshi)
                {
                    // 简易验证逻辑
                    // Use provided periodCount or default to 50
                    int per = periodCount > 0 ? periodCount : 50; 
                    // Clamp to available data
                    per = Math.Min(drawn - 1, per);

                    // With 120 drawn rows and `per` = 50, the start is 69, and pairs (69, 70) to
                    // (118, 119) give exactly 50 checks ending at the newest drawn row.
                    int verifyStart = drawn - 1 - per;
                    if (verifyStart < 0) verifyStart = 0;
                    
                    int rights = 0;
                    int maxLian = 0;
                    int curLian = 0;
                    
                    // The upper bound uses the drawn count, so the undrawn placeholders are never
                    // used as targets.
                    for (int i = verifyStart; i < drawn - 1; i++)
                    {
                        int xy = 0;
                        // Uses the declared item count directly, unlike the scan helpers, which
                        // also limit it by the array length.
                        if (m_AttributeCalculator != null) {
                            for (int j = 0; j < gt.m_nCount; j++) {
                                int val = m_AttributeCalculator.GetAttributeValue(i, gt.m_nSort, gt.m_nItem[j]);
                                xy += val;
                            }
                        }
                        else {
                             // Without a calculator, the predictor row's special ball times the
                             // item count stands in for the sum.
                             xy = m_Tx50DataDA1[i].m_nS1 * gt.m_nCount; // Fallback
                        }

                        // Folds the sum into 1 to 12. A sum of 25 gives 1 and 24 gives 12; C#
                        // keeps the sign of the remainder, so a sum of 0 gives 0 here.
                        int predicted = (xy + gt.m_nCanshu - 1) % 12 + 1;
                        // Lifts a non-positive result into range: a sum of 0 becomes 12, and -13
                        // gives -1, which becomes 11.
                        if (predicted <= 0) predicted += 12;
                        
                        // The next row's special ball folded the same way, so 13, 25 and 37 all
                        // count as 1.
                        int actual = (m_Tx50DataDA1[i + 1].m_nS1 - 1) % 12 + 1;
                         
                        if (predicted == actual)
                        {
                            rights++;
                            curLian++;
                            if (curLian > maxLian) maxLian = curLian;
                        }
                        else
                        {
                            // A miss resets the running streak; its value after the loop is
                            // printed as the current streak.
                            curLian = 0;
                        }
                    }
                    
                    // The loop checks exactly per pairs (i, i + 1), the denominator.
                    double rate = (double)rights * 100.0 / per;
                    // For example, 30 hits out of 50 prints 60.0% (30/50).
                    sb.AppendLine($"#{index:D3} | 准确: {rate:F1}% ({rights}/{per}) | 连对: {maxLian} | 当前: {curLian}");
                    index++;
                }
                sb.AppendLine("-".PadRight(50, '-'));
                sb.AppendLine("验证结束。");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"错误: {ex.Message}");
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// Checks the first formula in the text like the standard fold, but adds an offset of -1, 0
        /// or +1 chosen by row index before folding, and lists each row with its offset and result.
        /// </summary>
        public string MakeXy2AlienYangzheng(string strIn, int periodCount)
        {
             // Empty input returns a message before any parsing.
             if (string.IsNullOrWhiteSpace(strIn)) return "请输入公式内容！";
             
             StringBuilder sb = new StringBuilder();
             sb.AppendLine("【外星人验证报告】(高强度/反向验证)");
             sb.AppendLine($"公式: {strIn}");
             sb.AppendLine("-".PadRight(50, '-'));
             sb.AppendLine("期号        | 预测 | 结果 | 动态波动值");
             sb.AppendLine("-".PadRight(50, '-'));

             // Parse Formula
             var listGongshi = new List<ZuheGongshiTiaoxuan>();
             // A parse failure or an empty result stops with a message; extra formulas in the text
             // are ignored.
             if (!GetGongshiZuheTiaojian(strIn, listGongshi) || listGongshi.Count == 0) return "公式解析失败";
             // Only the first parsed formula is checked.
             var gongshit = listGongshi[0];

             // Only drawn issues are verified (the undrawn ones follow them): per pairs
             int drawn = m_Tx50DataDA1.Count(d => d.m_nValid == 1);
             // `periodCount` of 0 or less falls back to 50 pairs.
             int per = periodCount > 0 ? periodCount : 50;
             // Limited so the pairs stay among drawn rows: with 30 drawn rows at most 29 pairs are
             // checked.
             per = Math.Min(drawn - 1, per);
             // The start is set so the last pair ends at the newest drawn row.
             int verifyStart = drawn - 1 - per;
             if (verifyStart < 0) verifyStart = 0;
             
             int hit = 0;
             
             // Each step predicts row i + 1 from row i.
             for (int i = verifyStart; i < drawn - 1; i++)
             {
                 // Base Calc (Standard)
                 int xy = 0;
                 if (m_AttributeCalculator != null) {
                     for (int j=0; j < gongshit.m_nCount; j++) {
                         xy += m_AttributeCalculator.GetAttributeValue(i, gongshit.m_nSort, gongshit.m_nItem[j]);
                     }
                 } else {
                      xy = m_Tx50DataDA1[i].m_nS1 * gongshit.m_nCount;
                 }
                 
                 // Alien Variation: noise based on row index
                 // Simple noise: (i % 3) - 1 => -1, 0, 1
                 int noise = (i % 3) - 1;
                 
                 // Apply noise
                 int val = xy + gongshit.m_nCanshu + noise;
                 
                 // The offset comes from the row index: row 10 gives 0, row 11 gives +1 and row 12
                 // gives -1. It is added before folding, so 12 plus +1 gives 1.
                 int predicted = (val - 1) % 12 + 1; // Standard zodiac mapping
                 // Same lift as the standard check: a value of 0 folds to 0 and becomes 12.
                 if (predicted <= 0) predicted += 12;
                 
                 // The actual value is the next row's special ball folded to 1 to 12.
                 int actual = (m_Tx50DataDA1[i + 1].m_nS1 - 1) % 12 + 1;
                 bool isHit = (predicted == actual);
                 if (isHit) hit++;
                 
                 // The issue printed is the predictor row's, not the target's, and the offset is
                 // shown with an explicit sign: +1, -1 or 0.
                 sb.AppendLine($"{m_Tx50DataDA1[i].m_nQihao} | {predicted:D2}   | {(isHit ? "★" : "X")}    | {noise:+0;-0;0}");
             }
             
             sb.AppendLine("-".PadRight(50, '-'));
             // The denominator is the number of pairs checked, which can be fewer than requested
             // when there is little data.
             sb.AppendLine($"外星人命中: {hit} / {per}");
             return sb.ToString();
        }

        /// <summary>
        /// Counts how often each value of one attribute, chosen by the step's work type, occurs
        /// across all drawn rows, then lists the 20 most frequent values and the last 50 rows,
        /// newest first. `xiazhu` is not read.
        /// </summary>
        public string MakeXy1ChaXunM49(StepOfFangan step, XiaZhu xiazhu)
        {
            // Rows are read by index from 0 up to this count, so the drawn rows are expected to
            // come before the placeholders.
            int cnt = m_Tx50DataDA1.Count(d => d.m_nValid == 1);   // drawn issues; the undrawn ones follow them
            if (cnt == 0) return "没有数据可供查询。";
            
            // The work type is used both as the attribute to look up and as the id for its name
            // and description.
            int type = step.m_iWorkType;
            
            // The returned name drives the labels below and decides which values get a zodiac or
            // colour name.
            NewShuxingDick info = XyAttributeDefinitions.GetAttributeInfo(type);
            
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"[M49模式查询] 总期数: {cnt}");
            sb.AppendLine($"查询属性: {info.m_sName} (ID: {type})");
            sb.AppendLine("-".PadRight(50, '-'));

            // Keyed by attribute value; the output sorts by count, not by value.
            Dictionary<int, int> counts = new Dictionary<int, int>();
            List<string> recentHistory = new List<string>();
            
            // 简易统计
            for (int i = 0; i < cnt; i++)
            {
                var row = m_Tx50DataDA1[i];
                // Sort value 0 is fixed here, and the work type is passed as the item.
                short val = m_AttributeCalculator.GetAttributeValue(i, 0, type);
                
                if (!counts.ContainsKey(val)) counts[val] = 0;
                counts[val]++;
                
                // Only the last 50 drawn rows, or all of them when there are fewer, enter the
                // history list.
                if (i >= cnt - 50)
                {
                    string valStr = val.ToString();
                    // Names containing the zodiac characters get the zodiac name appended for
                    // values 1 to 12; other values print as plain numbers.
                    if (info.m_sName.Contains("生肖") || info.m_sName.Contains("肖"))
                    {
                        if (val>=1 && val<=12) valStr = $"{val}({XyAttributeCalculator.GetZodiacName(val)})";
                    }
                    else if (info.m_sName.Contains("波色"))
                    {
                         // Index 0 is a placeholder, so values 1 to 3 index the three colour names
                         // directly.
                         string[] cNames = {"?", "红","蓝","绿"};
                         if(val>=1 && val<=3) valStr = $"{val}({cNames[val]})";
                    }
                    // 大小/单双/质合/头数尾数 通常是数字，不用变

                    recentHistory.Add($"第{row.m_nQihao}期 : {info.m_sName}={valStr}");
                }
            }
            
            sb.AppendLine($"【数值分布统计】");
            // At most 20 values are shown, the most frequent first.
            foreach (var kv in counts.OrderByDescending(k => k.Value).Take(20))
            {
                 sb.Append($"[{kv.Key}]: {kv.Value}次  ");
            }
            sb.AppendLine("\n");

            sb.AppendLine("【近50期记录】");
            // The history was collected oldest first, so it is walked backwards to print the
            // newest first.
            for (int i = recentHistory.Count - 1; i >= 0; i--)
            {
                sb.AppendLine(recentHistory[i]);
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// 级别挑选公式 (功能 标签:9)
        /// 扫描不同级别的公式 (准确率/连对)，供用户参考
        /// </summary>
        public string MakeXy1JibieTiaoxuan(string pathName, int mode, CP_ChartAnalysis.GarravanDialog.Models.XiaZhu xiazhu, CP_ChartAnalysis.GarravanDialog.Models.StepOfFangan step)
        {
            // Runs the zodiac scan once per level, from the strictest down, and appends each
            // result that picked something.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("【级别挑选模式】");
            sb.AppendLine("正在对不同准确率级别的公式进行筛选...");
            sb.AppendLine("=".PadRight(40, '='));
            
            // 定义级别
            var levels = new[] {
                new { Name = "特级(准确率>95%, 连对>5)", Rate = 95, LianRight = 5 },
                new { Name = "一级(准确率>90%, 连对>4)", Rate = 90, LianRight = 4 },
                new { Name = "二级(准确率>85%, 连对>3)", Rate = 85, LianRight = 3 },
                new { Name = "三级(准确率>80%, 连对>2)", Rate = 80, LianRight = 2 },
                new { Name = "普通(准确率>70%, 连对>1)", Rate = 70, LianRight = 1 }
            };

            // The levels are independent; a formula that meets the top level is listed again at
            // every lower one.
            foreach (var level in levels)
            {
                sb.AppendLine($"=== 正在扫描: {level.Name} ===");
                // The positional arguments are target type 0, constants 1 to 10, a 20-row window,
                // at most 15 consecutive misses, the level's streak as the minimum best streak, 0
                // as the minimum current streak and the level's rate as the minimum percentage.
                // Since the scan rejects only below a minimum, a level at 90 and 4 accepts exactly
                // 90% and exactly 4.
                string res = MakeXy2GongshiZuheTiaoxuan(step, xiazhu, pathName, mode, 0, 1, 10, 20, 15, level.LianRight, 0, level.Rate, -1, "", "");
                
                // Success is judged by the absence of the "picked 0" text in the result heading.
                if (!res.Contains("挑选了0条"))
                {
                    sb.AppendLine(res);
                    sb.AppendLine("★ 发现符合该级别的公式！");
                }
                else
                {
                    sb.AppendLine("未找到符合该条件的公式。");
                }
                sb.AppendLine();
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// 幸运区域分析 (功能 标签:10)
        /// 基于近期冷热分析
        /// </summary>
        public string MakeXy1XinyunQy(CP_ChartAnalysis.GarravanDialog.Models.XiaZhu xiazhu, CP_ChartAnalysis.GarravanDialog.Models.StepOfFangan step, int mode)
        {
            // The 50-row minimum counts placeholder rows too, while the scan below uses drawn rows
            // only.
            if (m_Tx50DataDA1.Count < 50) return "数据不足50期，无法分析幸运区域。";
            
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("【幸运区域分析 (基于冷热与趋势)】");
            sb.AppendLine("-".PadRight(40, '-'));
            
            // 简易冷热统计
            Dictionary<int, int> counts = new Dictionary<int, int>();
            // Every number from 1 to 49 starts at 0, so numbers never drawn also appear among the
            // cold ones.
            for (int i = 1; i <= g_nTotalQiushu; i++) counts[i] = 0;
            
            // Only drawn issues count (the two undrawn ones follow them)
            int drawn = m_Tx50DataDA1.Count(d => d.m_nValid == 1);
            // Up to the 50 newest drawn rows are counted.
            int scan = Math.Min(drawn, 50);
            // Drawn rows are indexed from 0, so the newest drawn row is at `drawn` - 1.
            for (int i = drawn - scan; i < drawn; i++)
            {
                var item = m_Tx50DataDA1[i];
                // Special balls outside 1 to 49, including a 0 from an unparsed value, are not
                // counted.
                if (item.m_nS1 >= 1 && item.m_nS1 <= g_nTotalQiushu) 
                    counts[item.m_nS1]++;
            }
            
            // 找热门
            int topCount = 5;
            // Ordered by count, most frequent first; the hot list takes the first five entries.
            var sorted = counts.OrderByDescending(x => x.Value).ToList();
            
            sb.Append("🔥 近50期热码(前5): ");
            foreach(var item in sorted.Take(topCount)) sb.Append($"{item.Key:D2}({item.Value}次) ");
            sb.AppendLine();

            sb.Append("❄️ 近50期冷码(后5): ");
            // Reorders the descending list by rising count; LINQ ordering keeps the earlier order
            // among equal counts.
            foreach(var item in sorted.OrderBy(x => x.Value).Take(topCount)) sb.Append($"{item.Key:D2}({item.Value}次) ");
            sb.AppendLine();
            
            // 幸运点判断 (简易算法:取热码前3 + 冷码回补2 + 偶发惊喜)
            List<int> luckyNums = new List<int>();
            // The three most frequent numbers come first in the recommendation.
            luckyNums.AddRange(sorted.Take(3).Select(x => x.Key));
            // Two of the least frequent numbers are added next.
            luckyNums.AddRange(sorted.OrderBy(x => x.Value).Take(2).Select(x => x.Key));
            
            // 随机惊喜
            var rnd = new Random();
            // Ranks 21 to 30 of the descending list; with 49 keys this range always has 10
            // entries.
            var padding = sorted.Skip(20).Take(10).ToList();
            // One number from that range is picked with a new unseeded `Random`, so repeated calls
            // can recommend different numbers.
            if (padding.Count > 0) luckyNums.Add(padding[rnd.Next(padding.Count)].Key);
            
            sb.AppendLine("=".PadRight(40, '='));
            sb.Append("🍀 本期幸运推荐: ");
            foreach(var n in luckyNums) sb.Append($"{n:D2} ");
            sb.AppendLine();
            
            sb.AppendLine("(注: 结合热码惯性与冷码回补原理)");
            
            return sb.ToString();
        }
        /// <summary>
        /// [Requirement: CalXy1ZuijiuGongshi] 寻找最久/最稳公式
        /// </summary>
        public string CalXy1ZuijiuGongshi(XiaZhu xiazhu, StepOfFangan step, int mode1, int mode2)
        {
             // Scores the first formula of every .txt file in the library folder and reports the
             // file with the best score. `xiazhu`, `step`, `mode1` and `mode2` are not read.
             StringBuilder sb = new StringBuilder();
             sb.AppendLine("【寻找最久/最稳公式】");
             
             // 扫描整个公式库
             string path = System.IO.Path.Combine(_txDir, "jy", "批量公式");
             // The folder is under `_txDir`, so it changes with the selected code.
             if (!System.IO.Directory.Exists(path)) return "没有找到公式库(Data/jy/批量公式)";
             
             // Only the top level is searched, and only .txt files.
             var files = System.IO.Directory.GetFiles(path, "*.txt");
             if (files.Length == 0) return "公式库为空。";
             
             sb.AppendLine($"正在扫描 {files.Length} 个公式文件...");
             
             string bestFile = "";
             int bestScore = -1;
             string bestStats = "";
             
             foreach(var f in files) 
             {
                 // Files that parse to no formula are skipped without a report line.
                 var list = XyFormulaParser.ParseFromTextFile(f);
                 if (list.Count == 0) continue;
                 
                 // Only the first formula in each file is scored.
                 var gs = list[0];
                 var data = new GongshiZuheData();
                 // Pairs among the drawn issues only (the undrawn ones follow them), at most 200
                 int drawn = m_Tx50DataDA1.Count(d => d.m_nValid == 1);
                 // At most 200 pairs of drawn rows, limited by the available pairs.
                 int n = Math.Min(drawn - 1, 200); // 扫描最近200期
                 // Target type 0 counts a hit when any normal ball of the next row has the
                 // predicted zodiac.
                 GetXy2GongshiZuheData(ref data, gs, drawn, n, 0, 0);
                 
                 // 评分: 连对*100 + 准确率
                 int score = data.m_sMaxLianRight * 100 + data.m_sPercentRight;
                 // The score is best streak × 100 + percentage, so a streak of 6 at 72% (672)
                 // beats 5 at 99% (599). With the strict comparison, a tie keeps the earlier file.
                 if (score > bestScore)
                 {
                     bestScore = score;
                     bestFile = System.IO.Path.GetFileName(f);
                     bestStats = $"连对{data.m_sMaxLianRight}次, 准确率{data.m_sPercentRight}%";
                 }
             }
             
             if (!string.IsNullOrEmpty(bestFile))
             {
                 sb.AppendLine("=".PadRight(40, '='));
                 sb.AppendLine($"👑 冠军公式: {bestFile}");
                 sb.AppendLine($"★ 表现: {bestStats}");
                 sb.AppendLine("建议重点参考！");
             }
             else
             {
                 sb.AppendLine("未找到表现突出的公式。");
             }
                 
             return sb.ToString();
        }

        /// <summary>
        /// Delegates the whole check to `XyVerificationService.Instance`, passing the current
        /// record list and the attribute calculator.
        /// </summary>
        public string MakeXy2Yangzheng(string strIn, int targetType, int periodCount)
        {
            // The list reference is read once at the call, so the service works on the list
            // current at that moment.
            return XyVerificationService.Instance.VerifyFormula(strIn, targetType, periodCount, m_Tx50DataDA1, m_AttributeCalculator);
        }

        /// <summary>
        /// Rewrites the file in place with blank lines removed and duplicate lines reduced to their
        /// first copy.
        /// </summary>
        public string MakeXy2Paichu(string filePath)
        {
            if (!File.Exists(filePath)) return "文件不存在: " + filePath;
            try
            {
                string[] lines = File.ReadAllLines(filePath, Encoding.GetEncoding("GB2312"));
                // The comparison is exact, so lines that differ only in case or spacing are both
                // kept; the order of first occurrence is preserved.
                var uniqueLines = lines.Where(l => !string.IsNullOrWhiteSpace(l)).Distinct().ToList();
                // The removed count includes blank lines as well as duplicates.
                int removedCount = lines.Length - uniqueLines.Count;
                // Overwrites the original with GB2312, the same encoding it was read with.
                File.WriteAllLines(filePath, uniqueLines, Encoding.GetEncoding("GB2312"));
                return $"排除重复完成。\n原行数: {lines.Length}\n新行数: {uniqueLines.Count}\n已移除: {removedCount} 行";
            }
            catch (Exception ex)
            {
                return "操作失败: " + ex.Message;
            }
        }

        /// <summary>
        /// Shuffles the lines of the file in place, blank lines included.
        /// </summary>
        public string MakeXy2Suiji(string filePath)
        {
            if (!File.Exists(filePath)) return "文件不存在: " + filePath;
            try
            {
                var lines = File.ReadAllLines(filePath, Encoding.GetEncoding("GB2312")).ToList();
                // Files of 0 or 1 lines are left untouched.
                if (lines.Count < 2) return "行数过少，无需随机化。";
                
                // Shuffle
                var rnd = new Random();
                int n = lines.Count;
                // Fisher–Yates: each pass swaps the last unshuffled line with a random line from 0
                // to n, so each ordering is equally likely under `Random`.
                while (n > 1)
                {
                    n--;
                    // `Next(n + 1)` can return `n` itself, which lets a line stay where it is.
                    int k = rnd.Next(n + 1);
                    var value = lines[k];
                    lines[k] = lines[n];
                    lines[n] = value;
                }
                
                File.WriteAllLines(filePath, lines, Encoding.GetEncoding("GB2312"));
                return $"随机化完成。\n文件: {Path.GetFileName(filePath)}\n行数: {lines.Count}";
            }
            catch (Exception ex)
            {
                 return "操作失败: " + ex.Message;
            }
        }
        
        /// <summary>
        /// Rows up to the newest drawn issue; the undrawn rows appended after it are numbered in
        /// another format.
        /// </summary>
        public static int DrawnRowCount(List<Tx50Data> dataList) => dataList.FindLastIndex(d => d.m_nValid == 1) + 1;

        // Helper to get data for other classes
        public List<Tx50Data> GetInternalData()
        {
             // Locks the list object current at that moment and returns a new list, so callers
             // cannot add or remove entries in the field's list.
             lock(m_Tx50DataDA1)
             {
                 // The copy takes the list at the time of the call; later loads do not change it.
                 return new List<Tx50Data>(m_Tx50DataDA1);
             }
        }

        /// <summary>
        /// Recalculates attributes synchronously on the caller's thread for the current list,
        /// unlike the background pass in `InitDataAsync`.
        /// </summary>
        public void EnsureAttributes()
        {
             // Locks the current list object; a load that swaps the field meanwhile is not blocked
             // by this lock.
             lock(m_Tx50DataDA1)
             {
                 if (m_Tx50DataDA1.Count > 0)
                 {
                     // Recreates the calculator only if it is null; the zodiac maps are not
                     // reloaded here.
                     if (m_AttributeCalculator == null) m_AttributeCalculator = new XyAttributeCalculator();
                     m_AttributeCalculator.CalculateAllAttributes(m_Tx50DataDA1);
                 }
             }
        }
        
        /// <summary>
        /// Sums the row's attribute values plus the constant and folds the result into 1 to m,
        /// where m depends on the formula type. Unlike the private overload, it never returns a raw
        /// sum; it returns 0 only for an index outside the list.
        /// </summary>
        public int CalculateFormulaValue(int index, ZuheGongshiTiaoxuan c, int targetType = 0)
        {
             // Placeholder rows are inside the list, so they are accepted here.
             if (index < 0 || index >= m_Tx50DataDA1.Count) return 0;
             
             int xy = 0;
             if (m_AttributeCalculator != null)
             {
                 // Without a calculator, the sum stays 0 and only the constant is folded.
                 int count = c.m_nItem != null ? Math.Min(c.m_nCount, c.m_nItem.Length) : 0;
                 var items = c.m_nItem;
                 for (int n = 0; n < count; n++)
                 {
                     int stat = m_AttributeCalculator.GetAttributeValue(index, c.m_nSort, items[n]);
                     xy += stat;
                 }
             }
             
             // Recalculate final
             int finalVal = xy + c.m_nCanshu;
             
             // Normalization to 1..M
             if (c.m_nType == 0 || c.m_nType == 36) // Use 49
             {
                 // Types 0 and 36 fold into 1 to 49 here, even though `GetModuloByType` gives 12
                 // for type 0.
                 int modulus = g_nTotalQiushu;
                 // The double remainder keeps negatives in range: -3 gives 46 and 50 gives 1.
                 finalVal = ((finalVal % modulus) + modulus) % modulus;
                 // An exact multiple maps to the top value, so 49 stays 49 and 98 gives 49.
                 if (finalVal == 0) finalVal = modulus;
             }
             else
             {
                 // Any other type uses the table; for type 1 a sum of 25 gives 1 and 24 gives 12.
                 int modulus = GetModuloByType(c.m_nType);
                 finalVal = ((finalVal % modulus) + modulus) % modulus;
                 if (finalVal == 0) finalVal = modulus;
             }
             // The result lies from 1 up to the chosen modulus for every row inside the list.
             return finalVal;
        }

        /// <summary>
        /// Checks the first formula against the next row and marks which of the seven balls match
        /// the predicted zodiac id. A row is a hit when any ball matches.
        /// </summary>
        public string MakeXy2BallYangzheng(string strIn, int periodCount)
        {
             // Empty input returns a message before any parsing.
             if (string.IsNullOrWhiteSpace(strIn)) return "请输入公式内容！";

             StringBuilder sb = new StringBuilder();
             sb.AppendLine("【球模验证报告】(全位置扫描)");
             sb.AppendLine($"公式: {strIn}");
             sb.AppendLine("-".PadRight(60, '-'));
             sb.AppendLine("期号        | 预测 | 平1 | 平2 | 平3 | 平4 | 平5 | 平6 | 特码 | 结果");
             sb.AppendLine("-".PadRight(60, '-'));

             var listGongshi = new List<ZuheGongshiTiaoxuan>();
             // Only the first parsed formula is checked; a parse failure returns a message.
             if (!GetGongshiZuheTiaojian(strIn, listGongshi) || listGongshi.Count == 0) return "公式解析失败";
             var gongshit = listGongshi[0];

             // The loop and the per-row lookups share this one list.
             var allData = m_Tx50DataDA1;
             // Only drawn issues are verified (the undrawn ones follow them): per pairs
             int drawn = allData.Count(d => d.m_nValid == 1);
             // `periodCount` of 0 or less falls back to 50 pairs.
             int per = periodCount > 0 ? periodCount : 50;
             // Limited to the available drawn pairs.
             per = Math.Min(drawn - 1, per);
             // The start is set so the last pair ends at the newest drawn row.
             int verifyStart = drawn - 1 - per;
             // Kept at 0 or more.
             if (verifyStart < 0) verifyStart = 0;

             int hit = 0;

             // Predicts row i + 1 from row i, over drawn rows only.
             for (int i = verifyStart; i < drawn - 1; i++)
             {
                 // The value folded by type is turned into a zodiac id before the comparisons.
                 int predicted = XyAttributeCalculator.GetSmartZodiacId(CalculateFormulaValue(i, gongshit, 0));
                 // The target is the row after the predictor.
                 var target = allData[i + 1];

                 // 平1-平6 + 特码 的命中标记
                 string[] marks = new string[7];
                 // Set by any of the six normal balls or the special ball.
                 bool isHit = false;
                 // All six normal balls are marked, even after the first match, so the row shows
                 // every matching position.
                 for (int pos = 0; pos < 6; pos++)
                 {
                     // Both sides are folded into 1..12, so a formula value of 1..49 is compared
                     // as the ball values are.
                     if ((target.m_nLuoQiuData[pos] - 1) % 12 + 1 == predicted)
                     {
                         marks[pos] = "√";
                         isHit = true;
                     }
                     else
                     {
                         marks[pos] = ".";
                     }
                 }

                 // The special ball is folded the same way; 37 gives 1.
                 if ((target.m_nS1 - 1) % 12 + 1 == predicted)
                 {
                     marks[6] = "√";
                     isHit = true;
                 }
                 else
                 {
                     marks[6] = ".";
                 }

                 // A row counts once however many balls matched.
                 if (isHit) hit++;

                 // The issue printed is the predictor row's.
                 sb.AppendLine($"{allData[i].m_nQihao} | {predicted:D2}   | {marks[0]}  | {marks[1]}  | {marks[2]}  | {marks[3]}  | {marks[4]}  | {marks[5]}  | {marks[6]}   | {(isHit ? "★" : "")}");
             }

             sb.AppendLine("-".PadRight(60, '-'));
             // The denominator is the number of pairs checked.
             sb.AppendLine($"总计命中: {hit} / {per} 期");
             return sb.ToString();
        }

        /// <summary>
        /// Scores only the size and parity of the predicted zodiac id against those of the next
        /// row's special ball folded to 1 to 12. Values 1 to 6 count as small, and a row is a hit
        /// only when both size and parity agree.
        /// </summary>
        public string MakeXy2RegionYangzheng(string strIn, int periodCount)
        {
             if (string.IsNullOrWhiteSpace(strIn)) return "请输入公式内容！";
             
             StringBuilder sb = new StringBuilder();
             sb.AppendLine("【区域验证报告】(大小/单双)");
             sb.AppendLine($"公式: {strIn}");
             sb.AppendLine("-".PadRight(50, '-'));
             sb.AppendLine("期号        | 预测Z | 特码Z | 特码数值 | 区域特征 | 结果");
             sb.AppendLine("-".PadRight(50, '-'));

             var listGongshi = new List<ZuheGongshiTiaoxuan>();
             // Only the first formula is checked.
             if (!GetGongshiZuheTiaojian(strIn, listGongshi) || listGongshi.Count == 0) return "公式解析失败";
             var gongshit = listGongshi[0];

             // The loop and the per-row lookups share this one list.
             var allData = m_Tx50DataDA1;
             // Only drawn issues are verified (the undrawn ones follow them): per pairs
             int drawn = allData.Count(d => d.m_nValid == 1);
             // `periodCount` of 0 or less falls back to 50 pairs.
             int per = periodCount > 0 ? periodCount : 50;
             per = Math.Min(drawn - 1, per);
             int verifyStart = drawn - 1 - per;
             if (verifyStart < 0) verifyStart = 0;
             
             int hit = 0;
             
             // Predicts row i + 1 from row i, over drawn rows only.
             for (int i = verifyStart; i < drawn - 1; i++)
             {
                 // Formula Value (Region)
                 int xy = 0;
                 // This sum is not used by the comparisons below, which take their prediction from
                 // `CalculateFormulaValue`.
                 if (m_AttributeCalculator != null) {
                     for (int j=0; j < gongshit.m_nCount; j++) {
                         xy += m_AttributeCalculator.GetAttributeValue(i, gongshit.m_nSort, gongshit.m_nItem[j]);
                     }
                 } else {
                      xy = allData[i].m_nS1 * gongshit.m_nCount;
                 }
                 
                 // The prediction comes from the value folded by type, turned into a zodiac id.
                 int predictedZodiac = XyAttributeCalculator.GetSmartZodiacId(CalculateFormulaValue(i, gongshit, 0)); // 区域验证通常基于平特值
                 
                 // Actual
                 var actualRow = allData[i + 1];
                 // The raw special ball is kept for the printed row.
                 int actualSZ = actualRow.m_nS1;
                 // For example, a special ball of 27 folds to 3.
                 int actualZodiac = (actualSZ - 1) % 12 + 1;

                 // Attributes (Size, Parity)
                 bool actualSmall = actualZodiac <= 6;
                 // Parity is taken on the folded value, not on the ball itself.
                 bool actualOdd = (actualZodiac % 2 != 0);
                 
                 // The prediction uses the same split: up to 6 is small.
                 bool predictedSmall = predictedZodiac <= 6;
                 bool predictedOdd = (predictedZodiac % 2 != 0);
                 
                 // A prediction of 3 (small, odd) hits when the special ball is 27 (3) but misses
                 // when it is 8 (small, even).
                 bool isHit = (actualSmall == predictedSmall && actualOdd == predictedOdd);
                 
                 // The row's label shows the actual size and parity.
                 string feature = (actualSmall ? "小" : "大") + "/" + (actualOdd ? "单" : "双");
                 string hitStr = isHit ? "√" : "X";
                 
                 if (isHit) hit++;
                 
                 sb.AppendLine($"{allData[i].m_nQihao} | {predictedZodiac:D2}    | {actualZodiac:D2}    | {actualSZ:D2}       | {feature,-8} | {hitStr}");
             }
             
             sb.AppendLine("-".PadRight(50, '-'));
             // The rate uses the number of pairs checked.
             sb.AppendLine($"属性一致性准确率: {hit}/{per} ({ (double)hit*100/(double)per :F1}%)");
             return sb.ToString();
        }

        /// <summary>
        /// 智能公式挑选 (限时随机扫描)
        /// </summary>
        /// <param name="searchTimeSeconds">搜索时间（秒）</param>
        /// <param name="minRate">最低准确率 (0-100)</param>
        /// <param name="minStreak">最低连对</param>
        public string GongshiSearchOptimized(int searchTimeSeconds, int minRate, int minStreak)
        {
             // Generates random formulas until the time runs out or 20 candidates are found. Each
             // is checked against up to 100 drawn pairs, and the call blocks its thread for the
             // whole search.
             StringBuilder sb = new StringBuilder();
             sb.AppendLine("【智能公式挑选】");
             sb.AppendLine($"搜索时间: {searchTimeSeconds}秒  最低准确率: {minRate}%  最低连对: {minStreak}");
             sb.AppendLine("-".PadRight(60, '-'));
             
             // Holds a display string for each accepted formula; the formulas themselves are not
             // kept.
             List<string> candidates = new List<string>();
             // A new unseeded generator per call, so two calls search different formulas.
             Random rnd = new Random();
             // Bounds the search by wall time; a value of 0 or less means no formula is tried.
             System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
             sw.Start();
             
             long scanCount = 0;
             
             // 简单的随机扫描循环
             while (sw.Elapsed.TotalSeconds < searchTimeSeconds)
             {
                 // Counts every formula generated, accepted or not.
                 scanCount++;
                 
                 // 1. 生成随机公式
                 var gs = new ZuheGongshiTiaoxuan();
                 // The constant is drawn from 1 to 49.
                 gs.m_nCanshu = (short)rnd.Next(1, 50);
                 // One to three items.
                 gs.m_nCount = (sbyte)rnd.Next(1, 4); // 1-3 items
                 // The array has room for 36 items; slots past the count stay 0 and are not read.
                 gs.m_nItem = new short[36];
                 // Item codes are drawn from 0 to 99.
                 for(int i=0; i<gs.m_nCount; i++) gs.m_nItem[i] = (short)rnd.Next(0, 100);
                 // The sort value is 0 or 1.
                 gs.m_nSort = (sbyte)rnd.Next(0, 2); // 0:平, 1:特
                 // Type 1 makes `CalculateFormulaValue` fold into 1 to 12, matching the folded
                 // targets.
                 gs.m_nType = 1; // 生肖类: the value folds into 1..12, as the targets below
                 
                 // 2. 快速评估 (Inline Logic for Speed)
                 var allData = m_Tx50DataDA1;
                 // Only drawn issues are verified (the undrawn ones follow them): n pairs
                 int drawn = allData.Count(d => d.m_nValid == 1);
                 // At most 100 pairs of drawn rows.
                 int n = Math.Min(drawn - 1, 100); // 扫描最近100期
                 // The start is set so the last pair ends at the newest drawn row.
                 int start = drawn - 1 - n;
                 if (start < 0) start = 0;
                 
                 int rights = 0;
                 int maxLian = 0;
                 int curLian = 0;
                 
                 // Each pair predicts row i + 1 from row i.
                 for (int i = start; i < drawn - 1; i++)
                 {
                     int xy = 0;
                     if (m_AttributeCalculator != null) {
                         for(int k=0; k<gs.m_nCount; k++) xy += m_AttributeCalculator.GetAttributeValue(i, gs.m_nSort, gs.m_nItem[k]);
                     } else {
                         xy = allData[i].m_nS1 * gs.m_nCount; // Fallback
                     }
                     
                     // Pred
                     int pred = CalculateFormulaValue(i, gs, 0);
                     
                     // Match against Target (i+1): special code first, then any normal ball
                     var target = allData[i+1];
                     // The special ball is checked first, then the normal balls only if it missed.
                     int tSpecial = (target.m_nS1 - 1) % 12 + 1;
                     
                     // Match Special
                     bool hit = (pred == tSpecial);
                     
                     // Or Match Any (Practical "Pingma")
                     if (!hit) {
                         // Normal balls are folded the same way, so 1, 13, 25, 37 and 49 all match
                         // 1.
                         foreach(var b in target.m_nLuoQiuData) if ((b-1)%12+1 == pred) { hit=true; break; }
                     }
                     
                     // Hits extend the running streak; a miss resets it to 0.
                     if(hit) {
                         rights++;
                         curLian++;
                         if(curLian > maxLian) maxLian = curLian;
                     } else {
                         curLian = 0;
                     }
                 }
                 
                 // Divides by the number of pairs checked.
                 double rate = (double)rights * 100.0 / n;
                 
                 // Both the rate and the best streak must reach their minimums.
                 if (rate >= minRate && maxLian >= minStreak)
                 {
                     // Only the first item and the constant appear in the label, so formulas with
                     // more items cannot be rebuilt from it.
                     string fStr = $"[智能]组合{gs.m_nItem[0]}+{gs.m_nCanshu:D2}=?";
                     candidates.Add($"{fStr} (准确率:{rate:F1}%)");
                     // The search stops early once 20 formulas are accepted.
                     if (candidates.Count >= 20) break; // Limit
                 }
             }
             
             sw.Stop();
             
             foreach (var c in candidates) sb.AppendLine(c);
             sb.AppendLine("-".PadRight(60, '-'));
             // Reports the formulas tried, the time used and the number accepted.
             sb.AppendLine($"扫描: {scanCount} 次, 耗时: {sw.Elapsed.TotalSeconds:F1}s, 发现: {candidates.Count} 条");
             
             if (candidates.Count == 0) sb.AppendLine("尝试降低筛选标准再试。");
             
             return sb.ToString();
        }
        /// <summary>
        /// [Helper] 查找批量文件 (*.xyk, *.txt)
        /// </summary>
        public List<string> FindBatchFiles(string folderPath)
        {
            // Returns an empty list when the folder is missing.
            var list = new List<string>();
            // Only the top level of the folder is searched.
            if (Directory.Exists(folderPath))
            {
                // .xyk files come before .txt files in the result.
                list.AddRange(Directory.GetFiles(folderPath, "*.xyk"));
                list.AddRange(Directory.GetFiles(folderPath, "*.txt"));
            }
            return list;
        }

        /// <summary>
        /// [Requirement: MakeXy2PlYangzheng] 批量验证公式 (扫描目录)
        /// </summary>
        public string MakeXy2PlYangzheng()
        {
            // Checks the first formula of every batch file against up to 100 drawn pairs with the
            // special-or-any-ball rule and prints a table row per file.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("【批量验证报告】");
            
            // Looks for the batch folders directly under `_txDir`, not in the Xy subfolder used by
            // the other overload.
            string dir = System.IO.Path.Combine(_txDir, "批量xyk");
            // The 批量公式 folder is tried only when the 批量xyk folder is missing.
            if (!System.IO.Directory.Exists(dir)) 
                dir = System.IO.Path.Combine(_txDir, "批量公式");
            
            // The error shows the last path tried.
            if (!System.IO.Directory.Exists(dir)) 
                return "错误: 找不到批量公式目录 (" + dir + ")";

            sb.AppendLine($"扫描目录: {dir}");
            // Both .xyk and .txt files are taken.
            var files = FindBatchFiles(dir);
            sb.AppendLine($"发现文件: {files.Count} 个");
            sb.AppendLine("-".PadRight(60, '-'));
            sb.AppendLine($"{"文件名",-20} | {"准确率",-10} | {"连对",-10} | {"状态",-10}");
            sb.AppendLine("-".PadRight(60, '-'));

            int count = 0;
            int good = 0;

            // Files that cannot be read, are empty, or have no parsable formula are skipped and
            // left out of the totals.
            foreach (var f in files)
            {
                string content = "";
                // Read errors are swallowed per file, so one bad file does not stop the batch.
                try { content = File.ReadAllText(f, Encoding.GetEncoding("GB2312")); } catch { continue; }
                // Whitespace-only content is skipped like a read failure.
                if (string.IsNullOrWhiteSpace(content)) continue;

                var list = new List<ZuheGongshiTiaoxuan>();
                // Parsing uses a fresh list per file, so the true/false result reflects that file
                // only.
                if (!GetGongshiZuheTiaojian(content, list) || list.Count == 0) continue;

                // Only the first formula in the file is checked.
                var gs = list[0];

                // --- Quick Verification (Last 100 Periods) ---
                // 这里为了性能，只统计最近100期，不再遍历全量数据
                var allData = m_Tx50DataDA1;
                // Reset for each file.
                int rights = 0;
                int maxLian = 0;
                int curLian = 0;
                
                // Only drawn issues are verified (the undrawn ones follow them): n pairs
                int drawn = allData.Count(d => d.m_nValid == 1);
                // At most 100 pairs, limited by the available drawn pairs.
                int n = Math.Min(drawn - 1, 100);
                int start = drawn - 1 - n;
                if (start < 0) start = 0;

                // Predicts row i + 1 from row i.
                for (int i = start; i < drawn - 1; i++)
                {
                     int xy = 0;
                     if (m_AttributeCalculator != null) {
                         for(int j=0; j<gs.m_nCount; j++) 
                             xy += m_AttributeCalculator.GetAttributeValue(i, gs.m_nSort, gs.m_nItem[j]);
                     }
                     
                     // The prediction comes from the value folded by type, turned into a zodiac
                     // id.
                     int pred = XyAttributeCalculator.GetSmartZodiacId(CalculateFormulaValue(i, gs, 0)); // Default to Mode giving Pingte/Zodiac area
                     
                     // The target is the row after the predictor.
                     var target = allData[i+1];
                     // Check Special & Any Ball (Pingma style)
                     bool hit = false;
                     // Special
                     if ( (target.m_nS1 - 1) % 12 + 1 == pred ) hit = true;
                     // Any Ball
                     if (!hit) {
                         foreach(var b in target.m_nLuoQiuData) 
                            if ((b - 1) % 12 + 1 == pred) { hit = true; break; }
                     }
                     
                     // Hits extend the running streak and update the best; a miss resets it.
                     if (hit) {
                         rights++;
                         curLian++;
                         if (curLian > maxLian) maxLian = curLian;
                     } else {
                         curLian = 0;
                     }
                }
                
                // Divides by the number of pairs checked.
                double rate = (double)rights * 100.0 / n;
                // 80% and above counts as excellent and 60% and above as good; only excellent
                // files add to the good total.
                string statusStr = rate >= 80 ? "★优秀" : (rate >= 60 ? "良好" : "一般");
                if (rate >= 80) good++;

                string fileName = Path.GetFileName(f);
                // Names longer than 18 characters are cut to 18 and marked with two dots to keep
                // the table aligned.
                if (fileName.Length > 18) fileName = fileName.Substring(0, 18) + "..";

                // The rate is left-aligned in a 10-character column, and the percent sign follows
                // after the padding.
                sb.AppendLine($"{fileName,-20} | {rate,-10:F1}% | {maxLian,-10} | {statusStr}");
                count++;
            }

            sb.AppendLine("-".PadRight(60, '-'));
            sb.AppendLine($"验证完成。总计: {count}, 优秀: {good}");
            return sb.ToString();
        }

        /// <summary>
        /// Modes 1 to 3 have fixed names; any other value prints as the word for mode followed by
        /// the number.
        /// </summary>
        private string GetModeName(int mode)
        {
            switch(mode) { case 1: return "标准模式"; case 2: return "验证模式"; case 3: return "高级模式"; default: return $"模式{mode}"; }
        }

        /// <summary>
        /// Target types 0 to 7 have fixed names; any other value prints as the word for type
        /// followed by the number.
        /// </summary>
        private string GetTargetTypeName(int targetType)
        {
            switch(targetType) { case 0: return "平特"; case 1: return "平一"; case 2: return "平二"; case 3: return "平三"; case 4: return "平四"; case 5: return "平五"; case 6: return "平六"; case 7: return "特码"; default: return $"类型{targetType}"; }
        }
        /// <summary>
        /// Created on first access of `Instance`; `Lazy&lt;T&gt;` by default lets only one thread
        /// run the factory.
        /// </summary>
        private static readonly Lazy<XyCalculator> _lazy = new(() => new XyCalculator());
        /// <summary>
        /// Every caller of `Instance` shares this one object, including its record list and
        /// selected code.
        /// </summary>
        public static XyCalculator Instance => _lazy.Value;
    }
}
