/*
 * Resolves a lottery type code to its draw schedule settings by checking a fixed table first, then
 * custom lotteries from CustomLotteryService, then ApiUrlManager's config, and returns null when
 * none match. Configs from the custom and API sources are built fresh on each call. Table entries
 * are shared instances, so changing a returned object's settable properties changes what later
 * callers get. The instance methods use IsYearlyIssue and IssuesPerDay to check issue numbers and
 * estimate issue counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Services;

namespace CP_ChartAnalysis.Business.Helpers
{
    public class LotteryTypeConfig
    {
        /// <summary>
        /// Keys use the default case-sensitive comparer, so "cbhk" misses here and falls through to
        /// the custom and API sources.
        /// </summary>
        private static readonly Dictionary<string, LotteryTypeConfig> _configs = new()
        {
            ["CBMO5HK"] = new LotteryTypeConfig { TypeCode = "CBMO5HK", DisplayName = "澳彩5分钟", IssuesPerDay = 288, DrawInterval = TimeSpan.FromMinutes(5), SupportsHistoricalQuery = true, IsYearlyIssue = false },
            ["CBHK"] = new LotteryTypeConfig { TypeCode = "CBHK", DisplayName = "港彩", IssuesPerDay = 1, DrawInterval = TimeSpan.FromDays(1), DailyDrawTime = new TimeSpan(21, 35, 0), SupportsHistoricalQuery = true, IsYearlyIssue = true },
            ["CBMOLHK"] = new LotteryTypeConfig { TypeCode = "CBMOLHK", DisplayName = "老澳门", IssuesPerDay = 1, DrawInterval = TimeSpan.FromDays(1), DailyDrawTime = new TimeSpan(21, 35, 0), SupportsHistoricalQuery = true,IsYearlyIssue=true , },
            ["CBMACHK"] = new LotteryTypeConfig { TypeCode = "CBMACHK", DisplayName = "新澳门", IssuesPerDay = 1, DrawInterval = TimeSpan.FromDays(1), DailyDrawTime = new TimeSpan(21, 35, 0), SupportsHistoricalQuery = true,IsYearlyIssue=true , },
        };
        public string TypeCode { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public int IssuesPerDay { get; set; }
        public TimeSpan DrawInterval { get; set; }
        /// <summary>
        /// Time of day of a daily draw; it stays TimeSpan.Zero for the five-minute type and for
        /// non-daily API types.
        /// </summary>
        public TimeSpan DailyDrawTime { get; set; }
        public bool SupportsHistoricalQuery { get; set; }
        /// <summary>
        /// When true, issue numbers run over a year instead of per day, which changes both
        /// IsValidIssueNum and CalculateExpectedIssues.
        /// </summary>
        public bool IsYearlyIssue { get; set; }
        public static LotteryTypeConfig Get(string typeCode)
        {
            // Null or empty codes return null before the custom service or the API is consulted.
            if (string.IsNullOrEmpty(typeCode)) return null;
            
            // 首先尝试从预配置的字典中获取
            if (_configs.TryGetValue(typeCode, out var config))
                return config;
            
            // 如果预配置字典中没有，尝试从自定义彩票服务获取
            var customLotteryService = Business.Services.CustomLotteryService.Instance;
            var customLotteries = customLotteryService.GetAll();
            // Custom entries match Cbid ignoring case, and the first match wins if several share a
            // code.
            var customLottery = customLotteries.FirstOrDefault(l => l.Cbid.Equals(typeCode, StringComparison.OrdinalIgnoreCase));
            
            // Custom lotteries always get fixed once-a-day settings, whatever their real schedule.
            if (customLottery != null)
            {
                // 创建自定义彩票的配置
                return new LotteryTypeConfig()
                {
                    TypeCode = customLottery.Cbid,
                    DisplayName = customLottery.Name,
                    IssuesPerDay = 1, // 默认为1，可以根据实际需求调整
                    DrawInterval = TimeSpan.FromDays(1), // 默认为1天
                    DailyDrawTime = new TimeSpan(21, 35, 0), // 默认开奖时间
                    SupportsHistoricalQuery = true,
                    IsYearlyIssue = true,
                };
            }
            
            // 尝试从API获取配置
            try
            {
                // Members of a dynamic value are bound at runtime, so a missing member throws
                // RuntimeBinderException, which the catch below turns into a null result.
                dynamic apiConfig = ApiUrlManager.Instance.GetConfig(typeCode);
                if (apiConfig != null)
                {
                    // FrequencyMinutes of 5 gives 1440 / 5 = 288 and 7 gives 205 after truncation,
                    // while 0 is clamped to 1 and gives 1440; daily types give 1.
                    int issueCount = (int)(apiConfig.IsDaily ? 1 : 
                        1440 / Math.Max(1, apiConfig.FrequencyMinutes));
                    
                    return new LotteryTypeConfig()
                    {
                        TypeCode = typeCode,
                        DisplayName = apiConfig.DisplayName ?? typeCode, // 直接使用API返回的显示名称
                        IssuesPerDay = issueCount,
                        DrawInterval = apiConfig.IsDaily ? TimeSpan.FromDays(1) : TimeSpan.FromMinutes(apiConfig.FrequencyMinutes),
                        DailyDrawTime = apiConfig.IsDaily ? new TimeSpan(21, 30, 0) : TimeSpan.Zero,
                        SupportsHistoricalQuery = true,
                        IsYearlyIssue = apiConfig.IsDaily,
                    };
                }
            }
            catch
            {
                // 忽略API获取配置时的异常
            }
             
            //如果无法找到配置，返回null
            return null;
        }
        
        public static Dictionary<string, LotteryTypeConfig> GetAll()
        {
            // Copies only the fixed table, so custom and API types are left out, and the values
            // are the same instances that Get returns.
            return new Dictionary<string, LotteryTypeConfig>(_configs);
        }
        public bool IsValidIssueNum(int issueNum)
        {
            if (IsYearlyIssue)
            {
                // Yearly types accept 1 to 500 whatever IssuesPerDay is.
                return issueNum >= 1 && issueNum <= 500;
            }
            // For the five-minute type this accepts 1 to 288.
            return issueNum >= 1 && issueNum <= IssuesPerDay;
        }
        public int CalculateExpectedIssues(DateTime startDate, DateTime endDate)
        {
            // -1 tells callers the count cannot be worked out for yearly numbering.
            if (IsYearlyIssue) return -1;
            // Only calendar days count, and the end date is excluded: dates two days apart give 2
            // * 288 = 576, the same day gives 0, and an end before the start gives a negative
            // count.
            return (endDate.Date - startDate.Date).Days * IssuesPerDay;
        }
    }
}
