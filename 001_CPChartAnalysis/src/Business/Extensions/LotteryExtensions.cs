/*
 * Converts a draw issue's number strings into positive integers for analysis.
 */
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Extensions
{
    public static class LotteryExtensions
    {
        /// <summary>
        /// 获取解析后的开奖号码
        /// </summary>
        /// <param name="issue">开奖期次</param>
        /// <returns>解析后的号码列表</returns>
        public static List<int> GetParsedNumbers(this LotteryIssue issue)
        {
            try
            {
                if (issue == null || issue.Numbers == null)
                    return new List<int>();

                // Entries that do not parse become 0 and are dropped along with any zero or
                // negative value, so ["03", "x", "-5", "12"] gives [3, 12].
                return issue.Numbers
                    .Select(s => int.TryParse(s, out int n) ? n : 0)
                    .Where(n => n > 0)
                    .ToList();
            }
            catch
            {
                return new List<int>();
            }
        }
    }
}
