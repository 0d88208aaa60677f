/*
 * Loads selection formulas from text files into ZuheGongshiTiaoxuan objects and formats them back
 * to text. ParseFromTextFile reads a GB2312 text file line by line through ParseFormulaLine.
 * ParseFormulaLine resolves a bracketed type prefix via s_TypeMapping and attribute names via
 * XyAttributeNameRegistry. ParseFromTextFile also keeps a binary ".cache" file beside the source,
 * so an unchanged file skips parsing. The static s_WarnedAttributes set is shared by all calls, so
 * each unknown attribute name is logged once per process. ReadFromBinaryFile separately reads
 * fixed-size GongShiT records by marshalling raw bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using CP_ChartAnalysis.GarravanDialog.Models;

namespace CP_ChartAnalysis.GarravanDialog.Business
{
    /// <summary>
    /// 组合公式解析器
    /// 支持多种格式的公式转换
    /// </summary>
    public class XyFormulaParser
    {
        // 已合并的属性警告
        private static readonly HashSet<string> s_WarnedAttributes = new();

        /// <summary>
        /// 从同一个文本文件解析公式列表 (带高速 .cache 二进制缓存机制)
        /// </summary>
        public static List<ZuheGongshiTiaoxuan> ParseFromTextFile(string filePath)
        {
            // A missing source file yields an empty list and the cache is not touched.
            List<ZuheGongshiTiaoxuan> results = new List<ZuheGongshiTiaoxuan>();
            if (!File.Exists(filePath)) return results;

            // The cache path is the source path plus ".cache"; for example, "a.txt" becomes
            // "a.txt.cache".
            string cachePath = filePath + ".cache";
            var sourceInfo = new FileInfo(filePath);
            var cacheInfo = new FileInfo(cachePath);

            // 尝试加载极速缓存 (只要源文件不比缓存新，就直接加载缓存)
            if (cacheInfo.Exists && cacheInfo.LastWriteTimeUtc >= sourceInfo.LastWriteTimeUtc)
            {
                // A cache at least as new as the source, by UTC write time, is used. Touching the
                // source makes it stale and forces a reparse.
                try
                {
                    using (var fs = new FileStream(cachePath, FileMode.Open, FileAccess.Read))
                    using (var reader = new BinaryReader(fs))
                    {
                        // The cache layout is the signature string, an Int32 record count, then
                        // per record m_nCount, m_nCanshu, m_nSort and m_nType as Int32 each,
                        // followed by 36 Int16 item ids. The writer below must match this field
                        // for field. A different signature skips the cache hit and falls through
                        // to parsing, which rewrites the file.
                        string sig = reader.ReadString(); // Read signature
                        if (sig == "XY_CACHE_V1")
                        {
                            int count = reader.ReadInt32();
                            for (int i = 0; i < count; i++)
                            {
                                var item = new ZuheGongshiTiaoxuan();
                                item.m_nCount = (sbyte)reader.ReadInt32();
                                item.m_nCanshu = (short)reader.ReadInt32();
                                item.m_nSort = (sbyte)reader.ReadInt32();
                                item.m_nType = (short)reader.ReadInt32();
                                item.m_nItem = new short[36];
                                for (int j = 0; j < 36; j++)
                                {
                                    item.m_nItem[j] = reader.ReadInt16();
                                }
                                results.Add(item);
                            }
                            return results; // Cache hit
                        }
                    }
                }
                catch { results.Clear(); /* Ignore cache read errors and fallback to text parse */ }
            }

            // Fallback: 解析原始文本并构建缓存
            try
            {
                // If the encoding cannot be obtained or the file cannot be read, the outer catch
                // returns what was collected so far. That is empty when the failure comes before
                // the loop.
                var encoding = Encoding.GetEncoding("GB2312");
                var lines = File.ReadAllLines(filePath, encoding);
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // Each line is trimmed and parsed on its own. Lines that ParseFormulaLine
                    // rejects (comments, unknown type, no items) are skipped.
                    var formula = ParseFormulaLine(line.Trim());
                    if (formula != null)
                    {
                        results.Add(formula);
                    }
                }

                // 构建缓存
                try
                {
                    // FileMode.Create overwrites any stale cache. A failed write is ignored and
                    // the parsed results are still returned, so the next call parses the text
                    // again.
                    using (var fs = new FileStream(cachePath, FileMode.Create, FileAccess.Write))
                    using (var writer = new BinaryWriter(fs))
                    {
                        writer.Write("XY_CACHE_V1");
                        writer.Write(results.Count);
                        foreach (var item in results)
                        {
                            // Each field is widened to Int32 to match the reader's ReadInt32
                            // calls. The casts on read narrow the values back.
                            writer.Write((int)item.m_nCount);
                            writer.Write((int)item.m_nCanshu);
                            writer.Write((int)item.m_nSort);
                            writer.Write((int)item.m_nType);
                            // All 36 slots are written, including the zero-filled unused ones, so
                            // every record has the same size and the reader can use a fixed loop.
                            for (int j = 0; j < 36; j++)
                            {
                                writer.Write(item.m_nItem[j]);
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
            catch (Exception) { }

            return results;
        }

        // 公式类型名称到类型编号的映射
        private static readonly Dictionary<string, int> s_TypeMapping = new Dictionary<string, int>
        {
            { "肖位类", 0 },
            { "生肖类", 1 },
            { "波色类", 2 },
            { "尾数类", 3 },
            { "单双类", 4 },
            { "大小类", 5 },
            { "合数类", 6 },
            { "头数类", 7 },
            { "段类", 8 },
            { "五行类", 9 },
            { "家野类", 10 },
            { "天地类", 11 },
            { "前后类", 12 },
            { "阴阳类", 13 },
            { "半波类", 14 },
            { "球号类", 15 },
            { "总和类", 16 },
            { "合尾类", 17 },
            { "平肖类", 18 },
            { "平码类", 19 }
        };

        /// <summary>
        /// 解析单行公式文本
        /// 格式示例: [D肖位类]项+项=结果
        /// 支持悬空逗号后缀（例如 =酉,），自动清理尾部分隔符
        /// </summary>
        public static ZuheGongshiTiaoxuan ParseFormulaLine(string line)
        {
            // Returns null for blank, "//" or "#" lines, an unresolved type, no recognised items,
            // or any exception.
            try
            {
                line = line.Trim();
                if (string.IsNullOrEmpty(line) || line.StartsWith("//") || line.StartsWith("#")) return null;

                var formula = new ZuheGongshiTiaoxuan();
                formula.m_nItem = new short[36];
                formula.m_nCount = 0;
                formula.m_nCanshu = 0;
                formula.m_nSort = 0;
                formula.m_nType = -1;

                // state 0 means no bracket prefix, 1 means a prefix was found, and 2 means the
                // type was resolved and the item scan may run. Only state 2 can produce a formula.
                int state = 0;
                int i = 0;
                // len is the last index, so i == len marks the final character.
                int len = line.Length - 1;

                // 行首过滤前缀
                int p = line.IndexOf("[D");
                // "[D" is searched first, so a line containing both prefixes is read as [D with
                // m_nSort 1; [L gives m_nSort 0. The prefix may sit anywhere in the line, not only
                // at the start.
                if (p >= 0)
                {
                    state = 1;
                    formula.m_nSort = 1;
                }
                else
                {
                    p = line.IndexOf("[L");
                    if (p >= 0)
                    {
                        state = 1;
                        formula.m_nSort = 0;
                    }
                }

                if (state == 1)
                {
                    int typeStart = p + 2;
                    int typeEnd = line.IndexOf(']', typeStart);

                    // The text between the prefix and ']' must equal a s_TypeMapping key exactly.
                    // For example, "[L波色类]" gives m_nType 2 and starts the scan just after ']'. A
                    // missing ']' or an unknown name leaves state at 1, and the line returns null.
                    if (typeEnd > typeStart)
                    {
                        ReadOnlySpan<char> typeSpan = line.AsSpan(typeStart, typeEnd - typeStart);
                        int mappedType = CheckTypeShuxingXy(typeSpan.ToString());

                        if (mappedType >= 0)
                        {
                            formula.m_nType = (short)mappedType;
                            state = 2;
                            i = typeEnd + 1;
                        }
                    }
                }

                if (state == 2)
                {
                    // 提取 =右边结果项
                    string token = "";

                    // Characters build up a token, and separators flush it. Trace
                    // "[L波色类]A+B+07=C,": "A" and "B" are flushed at '+' and looked up, "07" is
                    // flushed at '=' and sets m_nCanshu to 7, and the text "C," after '=' becomes
                    // PresetResult "C".
                    for (; i <= len; i++)
                    {
                        char c = line[i];

                        // 跳过注释
                        if (c == ')')
                        {
                            // A ')' discards the token built since the preceding '(', which had
                            // already flushed the text before it. So a parenthesised part such as
                            // "(012)" is never read as an item.
                            token = "";
                            continue;
                        }

                        // 分割符处理
                        if (c <= ' ' || c == '=' || c == '[' || i == len || c == '+' || c == '(')
                        {
                            // 追加尾部最后一个字符并处理 token
                            if (i == len && c != '+' && c != '(' && c != '=')
                            {
                                // At the last character, the character is added to the token so
                                // the final item is still flushed.
                                token += c;
                            }

                            // Exactly two digits set the constant: "05" gives 5, while "73" fails
                            // the below-50 test and is ignored. A one-digit "5" is not treated as
                            // a number and goes to the name lookup instead.
                            if (token.Length == 2 && char.IsDigit(token[0]) && char.IsDigit(token[1]))
                            {
                                int n = int.Parse(token);
                                if (n >= 0 && n < 50)
                                {
                                    formula.m_nCanshu = (sbyte)n;
                                }
                            }
                            else if (token.Length > 0)
                            {
                                short foundId = XyAttributeNameRegistry.FindAttributeId(token);
                                if (foundId >= 0)
                                {
                                    // Items beyond the 36th are dropped silently so the writes
                                    // stay inside m_nItem.
                                    if (formula.m_nCount < 36)
                                    {
                                        formula.m_nItem[formula.m_nCount++] = foundId;
                                    }
                                }
                                else
                                {
                                    string unmatched = token.Trim();
                                    // HashSet.Add returns false for text that was already warned
                                    // about, so each unknown name is logged once for the life of
                                    // the process.
                                    if (!string.IsNullOrEmpty(unmatched) && s_WarnedAttributes.Add(unmatched))
                                    {
                                        LogHelper.LogWarning($"[ParseFormula] 无法识别的公式项: '{unmatched}' (该警告已合并，后续相同项将不再提示)");
                                    }
                                }
                            }

                            token = "";

                            // After '+' and '(' the scan continues, and a non-separator final
                            // character simply ends the loop. Only '=', '[' and whitespace go on
                            // to the code below.
                            if (c > ' ' && c != '=' && c != '[') continue;

                            // Everything after '=' is the preset result, with one trailing comma
                            // removed, so "=C," and "=C" store the same text. An empty result
                            // leaves PresetResult unset.
                            if (c == '=' && (i + 1) < line.Length)
                            {
                                string target = line[(i + 1)..].Trim();
                                if (target.EndsWith(","))
                                {
                                    target = target[..^1].Trim();
                                }

                                if (string.IsNullOrEmpty(target)) break;

                                formula.PresetResult = target;
                                break;
                            }

                            // Whitespace or '[' ends the scan, so items after a space are not
                            // read.
                            break;
                        }
                        else
                        {
                            token += c;
                        }
                    }
                }

                // A formula is kept only if it has both a resolved type and at least one item.
                return (state == 2 && formula.m_nCount > 0) ? formula : null;
            }
            catch (Exception)
            {
                // 解析失败时静默返回 null，不污染控制台
                return null;
            }
        }

        /// <summary>
        /// 解析公式表达式 (兼容 (NNN) 格式)
        /// </summary>
        private static void ParseFormulaExpression(string expression, ZuheGongshiTiaoxuan formula)
        {
            // 按"+"、"-"分割
            var regex = new Regex(@"([^\+\-]+)");
            // Each run of characters between '+' or '-' is one term. A whole-number term sets
            // m_nCanshu, with the last such term winning. Any other term goes through
            // ParseAttributeItem and, when the id is non-negative, fills the next of the 36 item
            // slots.
            var matches = regex.Matches(expression);

            foreach (Match match in matches)
            {
                string item = match.Value.Trim();
                if (string.IsNullOrEmpty(item)) continue;

                // 检查是否是常数
                if (Regex.IsMatch(item, @"^[\+\-]?\d+$"))
                {
                    if (short.TryParse(item, out short constant)) formula.m_nCanshu = constant;
                }
                else
                {
                    // 属性解析
                    short attrId = ParseAttributeItem(item);
                    if (attrId >= 0 && formula.m_nCount < 36)
                    {
                        formula.m_nItem[formula.m_nCount] = attrId;
                        formula.m_nCount++;
                    }
                }
            }
        }

        /// <summary>
        /// 解析属性项
        /// </summary>
        private static short ParseAttributeItem(string item)
        {
            // 格式: 属性(NNN)
            var match = Regex.Match(item, @"\((\d+)\)");
            // A "(NNN)" number takes priority over the name, so "属性(012)", the form FormatFormula
            // writes, reads back as id 12. Otherwise the trimmed text is looked up in
            // XyAttributeNameRegistry.
            if (match.Success && short.TryParse(match.Groups[1].Value, out short num)) return num;

            // 使用项目属性名称注册表进行精确匹配
            // 匹配逻辑在 XyAttributeNameRegistry.FindAttributeId 中完成
            return XyAttributeNameRegistry.FindAttributeId(item.Trim());
        }

        /// <summary>
        /// 检查类型名称 (例如 "生肖类" -> 1)
        /// </summary>
        private static int CheckTypeShuxingXy(string typeName)
        {
            // This is an exact-key lookup in s_TypeMapping, which holds 20 names mapped to 0
            // through 19. The -1 result tells ParseFormulaLine the type is unknown.
            if (s_TypeMapping.TryGetValue(typeName, out int val))
            {
                return val;
            }
            return -1;
        }

        /// <summary>
        /// 解析目标结果 (生肖名或数字)
        /// </summary>
        private static void ParseTarget(string target, ZuheGongshiTiaoxuan formula)
        {
            // The map is rebuilt on every call. A name found in it sets m_nSort to its listed
            // code; otherwise a numeric target is cast to sbyte, and any other text leaves m_nSort
            // unchanged.
            var zodiacMap = new Dictionary<string, short>
            {
                { "鼠", 11 }, { "牛", 12 }, { "虎", 2 }, { "兔", 1 },
                { "龙", 4 }, { "蛇", 3 }, { "马", 6 }, { "羊", 5 },
                { "猴", 7 }, { "鸡", 8 }, { "狗", 9 }, { "猪", 10 }
            };

            if (zodiacMap.ContainsKey(target))
            {
                formula.m_nSort = (sbyte)zodiacMap[target];
            }
            else if (short.TryParse(target, out short number))
            {
                formula.m_nSort = (sbyte)number;
            }
        }

        /// <summary>
        /// 从二进制文件读取结构体数组
        /// </summary>
        public static List<GongShiT> ReadFromBinaryFile(string filePath)
        {
            List<GongShiT> results = new List<GongShiT>();

            if (!File.Exists(filePath)) return results;

            try
            {
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (var reader = new BinaryReader(stream))
                {
                    // Records are the marshalled size of GongShiT and are read back to back with
                    // no header.
                    int structSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(GongShiT));

                    while (stream.Position < stream.Length)
                    {
                        byte[] buffer = reader.ReadBytes(structSize);
                        // A trailing chunk shorter than one record is skipped. ReadBytes has still
                        // advanced to the end, so the loop stops.
                        if (buffer.Length == structSize)
                        {
                            var item = ByteArrayToStructure<GongShiT>(buffer);
                            // Records with a negative m_nType are dropped.
                            if (item.m_nType >= 0)
                            {
                                results.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // If an exception occurs, the records read before it are still returned.
            return results;
        }

        private static T ByteArrayToStructure<T>(byte[] bytes) where T : struct
        {
            // Pinning keeps the array from moving while PtrToStructure copies from its address.
            // The handle is freed in finally even if the copy throws.
            System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(
                bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                return (T)System.Runtime.InteropServices.Marshal.PtrToStructure(
                    handle.AddrOfPinnedObject(), typeof(T))!;
            }
            finally { handle.Free(); }
        }

        /// <summary>
        /// 格式化公式为文本
        /// </summary>
        public static string FormatFormula(ZuheGongshiTiaoxuan formula)
        {
            var sb = new StringBuilder();

            // Items print as three-digit ids joined by " + ", a non-zero constant follows with its
            // sign, and then comes the m_nSort value. For example, items {3, 12}, m_nCanshu -4 and
            // m_nSort 1 give "属性(003) + 属性(012) -4 = 1", and a constant of 5 prints as " +5".
            for (int i = 0; i < formula.m_nCount; i++)
            {
                if (i > 0) sb.Append(" + ");
                sb.Append($"属性({formula.m_nItem[i]:D3})");
            }

            if (formula.m_nCanshu != 0)
            {
                sb.Append($" {(formula.m_nCanshu > 0 ? "+" : "")}{formula.m_nCanshu}");
            }

            sb.Append($" = {formula.m_nSort}");

            return sb.ToString();
        }
    }
}
