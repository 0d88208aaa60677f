/*
 * Holds one DataTable of draw rows for the rest of the program, with string columns for the
 * display issue, date, issue, seven balls and seven zodiac fields, keyed on the display issue.
 * Rows can be added one at a time once the table is initialized. A whole table built elsewhere
 * from CloneStructure can instead replace the current one through UpdateMainData, which swaps the
 * reference under a lock. SnapshotRecentZodiacRows takes the same lock and copies zodiac text out
 * of the first rows into new lists, so users of the snapshot never iterate the live table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CP_ChartAnalysis.Data
{
    public class DataContainer : CP_ChartAnalysis.Data.Interfaces.IDataContainer
    {
        /// <summary>
        /// Reassigned as a whole by InitializeDataTable and UpdateMainData. A caller that kept an
        /// earlier MainData reference goes on reading the earlier table.
        /// </summary>
        private System.Data.DataTable? _mainData;
        public System.Data.DataTable? MainData => _mainData;
        public int RowCount => _mainData?.Rows.Count ?? 0;
        /// <summary>
        /// A table with zero columns counts as uninitialized, and NewRow and AddRow both throw in
        /// that state.
        /// </summary>
        public bool IsInitialized => _mainData != null && _mainData.Columns.Count > 0;

        /// <summary>
        /// Static, so the log throttle in UpdateMainData is shared by every container instance.
        /// </summary>
        private static System.DateTime _lastSwapLogUtc = System.DateTime.MinValue;
        private static int _lastLoggedRowCount = -1;

        /// <summary>
        /// 构造函数 - 初始化数据表
        /// </summary>
        public DataContainer()
        {
            InitializeDataTable();
        }

        /// <summary>
        /// 【第1步】- 初始化DataTable表格和所有必要的列
        /// </summary>
        public void InitializeDataTable()
        {
            try
            {
                _mainData = new System.Data.DataTable("LotteryData");

                // 【1.1】- 添加显示期号列（用于UI显示）
                _mainData.Columns.Add("displayissue", typeof(string)); // 统一显示期号

                // 【Original Columns】
                _mainData.Columns.Add("日期", typeof(string));
                _mainData.Columns.Add("期数", typeof(string));
                _mainData.Columns.Add("一", typeof(string));
                _mainData.Columns.Add("二", typeof(string));
                _mainData.Columns.Add("三", typeof(string));
                _mainData.Columns.Add("四", typeof(string));
                _mainData.Columns.Add("五", typeof(string));
                _mainData.Columns.Add("六", typeof(string));
                _mainData.Columns.Add("特", typeof(string));
                _mainData.Columns.Add("sx1", typeof(string)); // 生肖1
                _mainData.Columns.Add("sx2", typeof(string)); // 生肖2
                _mainData.Columns.Add("sx3", typeof(string)); // 生肖3
                _mainData.Columns.Add("sx4", typeof(string)); // 生肖4
                _mainData.Columns.Add("sx5", typeof(string)); // 生肖5
                _mainData.Columns.Add("sx6", typeof(string)); // 生肖6
                _mainData.Columns.Add("sx7", typeof(string)); // 特别号生肖

                // 设置主键 - 使用display_issue支持所有彩种
                _mainData.PrimaryKey = new System.Data.DataColumn[] { _mainData.Columns["displayissue"]! };

                // 设置排序规则 - 按display_issue升序显示
                _mainData.DefaultView.Sort = "displayissue ASC";

                LogHelper.LogInfo("【DataContainer】- 数据表格已成功初始化，包含17个列");
            }
            catch (System.Exception ex)
            {
                LogHelper.LogException(ex, "【DataContainer】- 初始化数据表失败");
                // Rethrown after logging so the constructor or caller sees the failure instead of
                // continuing silently.
                throw;
            }
        }

        /// <summary>
        /// 【第4步】- 清空数据表中的所有数据
        /// </summary>
        public void Clear()
        {
            try
            {
                if (_mainData != null)
                {
                    int oldRowCount = _mainData.Rows.Count;
                    // DataTable.Clear removes rows but keeps the columns, key and sort, so
                    // IsInitialized stays true afterwards.
                    _mainData.Clear();
                    LogHelper.LogInfo($"【DataContainer】- 已清空 {oldRowCount} 行数据");
                }
            }
            catch (System.Exception ex)
            {
                LogHelper.LogException(ex, "【DataContainer】- 清空数据失败");
                throw;
            }
        }

        /// <summary>
        /// 【第5步】- 创建新的数据行
        /// </summary>
        public System.Data.DataRow NewRow()
        {
            if (!IsInitialized)
            {
                throw new System.InvalidOperationException("数据表未初始化");
            }
            // The returned row has the table's schema but is not part of the table until AddRow is
            // called with it.
            return _mainData!.NewRow();
        }

        /// <summary>
        /// 【第5步】- 将行添加到数据表
        /// </summary>
        public void AddRow(System.Data.DataRow row)
        {
            if (!IsInitialized)
            {
                throw new System.InvalidOperationException("数据表未初始化");
            }
            _mainData!.Rows.Add(row);
        }

        /// <summary>
        /// 获取数据表的结构副本（不包含数据）
        /// </summary>
        public System.Data.DataTable CloneStructure()
        {
            // Clone copies columns and primary key without any rows. A missing table is built
            // first, so callers always get the full schema.
            if (_mainData == null) InitializeDataTable();
            return _mainData!.Clone();
        }

        /// <summary>
        /// 高性能数据更新：直接替换引用（零拷贝）
        /// </summary>
        public void UpdateMainData(System.Data.DataTable newData)
        {
            // A null table is ignored and the current data stays in place.
            if (newData == null) return;

            int count = newData.Rows.Count;
            
            // 直接引用交换（零拷贝）
            lock (this) 
            {
                // Swapping under the lock that SnapshotRecentZodiacRows holds means a swap waits
                // until a snapshot finishes reading the previous table.
                _mainData = newData;
            }
            
            var now = System.DateTime.UtcNow;
            // Logs only when the row count changes or more than three seconds have passed.
            // Repeated swaps of 120 rows within three seconds write one log line.
            if (count != _lastLoggedRowCount || now - _lastSwapLogUtc > System.TimeSpan.FromSeconds(3))
            {
                _lastLoggedRowCount = count;
                _lastSwapLogUtc = now;
                LogHelper.LogInfo($"【DataContainer】- 已通过引用交换更新数据，当前行数: {count}");
            }
        }

        /// <summary>
        /// 高性能并发读取封装：复制当前MainData中`sx1` ~ `sx7`的生肖信息到新的一组集合中，以便于分析
        /// - 优点：UI继续随时读取原有的MainData而不发生冲突，分析模块读取此独立的不带锁副本
        /// - 对于Interface扩展暴露
        /// </summary>
        public IReadOnlyList<IReadOnlyList<string>> SnapshotRecentZodiacRows(int maxIssues)
        {
            // Non-positive requests become 50 and large ones are capped at 500, so 0 gives 50 and
            // 800 gives 500.
            maxIssues = maxIssues <= 0 ? 50 : Math.Min(maxIssues, 500);

            lock (this)
            {
                var table = _mainData;
                if (table == null || table.Rows.Count == 0)
                {
                    return Array.Empty<IReadOnlyList<string>>();
                }

                // Takes the smaller of the request and the table size, so 500 requested from a
                // 30-row table copies 30 rows.
                int rowCount = Math.Min(maxIssues, table.Rows.Count);
                var result = new List<IReadOnlyList<string>>(rowCount);

                // 从前往后读取（第0行为最新一期），取得一个近期的截面快照
                for (int i = 0; i < rowCount; i++)
                {
                    // Index 0 of the result is the first row, the newest draw. DefaultView
                    // sorting is not applied here.
                    var row = table.Rows[i];

                    // 7个column: sx1 ... sx7
                    var rowSx = new List<string>(7);
                    for (int k = 1; k <= 7; k++)
                    {
                        string colName = "sx" + k.ToString();
                        // Missing columns, DBNull and blank values are skipped. An inner list can
                        // therefore hold fewer than seven names, and its positions need not line
                        // up with sx1 to sx7.
                        if (table.Columns.Contains(colName) && row[colName] != DBNull.Value)
                        {
                            string sxVal = row[colName]?.ToString()?.Trim();
                            if (!string.IsNullOrEmpty(sxVal))
                            {
                                rowSx.Add(sxVal);
                            }
                        }
                    }
                    // An empty inner list is still added, so the result keeps exactly one entry
                    // per copied row.
                    result.Add(rowSx);
                }

                return result;
            }
        }
    }
}
