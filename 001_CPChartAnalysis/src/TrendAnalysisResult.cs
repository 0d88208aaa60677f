/*
 * Holds one scored trend result for a number and can be built by parsing a single text line of the
 * form label, colon, then comma-separated fields. The first field supplies the number and a
 * parenthesized label. A later field containing 评分 supplies the score. All fields after the first
 * become the description. Parsing is lenient: lines that do not match leave fields empty and the
 * score at 0, and ToString renders the fields back into one line.
 */
using System;
using System.Linq;

namespace CP_ChartAnalysis
{
    /// <summary>
    /// 趋势分析结果类
    /// </summary>
    public class TrendAnalysisResult
    {
        /// <summary>
        /// 号码
        /// </summary>
        public string Number { get; set; } = string.Empty;
        
        /// <summary>
        /// 生肖
        /// </summary>
        public string Zodiac { get; set; } = string.Empty;
        
        /// <summary>
        /// 评分
        /// </summary>
        public double Score { get; set; }
        
        /// <summary>
        /// 状态描述
        /// </summary>
        public string Description { get; set; } = string.Empty;

        public TrendAnalysisResult() { }

        /// <summary>
        /// Throws NullReferenceException for a null line, since Contains is called outside the try.
        /// </summary>
        public TrendAnalysisResult(string resultLine)
        {
            Number = string.Empty;
            Zodiac = string.Empty;
            Description = string.Empty;
            
            if (resultLine.Contains(":"))
            {
                try {
                    // Only the text between the first and second colon is used; anything after a
                    // second colon is dropped.
                    var parts = resultLine.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2) {
                        var numberPart = parts[1].Trim();
                        // Without a comma, all fields stay empty even if a colon was found.
                        if (numberPart.Contains(",")) {
                            var typeStatus = numberPart.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                            var first = typeStatus[0].Trim();
                            
                            // 尝试将首部分号码拆分: 01(鼠)
                            if (first.Contains("(")) {
                                int start = first.IndexOf('(');
                                int end = first.IndexOf(')');
                                // Requires at least one character before the opening parenthesis.
                                // Otherwise Number and Zodiac stay empty, while Description is
                                // still filled below.
                                if (start > 0 && end > start) {
                                    Number = first.Substring(0, start).Trim();
                                    Zodiac = first.Substring(start + 1, end - start - 1).Trim();
                                    // 寻找评分
                                    for (int k=1; k<typeStatus.Length; k++) {
                                        var item = typeStatus[k].Trim();
                                        // Trace for "Top: 01(X), Hot, 评分8.5": Number becomes 01,
                                        // Zodiac becomes X, the third field yields 8.5 via the
                                        // current culture's TryParse, and the last matching field
                                        // wins.
                                        if (item.Contains("评分") && double.TryParse(item.Replace("评分", "").Trim(), out double score)) {
                                            Score = score;
                                        }
                                    }
                                }
                            }
                            // Uses the untrimmed fields, so the example yields " Hot,  评分8.5",
                            // keeping the leading spaces and including the score text.
                            Description = string.Join(", ", typeStatus.Skip(1));
                        }
                    }
                } catch { Number = "0"; Zodiac = "未知"; Description = resultLine; }
            }
        }

        public override string ToString()
        {
            return $"{Number}({Zodiac}): 评分{Score}, {Description}";
        }
    }
}
