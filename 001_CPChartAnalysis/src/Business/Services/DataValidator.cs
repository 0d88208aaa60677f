/*
 * Checks and normalizes lottery issue numbers of the form type-date-sequence, such as
 * CBMO5HK-20260106-330. IsValidIssueNumber is the single gate: the DataRow, daily-limit and info
 * helpers all call it first. ConvertToNewFormat rebuilds older dashless or two-part numbers into
 * that shape, taking the type and, where needed, the date from the caller's arguments.
 * IsValidOrConvertible joins the two by re-validating whatever the converter returns. The class is
 * static and keeps no state.
 */
using System;
using System.Data;
using System.Linq;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 数据校验服务 - 校验彩种开奖数据的完整性和有效性
    /// </summary>
    public static class DataValidator
    {
        /// <summary>
        /// 验证期号是否为有效格式 (如 CBMO5HK-20260106-330)
        /// </summary>
        public static bool IsValidIssueNumber(string issueNumber)
        {
            // Null or empty is rejected before any string work, so later steps can index and split
            // freely.
            if (string.IsNullOrEmpty(issueNumber)) return false;

            // 1. 检查基本格式: [Type]-[YYYYMMDD]-[Sequence] (长度至少 13)
            if (issueNumber.Length < 13) return false;

            // Splitting on '-' yields exactly three parts only when there are exactly two dashes.
            // The length check above also rejects short forms whose parts would pass, e.g.
            // "CBHK-0106-1" is 11 characters.
            var parts = issueNumber.Split('-');
            if (parts.Length != 3) return false;

            // 2. 检查彩种代码
            if (!IsValidLotteryType(parts[0])) return false;

            // 3. 检查日期部分 (应为 8位 或 4位 数字)
            var datePart = parts[1];
            // Both eight-digit and four-digit dates pass, so "CBHK-0106-001" is valid; an empty
            // middle part from "--" fails the length test.
            if ((datePart.Length != 8 && datePart.Length != 4) || !datePart.All(char.IsDigit))
            {
                return false;
            }

            // 4. 检查序号部分 (纯数字, 不超过 7 位)
            var seqPart = parts[2];
            // Example: "330" passes. "" (trailing dash), "33a" and "12345678" (eight digits) all
            // fail.
            if (string.IsNullOrEmpty(seqPart) || !seqPart.All(char.IsDigit) || seqPart.Length > 7)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 验证期号是否有效，如果无效则尝试转换为可用格式
        /// </summary>
        public static bool IsValidOrConvertible(string issueNumber, string lotteryType, DateTime drawTime, out string convertedIssue)
        {
            // The out value starts as the input, so a false return hands back the original string
            // unchanged.
            convertedIssue = issueNumber;

            if (string.IsNullOrEmpty(issueNumber))
                return false;

            // 1. 首先检查是否为新格式
            if (IsValidIssueNumber(issueNumber))
                return true;

            // 2. 尝试从旧格式转换（支持带前缀和不带前缀）
            var converted = ConvertToNewFormat(issueNumber, lotteryType, drawTime);
            // The converter does not validate its own output, so the result is checked again here;
            // a converted string that still fails leaves convertedIssue as the input.
            if (!string.IsNullOrEmpty(converted) && IsValidIssueNumber(converted))
            {
                convertedIssue = converted;
                return true;
            }

            return false;
        }

        /// <summary>
        /// 支持的彩种类型校验
        /// </summary>
        private static bool IsValidLotteryType(string lotteryType)
        {
            // Matching is exact and case-sensitive; any other prefix makes the whole issue number
            // invalid.
            var validTypes = new[] { "CBMO5HK", "CBHK", "CBMOLHK", "CBMACHK" };
            return validTypes.Contains(lotteryType);
        }

        /// <summary>
        /// 校验 DataRow 数据行 - 验证必要字段存在
        /// </summary>
        public static bool IsValidDataRow(DataRow row)
        {
            if (row == null) return false;
            // A missing column or null value becomes an empty string, which IsValidIssueNumber
            // rejects.
            return IsValidIssueNumber(GetIssueNumberFromRow(row) ?? string.Empty);
        }

        #region 私有辅助方法

        private static string? GetIssueNumberFromRow(DataRow row)
        {
            if (row == null || row.Table == null) return null;

            // Columns are tried in this order and the first one present wins, even if its value is
            // empty; a DBNull value becomes an empty string.
            string[] possibleNames = { "期号", "期数", "IssueNumber" };
            foreach (var name in possibleNames)
            {
                if (row.Table.Columns.Contains(name))
                    return row[name]?.ToString();
            }

            return null;
        }

        #endregion

        /// <summary>
        /// 获取彩种每日开奖期数限制
        /// </summary>
        public static int? GetDailyIssueLimit(string lotteryType)
        {
            // Only CBMO5HK has a cap (288 per day); every other type, known or not, returns null,
            // meaning no limit.
            return lotteryType switch
            {
                "CBMO5HK" => 288, // 五分彩
                "CBHK" => null,    // 六合彩
                "CBMOLHK" => null, // 澳门六合彩
                "CBMACHK" => null, // 澳彩
                _ => null
            };
        }

        /// <summary>
        /// 检查期号是否超过彩种的每日期数限制
        /// </summary>
        public static bool IsExceedingDailyLimit(string issueNumber)
        {
            // An invalid number counts as exceeding. A valid number whose type has no limit never
            // exceeds; for CBMO5HK, sequence "288" passes and "289" exceeds.
            if (!IsValidIssueNumber(issueNumber)) return true;

            var parts = issueNumber.Split('-');
            var lotteryType = parts[0];
            var seqPart = parts[2];

            var limit = GetDailyIssueLimit(lotteryType);
            if (!limit.HasValue) return false;

            if (int.TryParse(seqPart, out int num))
            {
                return num > limit.Value;
            }

            return true;
        }

        /// <summary>
        /// 获取期号的详细解释信息
        /// </summary>
        public static string GetIssueInfo(string issueNumber)
        {
            // Invalid input is echoed back inside the message instead of throwing.
            if (!IsValidIssueNumber(issueNumber)) return $"无效期号: {issueNumber}";

            var parts = issueNumber.Split('-');
            return $"彩种:{parts[0]}, 日期:{parts[1]}, 期号:{parts[2]}";
        }

        /// <summary>
        /// 统一期号转换 - 将任何格式转为标准格式
        /// 示例: "20260106330" -> "CBMO5HK-20260106-330"
        /// </summary>
        public static string? ConvertToNewFormat(string oldIssueNumber, string lotteryType, DateTime drawTime)
        {
            // Both the old number and the lottery type are required; the type becomes the output's
            // first part as given, in the caller's casing.
            if (string.IsNullOrEmpty(oldIssueNumber) || string.IsNullOrEmpty(lotteryType))
                return null;

            // Already-valid input is returned untouched, even if its type differs from
            // lotteryType.
            if (IsValidIssueNumber(oldIssueNumber)) return oldIssueNumber;

            try
            {
                // The draw time supplies the date unless the input carries its own date in a form
                // the branches below recognize.
                var dateStr = drawTime.ToString("yyyyMMdd");
                string? seqStr = null;

                // 场景 1: 包含 '-'
                if (oldIssueNumber.Contains("-"))
                {
                    var parts = oldIssueNumber.Split('-');
                    if (parts.Length == 2)
                    {
                        // Two-part input such as "X-2026010601": the first eight digits are
                        // dropped, leaving "001". Shorter parts like "12" become "012". Either way
                        // the date comes from drawTime.
                        var raw = parts[1];
                        // 特殊处理: 如果是 "Type-Date" 格式且包含完整日期
                        if (raw.Length >= 8 && raw.StartsWith("20"))
                        {
                            // 尝试从 seg 中剥离日期: 20260106-01 -> 01
                            if (System.Text.RegularExpressions.Regex.IsMatch(raw.Substring(0, 8), @"^\d{8}$"))
                                seqStr = raw.Substring(8).PadLeft(3, '0');
                            else
                                seqStr = raw;
                        }
                        else
                        {
                            seqStr = raw.PadLeft(3, '0');
                        }
                    }
                    else if (parts.Length == 3 && parts[0].Equals(lotteryType, StringComparison.OrdinalIgnoreCase))
                    {
                        // Three-part input whose prefix matches lotteryType, ignoring case, keeps
                        // its own date. A three-part input with any other prefix leaves seqStr
                        // null and yields null.
                        dateStr = parts[1];
                        
                        var raw = parts[2];
                        // 特殊处理: 三段式且最后一段包含日期 (CBMO5HK-20260106-20260106828)
                        if (raw.Length >= 8 && raw.StartsWith(dateStr))
                        {
                            // "CBMO5HK-20260106-20260106828" becomes sequence "828". Otherwise the
                            // third part is kept as is, without padding.
                            seqStr = raw.Substring(8).PadLeft(3, '0');
                        }
                        else
                        {
                            seqStr = raw;
                        }
                    }
                }
                // 场景 2: 老无破折号格式 (20260106330)
                else if (oldIssueNumber.Length >= 11 && oldIssueNumber.StartsWith("20"))
                {
                    // Dashless input of 11 or more characters: "20260106330" gives date "20260106"
                    // and sequence "330", producing "CBMO5HK-20260106-330" for that type.
                    if (oldIssueNumber.Length >= 8 && System.Text.RegularExpressions.Regex.IsMatch(oldIssueNumber.Substring(0, 8), @"^\d{8}$"))
                    {
                        dateStr = oldIssueNumber.Substring(0, 8);
                        seqStr = oldIssueNumber.Substring(8).PadLeft(3, '0');
                    }
                    else
                    {
                        seqStr = oldIssueNumber.Substring(4).PadLeft(3, '0');
                    }
                }
                // 场景 3: 更旧的短格式 (20260106)
                else if (oldIssueNumber.Length >= 7 && oldIssueNumber.StartsWith("20"))
                {
                    // Dashless input of 7 to 10 characters drops only the first four characters
                    // and keeps drawTime's date; "20260106" yields sequence "0106".
                    seqStr = oldIssueNumber.Substring(4).PadLeft(3, '0');
                }

                if (!string.IsNullOrEmpty(seqStr))
                {
                    // The result is not validated here; IsValidOrConvertible runs that check.
                    return $"{lotteryType}-{dateStr}-{seqStr}";
                }
            }
            catch { }

            // Any exception in the branches above is swallowed and reported as null, the same as
            // an unrecognized format.
            return null;
        }

        /// <summary>
        /// 从旧格式期号中提取期数(序号部分)
        /// </summary>
        public static string? ExtractSequenceFromOldFormat(string oldIssueNumber)
        {
            if (string.IsNullOrEmpty(oldIssueNumber))
                return null;

            // Three-part dashed input returns null here; only two-part input yields its second
            // part, unpadded.
            if (oldIssueNumber.Contains("-"))
            {
                var parts = oldIssueNumber.Split('-');
                if (parts.Length == 2)
                    return parts[1];
            }
            else
            {
                // Inputs of 12 or more characters drop the full date; shorter ones of 7 or more
                // drop only the year.
                if (oldIssueNumber.Length >= 12 && oldIssueNumber.StartsWith("20"))
                    return oldIssueNumber.Substring(8);
                
                // "20260106330" (11 characters) falls to this branch and returns "0106330".
                // ConvertToNewFormat treats the same 11-character input as date plus "330".
                if (oldIssueNumber.Length >= 7 && oldIssueNumber.StartsWith("20"))
                    return oldIssueNumber.Substring(4);
            }

            return null;
        }
    }
}
