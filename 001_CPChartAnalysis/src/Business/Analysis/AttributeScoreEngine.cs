/*
 * Scores a sequence of path nodes by how related each node's zodiac and five-element strings are
 * to the next node's. CalculateAttributeScore walks adjacent pairs twice, first against the zodiac
 * trine and sextile tables and then comparing element strings, summing fixed points as it goes.
 * GetFiveElements looks numbers up in the static element table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Business.Analysis
{
    public class AttributeScoreEngine
    {
        /// <summary>
        /// Covers each number from 1 to 49 exactly once, so GetFiveElements returns 未知 only for
        /// numbers outside that range.
        /// </summary>
        private static readonly Dictionary<int, string> _fiveElementsMap = new Dictionary<int, string>
        {
            { 1, "金" }, { 2, "金" }, { 15, "金" }, { 16, "金" }, { 23, "金" }, { 24, "金" }, { 31, "金" }, { 32, "金" }, { 45, "金" }, { 46, "金" },
            { 5, "木" }, { 6, "木" }, { 13, "木" }, { 14, "木" }, { 21, "木" }, { 22, "木" }, { 35, "木" }, { 36, "木" }, { 43, "木" }, { 44, "木" },
            { 11, "水" }, { 12, "水" }, { 19, "水" }, { 20, "水" }, { 33, "水" }, { 34, "水" }, { 41, "水" }, { 42, "水" }, { 49, "水" },
            { 3, "火" }, { 4, "火" }, { 9, "火" }, { 10, "火" }, { 17, "火" }, { 18, "火" }, { 25, "火" }, { 26, "火" }, { 39, "火" }, { 40, "火" }, { 47, "火" }, { 48, "火" },
            { 7, "土" }, { 8, "土" }, { 27, "土" }, { 28, "土" }, { 29, "土" }, { 30, "土" }, { 37, "土" }, { 38, "土" }
        };

        /// <summary>
        /// Symmetric: each sign lists the other two members of its group, so the lookup gives the
        /// same answer in either pair order.
        /// </summary>
        private static readonly Dictionary<string, List<string>> _zodiacTrines = new Dictionary<string, List<string>>
        {
            { "鼠", new List<string> { "龙", "猴" } },  // 【水局三合】申子辰
            { "龙", new List<string> { "鼠", "猴" } },  // 【水局三合】申子辰
            { "猴", new List<string> { "鼠", "龙" } },  // 【水局三合】申子辰
            { "牛", new List<string> { "蛇", "鸡" } },  // 【金局三合】巳酉丑
            { "蛇", new List<string> { "牛", "鸡" } },  // 【金局三合】巳酉丑
            { "鸡", new List<string> { "牛", "蛇" } },  // 【金局三合】巳酉丑
            { "虎", new List<string> { "马", "狗" } },  // 【火局三合】寅午戌
            { "马", new List<string> { "虎", "狗" } },  // 【火局三合】寅午戌
            { "狗", new List<string> { "虎", "马" } },  // 【火局三合】寅午戌
            { "兔", new List<string> { "羊", "猪" } },  // 【木局三合】亥卯未
            { "羊", new List<string> { "兔", "猪" } },  // 【木局三合】亥卯未
            { "猪", new List<string> { "兔", "羊" } }   // 【木局三合】亥卯未
        };

        /// <summary>
        /// One partner per sign, stored in both directions.
        /// </summary>
        private static readonly Dictionary<string, string> _zodiacSextiles = new Dictionary<string, string>
        {
            { "鼠", "牛" }, { "牛", "鼠" },
            { "虎", "猪" }, { "猪", "虎" },
            { "兔", "狗" }, { "狗", "兔" },
            { "龙", "鸡" }, { "鸡", "龙" },
            { "蛇", "猴" }, { "猴", "蛇" },
            { "马", "羊" }, { "羊", "马" }
        };

        public string GetFiveElements(int number)
        {
            if (!_fiveElementsMap.ContainsKey(number))
            {
                return "未知";
            }
            return _fiveElementsMap[number];
        }

        public string GetZodiac(int number)
        {
            return "";
        }

        /// <summary>
        /// Returns 0 for null or fewer than two nodes, and a pair with a null or empty string on
        /// either side adds nothing. The checks run in the order same sign, trine, sextile, so each
        /// pair scores at most once in this pass. Example: zodiacs 鼠, 龙, 鸡 with elements 金, 金, 水
        /// give 1.5 for 鼠-龙 (trine), 1.8 for 龙-鸡 (sextile) and 1.0 for the matching 金 pair, a total
        /// of 4.3.
        /// </summary>
        public double CalculateAttributeScore(List<PathNode> nodes)
        {
            if (nodes == null || nodes.Count < 2)
                return 0.0;

            double score = 0.0;
            int zodiacMatches = 0;

            for (int i = 0; i < nodes.Count - 1; i++)
            {
                string node1Zodiac = nodes[i].Zodiac;
                string node2Zodiac = nodes[i + 1].Zodiac;

                if (!string.IsNullOrEmpty(node1Zodiac) && !string.IsNullOrEmpty(node2Zodiac))
                {
                    if (node1Zodiac == node2Zodiac)
                    {
                        score += 2.0;
                        zodiacMatches++;
                    }
                    else if (_zodiacTrines.ContainsKey(node1Zodiac) && 
                             _zodiacTrines[node1Zodiac].Contains(node2Zodiac))
                    {
                        score += 1.5;
                    }
                    else if (_zodiacSextiles.ContainsKey(node1Zodiac) &&
                             _zodiacSextiles[node1Zodiac] == node2Zodiac)
                    {
                        score += 1.8;
                    }
                }
            }

            // Element points are independent of the zodiac pass, so one adjacent pair can add up
            // to 3.0 when both of its strings match.
            for (int i = 0; i < nodes.Count - 1; i++)
            {
                string node1FiveElements = nodes[i].FiveElements;
                string node2FiveElements = nodes[i + 1].FiveElements;

                if (!string.IsNullOrEmpty(node1FiveElements) && 
                    !string.IsNullOrEmpty(node2FiveElements))
                {
                    if (node1FiveElements == node2FiveElements)
                    {
                        score += 1.0;
                    }
                }
            }

            return score;
        }
    }
}
