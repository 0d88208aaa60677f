/*
 * Turns lottery issue identifiers into a ParsedIssue that holds the type, date, sequence number
 * and format flags. It also builds dashed identifiers from their parts and orders two parsed
 * results. Parse tries the forms in a fixed order: dashed type-date-number, dashed
 * type-year-number, all digits with at least 11 characters starting with a date, and finally a
 * seven-digit year-plus-number. The first form that matches wins, and any other input gets a new
 * unsuccessful result. Compare uses only the Date and IssueNum that Parse fills in, so issues in
 * different formats can be ordered against each other, with year forms dated to January 1.
 */
using System;

namespace CP_ChartAnalysis.Business.Helpers
{
    /// <summary>
    /// 期号解析结果 - 存储解析后的期号各部分信息
    /// </summary>
    public class ParsedIssue
    {
        /// <summary>是否解析成功</summary>
        public bool Success { get; set; }
        
        /// <summary>彩票类型（可选）</summary>
        public string LotteryType { get; set; } = string.Empty;
        
        /// <summary>日期部分（仅新格式有值）</summary>
        public DateTime Date { get; set; }
        
        /// <summary>期数（数字）</summary>
        public int IssueNum { get; set; }
        
        /// <summary>原始期号字符串</summary>
        public string OriginalIssue { get; set; } = string.Empty;
        
        /// <summary>是否为老格式期号</summary>
        public bool IsLegacyFormat { get; set; }
        
        /// <summary>是否为年份格式期号</summary>
        public bool IsYearFormat { get; set; }
        
        /// <summary>解析失败时的默认值</summary>
        public static ParsedIssue Invalid => new ParsedIssue { Success = false };
        
        /// <summary>
        /// Builds a short label from Success, LotteryType, Date and IssueNum only; the two format
        /// flags are not shown.
        /// </summary>
        public override string ToString()
        {
            // Parse returns ParsedIssue.Invalid on failure and never sets OriginalIssue on it, so
            // a failed parse prints the marker followed by an empty string.
            if (!Success) return $"[Invalid] {OriginalIssue}";
            // Digit-only forms have an empty type, so 20240622110 prints "[] 2024-06-22 #110".
            // Year forms print January 1, so 2024110 prints "[] 2024-01-01 #110".
            return $"[{LotteryType}] {Date:yyyy-MM-dd} #{IssueNum}";
        }
    }
    
    /// <summary>
    /// 期号解析辅助类（静态方法）
    /// - 统一各种期号格式的解析逻辑
    /// - 支持多种输入格式，便捷的调用方式
    /// 
    /// 支持的期号格式：
    /// 1. 新格式：LOTTERYTYPE-YYYYMMDD-XXX （如 GZ-20241220-015）
    /// 2. 老格式：YYYYMMDDXXX （如 20240622110）
    /// 3. 年份格式：YYYYXXX （如 2024110 = 2024年110期）
    /// 4. 其他格式：LOTTERYTYPE-YYYY-XXX（宽松格式）
    /// </summary>
    public static class IssueNumberParser
    {
        /// <summary>
        /// 解析期号字符串
        /// </summary>
        /// <param name="issueNumber">期号字符串</param>
        /// <returns>解析结果（包含日期、期数、类型等信息）</returns>
        public static ParsedIssue Parse(string issueNumber)
        {
            // Whitespace-only text is not caught here, but it matches no later branch and still
            // ends at the invalid result.
            if (string.IsNullOrEmpty(issueNumber))
                return ParsedIssue.Invalid;
            
            // If an exception is caught, it is logged and then handled like any other unmatched
            // input, ending at the shared invalid return.
            try
            {
                // 格式1: GZ-20241220-015 (新格式)
                if (issueNumber.Contains("-"))
                {
                    // Splitting on every dash means a string like "A-B-20241220-015" yields four
                    // parts and skips both dashed forms. The later digit checks do not accept it
                    // either, because of the dashes.
                    var parts = issueNumber.Split('-');
                    // Empty parts are allowed, so "-20241220-015" succeeds with an empty
                    // LotteryType.
                    if (parts.Length == 3)
                    {
                        // The type segment is kept exactly as written, with no trimming or case
                        // change.
                        string type = parts[0];
                        
                        // 尝试解析为完整日期格式(YYYYMMDD)
                        if (DateTime.TryParseExact(parts[1], "yyyyMMdd", null, 
                            System.Globalization.DateTimeStyles.None, out DateTime dt) &&
                            int.TryParse(parts[2], out int issueNum))
                        {
                            // The date and the number must both parse. Leading zeros are dropped,
                            // so GZ-20241220-015 gives Date 2024-12-20 and IssueNum 15.
                            // Generate("GZ", that date, 15) rebuilds the same text.
                            return new ParsedIssue
                            {
                                Success = true,
                                LotteryType = type,
                                Date = dt,
                                IssueNum = issueNum,
                                OriginalIssue = issueNumber,
                                IsLegacyFormat = false
                            };
                        }
                        
                        // 尝试解析为年份格式(YYYY)，如"SH1-2025-118"
                        if (parts.Length == 3)
                        {
                            // Reached when the middle part is not a valid eight-digit date, as in
                            // SH1-2025-118.
                            string yearPart = parts[1];
                            // int.TryParse accepts leading zeros, so "02025" reads as 2025. An
                            // invalid full date such as 20241340 reads as a number far outside
                            // 2000 to 2100 and is rejected.
                            if (int.TryParse(yearPart, out int year) && 
                                year >= 2000 && year <= 2100 && // 有效的年份范围
                                int.TryParse(parts[2], out int yearIssueNum))
                            {
                                // 将年份转换为该年的第一天作为日期
                                var yearDate = new DateTime(year, 1, 1);
                                // SH1-2025-118 gives Date 2025-01-01, IssueNum 118 and
                                // IsYearFormat true. Because the day within the year is unknown,
                                // year-form issues from the same year are ordered by IssueNum
                                // alone.
                                return new ParsedIssue
                                {
                                    Success = true,
                                    LotteryType = type,
                                    Date = yearDate,
                                    IssueNum = yearIssueNum,
                                    OriginalIssue = issueNumber,
                                    IsLegacyFormat = false,
                                    IsYearFormat = true
                                };
                            }
                        }
                    }
                }
                
                // 格式2: 20240622110 (老格式 - YYYYMMDDXXX 共11位及以上)
                if (issueNumber.Length >= 11 && long.TryParse(issueNumber, out _))
                {
                    // The first eight characters are read as yyyyMMdd and all the rest as the
                    // number, so 20240622110 gives 2024-06-22 and 110.
                    string datePart = issueNumber.Substring(0, 8);
                    // Length is not capped at 11, so 202406221105 gives the number 1105. A
                    // remainder too large for int makes the parse fail.
                    string numPart = issueNumber.Substring(8);
                    
                    // An impossible date such as 20241301 fails here. Any 11-digit value is also
                    // far above the year-form range checked next, so the input ends as invalid.
                    if (DateTime.TryParseExact(datePart, "yyyyMMdd", null, 
                        System.Globalization.DateTimeStyles.None, out DateTime dt2) &&
                        int.TryParse(numPart, out int num))
                    {
                        // LotteryType stays empty because this form carries no type.
                        return new ParsedIssue
                        {
                            Success = true,
                            Date = dt2,
                            IssueNum = num,
                            OriginalIssue = issueNumber,
                            IsLegacyFormat = true
                        };
                    }
                }

                // 格式3: YYYY期号 (年份格式 - YYYYXXX 如 2024110 = 2024年110期)
                if (long.TryParse(issueNumber, out long yearIssue) && yearIssue >= 2000000 && yearIssue < 3000000)
                {
                    // The range 2000000 to 2999999 means exactly seven digits starting with 2. So
                    // 2024110 / 1000 = 2024 for the year, and 2024110 % 1000 = 110 for the number.
                    int year = (int)(yearIssue / 1000);  // 前4位
                    int num = (int)(yearIssue % 1000);    // 后3位
                    // Values from 2101000 to 2999999 give years after 2100 and are rejected here.
                    if (year >= 2000 && year <= 2100)
                    {
                        var yearDate = new DateTime(year, 1, 1);
                        // Unlike the dashed year form, this result is flagged as both legacy and
                        // year format, and it has no lottery type.
                        return new ParsedIssue
                        {
                            Success = true,
                            Date = yearDate,
                            IssueNum = num,
                            OriginalIssue = issueNumber,
                            IsLegacyFormat = true,
                            IsYearFormat = true
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Hands the input and the exception message to LogHelper.LogWarning, then
                // continues to the shared invalid return.
                LogHelper.LogWarning($"[期号解析] 解析失败: {issueNumber}, 错误: {ex.Message}");
            }
            
            // Every path that does not match ends here with a new ParsedIssue whose Success is
            // false and whose other properties are at their defaults.
            return ParsedIssue.Invalid;
        }

        /// <summary>
        /// 生成标准格式期号 (GZ-YYYYMMDD-XXX)
        /// </summary>
        /// <param name="lotteryType">彩票类型</param>
        /// <param name="date">日期</param>
        /// <param name="issueNum">期数</param>
        /// <returns>标准格式期号</returns>
        public static string Generate(string lotteryType, DateTime date, int issueNum)
        {
            // D3 pads to at least three digits without cutting any off: 15 becomes 015, and 1234
            // stays 1234. The date is always eight digits, which is what Parse expects in the
            // middle part.
            return $"{lotteryType}-{date:yyyyMMdd}-{issueNum:D3}";
        }

        /// <summary>
        /// 比较两个期号的大小（按日期+期数排序）
        /// </summary>
        /// <param name="a">期号A</param>
        /// <param name="b">期号B</param>
        /// <returns>a小于b返回-1，等于返回0，大于返回1</returns>
        public static int Compare(ParsedIssue a, ParsedIssue b)
        {
            // When either side failed to parse, the two compare as equal, so failed results take
            // no fixed position among valid ones.
            if (!a.Success || !b.Success)
                return 0;
                
            // Date is compared first, so 2024-12-20 #1 sorts after 2024-12-19 #999. Year forms are
            // dated January 1, so 2025110 sorts before any 2025 issue dated later in the year.
            int dateCompare = a.Date.CompareTo(b.Date);
            // The issue number is checked only when the dates are the same.
            if (dateCompare != 0)
                return dateCompare;
                
            // LotteryType plays no part, so GZ-20241220-015 and SH-20241220-015 compare as 0.
            return a.IssueNum.CompareTo(b.IssueNum);
        }
    }
}
