/*
 * Counts how often each zodiac appears in the newest draws of the data provider's table, and lists
 * the zodiacs of a single draw. Each row is reduced to a ZodiacBitmask, taken from its sx1–sx7
 * columns or otherwise from ball columns mapped through the config service. The masks for all rows
 * sit in one array, which EnsureCache rebuilds when the provider's row count or table changes.
 * GetZodiacFrequency reads that array for the 30 newest rows, and the hot and cold lists apply
 * fixed thresholds to its counts, so all frequency work shares the one cache. GetPeriodZodiacs
 * reads the row directly and returns names rather than a mask.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using CP_ChartAnalysis.Business.Interfaces;
using CP_ChartAnalysis.Business.Enums;
using CP_ChartAnalysis.Business.Helpers;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 生肖分析服务 - 负责处理生肖数据的统计和分析
    /// </summary>
    public class ZodiacAnalysisServiceNew : IZodiacAnalysisService
    {
        /// <summary>
        /// Rows are addressed by data-source index, with the newest draw at index 0; the
        /// recent-period loops count forwards from there.
        /// </summary>
        private readonly IZodiacDataProvider _dataProvider;
        /// <summary>
        /// Supplies the zodiac names scanned by the hot and cold lists, and the ball-to-zodiac
        /// lookup used when sx columns give nothing.
        /// </summary>
        private readonly IZodiacConfigService _configService;

        /// <summary>
        /// Frequencies count rows among at most 30, so a zodiac is hot only at 21 or more rows; one
        /// seen in 10 to 20 rows lands in neither list.
        /// </summary>
        private const int HOT_THRESHOLD = 20;   // 热门生肖门槛
        /// <summary>
        /// Cold means 0 to 9 of the checked rows, so with fewer than 10 rows of data, or none,
        /// every zodiac is cold.
        /// </summary>
        private const int COLD_THRESHOLD = 10;  // 冷门生肖门槛
        private const int RECENT_PERIODS = 30;  // 统计最近期数

        // 列式缓存
        private int _cachedRowCount = -1;
        /// <summary>
        /// Together with _cachedRowCount, whose -1 start matches no non-negative row count so the
        /// first call always builds, this reference decides whether the mask array is stale.
        /// </summary>
        private DataTable? _cachedTable;
        /// <summary>
        /// One mask per row, indexed like the data source; rebuilt whenever the row count differs
        /// from _cachedRowCount or the table differs from _cachedTable.
        /// </summary>
        private ZodiacBitmask[] _rowMasks = Array.Empty<ZodiacBitmask>();
        /// <summary>
        /// Serializes rebuilds only; readers take the array reference with Volatile.Read and never
        /// lock.
        /// </summary>
        private readonly object _cacheLock = new object();

        /// <summary>
        /// 构造函数
        /// </summary>
        public ZodiacAnalysisServiceNew(IZodiacDataProvider dataProvider, IZodiacConfigService configService)
        {
            _dataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
            _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        }

        /// <summary>
        /// 获取生肖频率
        /// </summary>
        public int GetZodiacFrequency(string zodiac)
        {
            // Any exception, including one from the provider or the mask cache, is logged and
            // becomes a frequency of 0.
            try
            {
                // 数据有效性检查
                if (string.IsNullOrEmpty(zodiac) || !_dataProvider.IsDataAvailable())
                {
                    return 0;
                }

                int frequency = 0;
                int totalRows = _dataProvider.GetRowCount();
                // With 12 rows, only rows 0 to 11 are read; with no rows the loop does not run and
                // 0 is returned.
                int periodsToCheck = Math.Min(RECENT_PERIODS, totalRows);

                ZodiacBitmask targetMask = ZodiacBitmaskHelper.GetMask(zodiac);
                // A name the helper maps to no bit could match nothing, so the scan is skipped.
                if (targetMask == ZodiacBitmask.None) return 0;

                // 遍历最近几期的数据
                for (int i = 0; i < periodsToCheck; i++)
                {
                    // i = 0 is the newest draw, so with 100 rows and 30 periods rows 0 to 29 are
                    // read.
                    int rowIndex = i;
                    if (rowIndex >= 0)
                    {
                        ZodiacBitmask mask = GetPeriodZodiacMask(rowIndex);
                        // A row counts once however many of its balls carry the zodiac, so a row
                        // where three balls map to the target still adds 1.
                        if ((mask & targetMask) != ZodiacBitmask.None)
                        {
                            frequency++;
                        }
                    }
                }

                return frequency;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"【ZodiacAnalysisService】获取生肖频率时发生异常: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// 获取热门生肖
        /// </summary>
        public List<string> GetHotZodiacs()
        {
            var hotZodiacs = new List<string>();

            // Each name costs one GetZodiacFrequency call over up to 30 cached masks; the cache is
            // rebuilt only when the provider's data changed.
            foreach (var zodiac in _configService.GetAllZodiacs())
            {
                int frequency = GetZodiacFrequency(zodiac);
                if (frequency > HOT_THRESHOLD)
                {
                    hotZodiacs.Add(zodiac);
                }
            }

            return hotZodiacs;
        }

        /// <summary>
        /// 获取冷门生肖
        /// </summary>
        public List<string> GetColdZodiacs()
        {
            var coldZodiacs = new List<string>();

            // Same scan as the hot list with the opposite test; since hot needs more than 20 and
            // cold fewer than 10, no zodiac is in both lists.
            foreach (var zodiac in _configService.GetAllZodiacs())
            {
                int frequency = GetZodiacFrequency(zodiac);
                if (frequency < COLD_THRESHOLD)
                {
                    coldZodiacs.Add(zodiac);
                }
            }

            return coldZodiacs;
        }

        /// <summary>
        /// 从号码获取生肖
        /// </summary>
        public string GetZodiacFromBallNumber(string ballNumber)
        {
            // Empty input returns before the config service is called; for any other input, the
            // service's result is passed through unchanged.
            if (string.IsNullOrEmpty(ballNumber))
            {
                return string.Empty;
            }

            return _configService.GetZodiacForBall(ballNumber);
        }

        /// <summary>
        /// 获取所有可能的生肖
        /// </summary>
        public List<string> GetAllPossibleZodiacs()
        {
            return _configService.GetAllZodiacs();
        }

        /// <summary>
        /// 检查生肖是否连续出现
        /// </summary>
        public bool IsZodiacConsecutive(string zodiac, int currentRowIndex)
        {
            try
            {
                // Row 0 has no row at index -1 to compare with, so it is rejected along with
                // missing data and empty names.
                if (string.IsNullOrEmpty(zodiac) || currentRowIndex <= 0 || !_dataProvider.IsDataAvailable())
                {
                    return false;
                }

                ZodiacBitmask targetMask = ZodiacBitmaskHelper.GetMask(zodiac);

                // 当前期的生肖掩码必须包含所求生肖
                var currMask = GetPeriodZodiacMask(currentRowIndex);
                // Both masks come from the cache, and an index past the end yields
                // ZodiacBitmask.None.
                if (!currMask.ContainsZodiac(targetMask)) return false;

                // 检查前一期的掩码是否包含该生肖
                var prevMask = GetPeriodZodiacMask(currentRowIndex - 1);
                // The neighbour compared is currentRowIndex - 1, which under newest-first indexing
                // is the next newer draw.
                return prevMask.ContainsZodiac(targetMask);
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"【ZodiacAnalysisService】检查生肖连续出现时发生异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 获取一期数据的7个生肖列表
        /// </summary>
        public List<string> GetPeriodZodiacs(int dataSourceRowIndex)
        {
            // Each early exit returns this empty list, so callers get an empty list, never null,
            // for missing data, bad indexes or a missing row.
            var zodiacs = new List<string>();

            if (!_dataProvider.IsDataAvailable())
            {
                return zodiacs;
            }

            int totalRows = _dataProvider.GetRowCount();
            if (dataSourceRowIndex < 0 || dataSourceRowIndex >= totalRows)
            {
                return zodiacs;
            }

            DataRow row = _dataProvider.GetRow(dataSourceRowIndex);
            if (row == null) return zodiacs;

            DataTable mainData = _dataProvider.GetMainData();
            if (mainData == null) return zodiacs;

            // 优先判断: 如果存在sx1-sx7专用生肖列
            if (mainData.Columns.Contains("sx1"))
            {
                // The sx columns are read only when sx1 exists, and the others only where present.
                for (int i = 1; i <= 7; i++)
                {
                    string columnName = "sx" + i.ToString();
                    if (mainData.Columns.Contains(columnName))
                    {
                        object val = row[columnName];
                        string zodiac = val?.ToString();
                        if (!string.IsNullOrEmpty(zodiac))
                        {
                            zodiacs.Add(zodiac);
                        }
                    }
                }
            }

            // 如果没有找到足够的生肖列，尝试从球号转换
            if (zodiacs.Count < 7)
            {
                // Fewer than seven non-empty sx values discards what was found and rebuilds from
                // the ball columns, so a row with six sx values comes out of the ball mapping; the
                // mask calculation below keeps sx values whenever any is present.
                if (zodiacs.Count > 0) zodiacs.Clear();

                // Ball columns are taken by position 3 to 9, the fourth to tenth columns, and a
                // shorter row stops early. DBNull, empty or unmapped cells are skipped, so the
                // result can hold fewer than seven names.
                for (int i = 3; i <= 9 && i < row.ItemArray.Length; i++)
                {
                    if (!DBNull.Value.Equals(row[i]))
                    {
                       string ballNumber = row[i]?.ToString() ?? string.Empty;
                       if (!string.IsNullOrEmpty(ballNumber))
                       {
                            string zodiac = _configService.GetZodiacForBall(ballNumber);
                            if (!string.IsNullOrEmpty(zodiac))
                            {
                                // Names are appended without deduplication, so two balls of the
                                // same zodiac give that name twice.
                                zodiacs.Add(zodiac);
                            }
                       }
                    }
                }
            }
            
            return zodiacs;
        }

        /// <summary>
        /// Builds one mask per row after a change, checking once outside the lock and again inside
        /// it, so concurrent callers build only once.
        /// </summary>
        private void EnsureCache()
        {
            if (!_dataProvider.IsDataAvailable()) return;

            int currentCount = _dataProvider.GetRowCount();
            // Change is detected by row count and table reference; rows edited in place without a
            // count change keep their old masks.
            if (currentCount == _cachedRowCount && _dataProvider.GetMainData() == _cachedTable) return;

            lock (_cacheLock)
            {
                // Values are re-read under the lock because another thread may have finished a
                // rebuild while this one waited.
                currentCount = _dataProvider.GetRowCount();
                var currentTable = _dataProvider.GetMainData();
                if (currentCount == _cachedRowCount && currentTable == _cachedTable) return;

                // A count of 0 gives an empty array, so every later lookup falls outside it and
                // returns None.
                var masks = new ZodiacBitmask[currentCount];
                for (int i = 0; i < currentCount; i++)
                {
                    // Each entry costs one provider row read through CalculatePeriodZodiacMask, so
                    // rebuilding N rows makes N reads.
                    masks[i] = CalculatePeriodZodiacMask(i);
                }
                // The array is filled completely before it is published, so a reader never sees a
                // half-filled array.
                Volatile.Write(ref _rowMasks, masks);
                _cachedRowCount = currentCount;
                _cachedTable = currentTable;
                
                LogHelper.LogInfo($"【ZodiacAnalysisService】列式缓存重载完成: 行数 = {currentCount}");
            }
        }

        public ZodiacBitmask GetPeriodZodiacMask(int dataSourceRowIndex)
        {
            EnsureCache();
            // The reference is read once into a local, so the bounds check and the indexing use
            // the same array even if a rebuild swaps it meanwhile.
            var masks = Volatile.Read(ref _rowMasks);
            // Negative or too-large indexes give None instead of an exception.
            if (dataSourceRowIndex < 0 || dataSourceRowIndex >= masks.Length)
            {
                return ZodiacBitmask.None;
            }
            return masks[dataSourceRowIndex];
        }

        /// <summary>
        /// Computes one row's mask by OR-ing the bit of every zodiac found. It repeats the provider
        /// checks because EnsureCache calls it for each row.
        /// </summary>
        private ZodiacBitmask CalculatePeriodZodiacMask(int dataSourceRowIndex)
        {
            ZodiacBitmask mask = ZodiacBitmask.None;

            if (!_dataProvider.IsDataAvailable()) return mask;

            int totalRows = _dataProvider.GetRowCount();
            if (dataSourceRowIndex < 0 || dataSourceRowIndex >= totalRows) return mask;

            DataRow row = _dataProvider.GetRow(dataSourceRowIndex);
            if (row == null) return mask;

            DataTable mainData = _dataProvider.GetMainData();
            if (mainData == null) return mask;

            bool foundSx = false;
            if (mainData.Columns.Contains("sx1"))
            {
                for (int i = 1; i <= 7; i++)
                {
                    string columnName = "sx" + i.ToString();
                    if (mainData.Columns.Contains(columnName))
                    {
                        object val = row[columnName];
                        string zodiac = val?.ToString();
                        if (!string.IsNullOrEmpty(zodiac))
                        {
                            // OR-ing merges duplicates, so sx1 and sx2 holding the same name set a
                            // single bit.
                            mask |= ZodiacBitmaskHelper.GetMask(zodiac);
                            foundSx = true;
                        }
                    }
                }
            }

            // The ball columns are used only when no sx column gave a non-empty value, even if
            // just one of the seven did.
            if (!foundSx)
            {
                for (int i = 3; i <= 9 && i < row.ItemArray.Length; i++)
                {
                    if (!DBNull.Value.Equals(row[i]))
                    {
                       string ballNumber = row[i]?.ToString() ?? string.Empty;
                       if (!string.IsNullOrEmpty(ballNumber))
                       {
                            string zodiac = _configService.GetZodiacForBall(ballNumber);
                            if (!string.IsNullOrEmpty(zodiac))
                            {
                                // Unmapped balls add no bit, so a row with none mapped stays None
                                // and never counts toward a frequency.
                                mask |= ZodiacBitmaskHelper.GetMask(zodiac);
                            }
                       }
                    }
                }
            }

            return mask;
        }
    }
}
