/*
 * Turns free text into candidate numbers in 1–49, zodiac signs, wave colours and five-element
 * names, plus a short summary string. Parse first strips dates, times, counted quantities and a
 * fixed set of filler words. It then runs every extractor over that same stripped text and finally
 * builds the summary from the filled result. The stripped text itself is not kept in the result,
 * and the single shared instance holds no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 智能文本解析器（单例模式）
    /// 职责：从外部文本中提取号码、生肖、波色、五行等数据
    /// 特点：保留文本用于哈希，但在解析数据时清除无关数字
    /// </summary>
    public class SmartTextParser
    {
        /// <summary>
        /// Lazy builds the single instance on the first read of Instance, and its default mode
        /// makes that creation thread-safe.
        /// </summary>
        private static readonly Lazy<SmartTextParser> _instance = new Lazy<SmartTextParser>(() => new SmartTextParser());
        public static SmartTextParser Instance => _instance.Value;

        private SmartTextParser() { }

        /// <summary>
        /// 解析结果类
        /// </summary>
        public class ParseResult
        {
            public List<int> Numbers { get; set; } = new List<int>();
            public List<string> Zodiacs { get; set; } = new List<string>();
            public List<string> Waves { get; set; } = new List<string>();
            public List<string> Wuxing { get; set; } = new List<string>();
            public string CleanedText { get; set; } = string.Empty;
        }

        /// <summary>
        /// 解析文本，提取结构化数据
        /// </summary>
        /// <param name="text">原始文本（用于哈希）</param>
        /// <returns>解析结果</returns>
        public ParseResult Parse(string text)
        {
            var result = new ParseResult();

            // Null, empty or whitespace-only input returns an empty result: all lists are empty
            // and CleanedText is the empty string.
            if (string.IsNullOrWhiteSpace(text))
                return result;

            // 预处理：清除无关数字（如时间、日期、统计数字）
            string cleanedText = PreprocessText(text);

            // 提取号码 (1-49)
            result.Numbers = ExtractNumbers(cleanedText);

            // 提取生肖
            result.Zodiacs = ExtractZodiacs(cleanedText);

            // 提取波色
            result.Waves = ExtractWaves(cleanedText);

            // 提取五行
            result.Wuxing = ExtractWuxing(cleanedText);

            // 生成干净的描述文本
            result.CleanedText = GenerateCleanDescription(result);

            return result;
        }

        /// <summary>
        /// 预处理文本，清除无关数字
        /// </summary>
        private string PreprocessText(string text)
        {
            // 清除日期格式 (YYYYMMDD)
            string datePattern = @"\d{8}";
            // Every removal replaces the match with a space rather than nothing, so digits on
            // either side of a removed span stay separate runs instead of merging into one number
            // that ExtractNumbers would read whole. This eight-digit rule runs first, so a compact
            // date such as 20240512 never reaches the separated-date pattern.
            text = Regex.Replace(text, datePattern, " ");

            // 清除带分隔符的日期（如 2024-05-12、2024/5/12、2024年5月12日）和时间（如 21:30、21:30:15）
            text = Regex.Replace(text, @"\d{4}\s*[-/.年]\s*\d{1,2}\s*[-/.月]\s*\d{1,2}\s*[日号]?", " ");
            // Times are removed before the statistic pattern, so "21:30" vanishes whole. Both the
            // ASCII and the full-width colon are matched, with optional seconds.
            text = Regex.Replace(text, @"\d{1,2}\s*[:：]\s*\d{2}(\s*[:：]\s*\d{2})?", " ");

            // 清除统计后缀模式（如 "5次", "前10期", "30%"）
            string statPattern = @"\d+(\s*)(次|个|%|期)";
            // Only the digits and their unit are removed, so "前10期" leaves "前" behind while "5次"
            // disappears entirely; a number followed by a unit never becomes a candidate.
            text = Regex.Replace(text, statPattern, " ");

            // 清除常见无关词汇
            string[] stopWords = { "相似走势", "同期", "基于", "推荐", "建议", "复式", "参考", "关注", "分析", "看好", "主推", "防" };
            // This is plain substring replacement in list order, so the one-character word "防" is
            // removed wherever it appears, inside other words as well.
            foreach (var word in stopWords)
            {
                text = text.Replace(word, " ");
            }

            return text;
        }

        /// <summary>
        /// 提取号码（1-49）
        /// </summary>
        private List<int> ExtractNumbers(string text)
        {
            var numbers = new List<int>();

            // 匹配 1-49 的数字
            var matches = Regex.Matches(text, @"\d+");
            // \d+ matches maximal digit runs, so "123" is read as 123 and dropped rather than
            // split. "07" parses as 7, and duplicates and text order are kept.
            foreach (Match match in matches)
            {
                if (int.TryParse(match.Value, out int num) && num >= 1 && num <= 49)
                {
                    numbers.Add(num);
                }
            }

            return numbers;
        }

        /// <summary>
        /// 提取生肖
        /// </summary>
        private List<string> ExtractZodiacs(string text)
        {
            var zodiacKeywords = new[] { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };
            var found = new HashSet<string>();

            foreach (var zodiac in zodiacKeywords)
            {
                // A match is single-character containment, so any word that merely contains one of
                // these characters counts. The HashSet reports each sign at most once.
                if (text.Contains(zodiac))
                {
                    found.Add(zodiac);
                }
            }

            return found.ToList();
        }

        /// <summary>
        /// 提取波色
        /// </summary>
        private List<string> ExtractWaves(string text)
        {
            var found = new HashSet<string>();

            // The English words are matched case-sensitively, so "Red" does not count. Each colour
            // name is added once, however many of its forms appear.
            if (text.Contains("红") || text.Contains("red"))
                found.Add("红波");

            if (text.Contains("蓝") || text.Contains("blue"))
                found.Add("蓝波");

            if (text.Contains("绿") || text.Contains("green"))
                found.Add("绿波");

            return found.ToList();
        }

        /// <summary>
        /// 提取五行
        /// </summary>
        private List<string> ExtractWuxing(string text)
        {
            var wuxingKeywords = new[] { "金", "木", "水", "火", "土" };
            var found = new HashSet<string>();

            foreach (var element in wuxingKeywords)
            {
                if (text.Contains(element))
                {
                    found.Add(element);
                }
            }

            return found.ToList();
        }

        /// <summary>
        /// 生成干净的描述文本
        /// </summary>
        private string GenerateCleanDescription(ParseResult result)
        {
            var parts = new List<string>();

            // The number part reports only the count, repeats included; for example, "07 7 18"
            // gives 号码:3个. Five-element results are left out, and an entirely empty result yields
            // an empty string.
            if (result.Numbers.Any())
            {
                parts.Add($"号码:{result.Numbers.Count}个");
            }

            if (result.Zodiacs.Any())
            {
                parts.Add($"生肖:{string.Join("", result.Zodiacs)}");
            }

            if (result.Waves.Any())
            {
                parts.Add($"波色:{string.Join("/", result.Waves)}");
            }

            return string.Join(" ", parts);
        }
    }
}
