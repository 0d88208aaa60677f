/*
 * Holds per-period attribute values read from a CSV file, keyed first by a period's position in a
 * display list and then by an attribute ID. InitializeMapping must run first: it turns each
 * display issue string into a numeric ID and records that issue's position. Both CSV loaders drop
 * any row whose issue ID is not in that map. LoadFromCsv chooses a matrix layout or a
 * one-value-per-row layout from the header and merges the values into the existing cache, which
 * GetValue then reads by display index and attribute ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CP_ChartAnalysis.GarravanDialog.Services
{
    public class XyAttributeCache
    {
        private static XyAttributeCache _instance;
        public static XyAttributeCache Instance => _instance ?? (_instance = new XyAttributeCache());

        // Key: DisplayIssues index, Value: Dictionary<AttributeId, Value>
        private Dictionary<int, Dictionary<int, short>> _cache = new Dictionary<int, Dictionary<int, short>>();
        
        // 映射: 大表ID -> DisplayIssues索引
        private Dictionary<int, int> _issueToIndexMap = new Dictionary<int, int>();

        /// <summary>
        /// True once at least one display period has any value; it does not tell whether a
        /// particular attribute was loaded.
        /// </summary>
        public bool IsLoaded => _cache.Count > 0;

        public void InitializeMapping(List<string> displayIssues)
        {
            _issueToIndexMap.Clear();
            for (int i = 0; i < displayIssues.Count; i++)
            {
                // 从期号字符串中提取数字作为大表ID，比如 "20251001"
                if (int.TryParse(new string(displayIssues[i].Where(char.IsDigit).ToArray()), out int id))
                {
                    // Only the digits are kept, so "AB-12-3" becomes 123; if two issues reduce to
                    // the same number, the later position wins.
                    _issueToIndexMap[id] = i;
                }
                else if (int.TryParse(displayIssues[i], out int rawId))
                {
                    _issueToIndexMap[rawId] = i;
                }
            }
            
            // Debug info
            LogHelper.LogInfo($"[XyAttributeCache] 初始化映射表完成，有效条目: {_issueToIndexMap.Count}/{displayIssues.Count}");
        }

        public bool LoadFromCsv(string filePath)
        {
            if (!File.Exists(filePath)) return false;

            // Any exception while reading or parsing is logged and reported as false rather than
            // thrown.
            try
            {
                var lines = File.ReadAllLines(filePath);
                if (lines.Length == 0) return false;

                // Check header row for Matrix style: "Issue,Period,10,30..."
                var headerParts = lines[0].Split(',');
                // A header counts as matrix style only when it has more than three comma-separated
                // columns and contains "Issue"; anything else, including a three-column header, is
                // read as simple rows.
                bool isMatrix = headerParts.Length > 3 && lines[0].Contains("Issue");
                
                return isMatrix ? LoadMatrixCsv(lines) : LoadSimpleCsv(lines);
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[XyAttributeCache] 加载失败: {ex.Message}");
                return false;
            }
        }

        private bool LoadSimpleCsv(string[] lines)
        {
            int loadCount = 0;
            foreach (var line in lines)
            {
                // Blank lines and any line beginning with "Issue" are skipped, so the simple
                // layout works with or without a header row.
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("Issue")) continue;
                
                var parts = line.Split(',');
                if (parts.Length < 3) continue; // Need TargetIssue, AttrId, Value

                // Format: TargetIssue(大表ID), AttributeID, Value
                if (int.TryParse(parts[0], out int targetIssue) &&
                    int.TryParse(parts[1], out int attrId) &&
                    short.TryParse(parts[2], out short value))
                {
                    int displayIndex;
                    // Rows whose issue ID was not mapped are ignored; a repeated issue and
                    // attribute pair overwrites the earlier value.
                    if (_issueToIndexMap.TryGetValue(targetIssue, out displayIndex))
                    {
                        if (!_cache.ContainsKey(displayIndex))
                        {
                            _cache[displayIndex] = new Dictionary<int, short>();
                        }
                        _cache[displayIndex][attrId] = value;
                        loadCount++;
                    }
                }
            }
            LogHelper.LogInfo($"[XyAttributeCache] 已加载 {loadCount} 条属性值记录 (Simple Mode)");
            // False when no row produced a value, even if the file had lines.
            return loadCount > 0;
        }

        private bool LoadMatrixCsv(string[] lines)
        {
            // Header: Issue,Period,10,30,...
            var headerParts = lines[0].Split(',');
            var attrIds = new List<int>();
            
            // Start from index 1; header column i maps to value column i
            for (int i = 1; i < headerParts.Length; i++)
            {
                // Example: header "Issue,Period,10,30" gives attrIds [-1, 10, 30]; the -1 marks
                // the non-numeric Period column so that value positions stay aligned.
                if (int.TryParse(headerParts[i], out int attrId))
                {
                    attrIds.Add(attrId);
                }
                else 
                {
                    // 如果列名不是 10, 30 这样的ID，可能是别的格式，暂不处理
                    attrIds.Add(-1);
                }
            }

            int count = 0;

            for (int i = 1; i < lines.Length; i++)
            {
                var parts = lines[i].Split(',');
                if (parts.Length < 2) continue;

                // First col is Issue ID (大表ID)
                if (int.TryParse(parts[0], out int targetIssue))
                {
                    // Lookup Display Index
                    if (!_issueToIndexMap.TryGetValue(targetIssue, out int displayIndex))
                    {
                        continue;
                    }
                    
                    if (!_cache.ContainsKey(displayIndex))
                    {
                        _cache[displayIndex] = new Dictionary<int, short>();
                    }

                    // Parse values
                    for (int k = 0; k < attrIds.Count; k++)
                    {
                        if (attrIds[k] == -1) continue;
                        // attrIds[k] pairs with parts[k + 1]: with the header above, row
                        // "123,x,5,7" sets attribute 10 to 5 and attribute 30 to 7, and a row
                        // shorter than the header stops early.
                        if (k + 1 >= parts.Length) break;

                        // Empty cells and numbers outside the short range are skipped, which
                        // leaves any earlier value for that attribute in place.
                        if (short.TryParse(parts[k + 1], out short val))
                        {
                            _cache[displayIndex][attrIds[k]] = val;
                            count++;
                        }
                    }
                }
            }
            LogHelper.LogInfo($"[XyAttributeCache] 已加载 {count} 条属性值记录 (Matrix Mode)");
            return count > 0;
        }

        /// <summary>
        /// 获取属性值
        /// </summary>
        /// <param name="periodIndex">当前期数索引 (0到N-1) - 必须是 DisplayIssues 对应的索引</param>
        /// <param name="attributeId">属性ID</param>
        /// <returns>属性值，未找到返回 0</returns>
        public short GetValue(int periodIndex, int attributeId)
        {
            // A stored 0 and a missing entry both return 0, so callers cannot tell them apart.
            if (_cache.ContainsKey(periodIndex) && _cache[periodIndex].ContainsKey(attributeId))
            {
                return _cache[periodIndex][attributeId];
            }
            return 0;
        }
    }
}
