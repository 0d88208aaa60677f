/*
 * Turns a free-text filter condition string into a list of ZuheGongshiTiaoxuan selection rules.
 * ParseConditionString normalises the text and cuts it into single conditions.
 * ParseSingleCondition splits each condition into key, operator and integer value. MapKeyToType
 * and MapOperatorToMode then turn the key and operator into the numeric m_nTiaoxuanType and
 * m_nDuibiMode codes. Conditions that cannot be read are dropped without any report, so the list
 * can be shorter than the input.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CP_ChartAnalysis.GarravanDialog.Models;

namespace CP_ChartAnalysis.GarravanDialog.Business
{
    /// <summary>
    /// Garravan 选段规则解析器 (XyFilter Enhanced Parser)
    /// 将文本格式的过滤条件解析为选段规则。
    /// 支持的语法示例:
    /// 1. 断连: 当前连对=0 且 历史连对=3 (或者 "连对=0 AND 历史连对=3")
    /// 2. 准确率: 准确率=50
    /// </summary>
    public static class XyFilterParser
    {
        /// <summary>
        /// Returns an empty list for null or blank input. Otherwise it returns one rule per
        /// readable condition, in input order. For example, "准确率=50" alone yields one rule with
        /// m_nTiaoxuanType 7, m_nDuibiMode 1 and m_nData 50.
        /// </summary>
        public static List<ZuheGongshiTiaoxuan> ParseConditionString(string input)
        {
            List<ZuheGongshiTiaoxuan> results = new List<ZuheGongshiTiaoxuan>();
            if (string.IsNullOrWhiteSpace(input))
            {
                return results;
            }

            // 使用支持的关键字或空格/分号/逗号分发进行词法切断
            string[] parts = Regex.Replace(input, @"\s*(>=|<=|<>|=|>|<)\s*", "$1")
                                  .Replace("且", ";")
                                  .Replace("AND", ";")
                                  .Replace("and", ";")
                                  .Replace(" ", ";")
                                  .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);

            // Spaces around operators were removed before spaces became separators, so "连对 = 0"
            // stays one piece, "连对=0". With the opposite order it would split into "连对", "=" and
            // "0", and none of these parses. Pieces are also cut at 且, AND, and, ';' and ','.
            foreach (var part in parts)
            {
                if (string.IsNullOrWhiteSpace(part))
                {
                    continue;
                }

                // The trimmed piece goes to ParseSingleCondition. A null result (bad syntax,
                // unknown key or non-integer value) is skipped silently.
                var item = ParseSingleCondition(part.Trim());
                if (item != null)
                {
                    results.Add(item);
                }
            }

            return results;
        }

        /// <summary>
        /// The lazy key group lets the regex stop at the first operator, and the alternation lists
        /// two-character operators first. So "准确率&gt;=50" gives key "准确率", operator "&gt;=" and
        /// value "50", rather than "&gt;" with value "=50".
        /// </summary>
        private static ZuheGongshiTiaoxuan? ParseSingleCondition(string text)
        {
            // 捕获过滤类型、操作符及数值
            var match = Regex.Match(text, @"^(.*?)(>=|<=|<>|=|>|<)(.*?)$");
            if (!match.Success)
            {
                return null;
            }

            string key = match.Groups[1].Value.Trim();
            string opStr = match.Groups[2].Value.Trim();
            string valStr = match.Groups[3].Value.Trim();

            // An empty key or value, as in "=5" or "连对=", rejects the condition.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(valStr))
            {
                return null;
            }

            // The value must be a whole number, so "50%" or "3.5" fails TryParse and the condition
            // is dropped.
            if (!int.TryParse(valStr, out int valInt))
            {
                return null;
            }

            int tType = MapKeyToType(key);
            if (tType == -1)
            {
                return null;
            }

            // No validity check is needed here, because MapOperatorToMode has no failure value.
            int mode = MapOperatorToMode(opStr);

            var result = new ZuheGongshiTiaoxuan()
            {
                m_nTiaoxuanType = tType,
                m_nDuibiMode = mode,
                m_nData = valInt
            };

            return result;
        }

        /// <summary>
        /// 将文本使用的特有/缩略语转化为过滤类型编号
        /// </summary>
        private static int MapKeyToType(string key)
        {
            // Lowercasing makes the English keywords case-insensitive and leaves Chinese text
            // unchanged. Checks run in order and the first hit wins. The bare "连对" and "连错" keys
            // are compared with == rather than Contains, and the history checks run first, so
            // longer keys such as "历史连对" still map to 3 and 4.
            key = key.ToLower();

            // 总计统计类
            if (key.Contains("总对") || key.Contains("totalright") || key.Contains("命中数"))
            {
                return 1;
            }
            if (key.Contains("总错") || key.Contains("totalerror"))
            {
                return 2;
            }

            // 历史极值类
            if (key.Contains("历史连对") || key.Contains("最多连对") || key.Contains("maxright") || key.Contains("maxlianright"))
            {
                return 3;
            }
            if (key.Contains("历史连错") || key.Contains("最多连错") || key.Contains("maxerror") || key.Contains("maxlianerror"))
            {
                return 4;
            }

            // 末尾活动类
            if (key == "连对" || key.Contains("当前连对") || key.Contains("最后连对") || key.Contains("curright"))
            {
                return 5;
            }
            if (key == "连错" || key.Contains("当前连错") || key.Contains("最后连错") || key.Contains("curerror"))
            {
                return 6;
            }

            // 百分比宏观类
            if (key.Contains("准确率") || key.Contains("命中率") || key.Contains("rate") || key.Contains("percent"))
            {
                return 7;
            }

            // -1 marks an unknown key, and ParseSingleCondition then drops the condition.
            return -1;
        }

        /// <summary>
        /// 将标准运算符转化为引擎所需的 1~6 模式数字
        /// </summary>
        private static int MapOperatorToMode(string op)
        {
            // Only the six operators the regex can capture reach this switch. The default treats
            // any other string as equality (1).
            switch (op)
            {
                case "=": return 1; // Equal
                case ">": return 2; // GreaterThan
                case "<": return 3; // LessThan
                case "<>": return 4; // NotEqual
                case ">=": return 5; // GreaterThanOrEqual
                case "<=": return 6; // LessThanOrEqual
                default: return 1;
            }
        }
    }
}
