/*
 * Describes the gap between local draw data and the API's latest data for one lottery type. It
 * turns the chosen fill strategy into short display text for the user.
 */
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 数据缺口信息
    /// </summary>
    public class DataGapInfo
    {
        /// <summary>
        /// 彩种代码
        /// </summary>
        public string LotteryType { get; set; } = string.Empty;

        /// <summary>
        /// 彩种名称
        /// </summary>
        public string LotteryTypeName { get; set; } = string.Empty;

        /// <summary>
        /// 缺失期数
        /// </summary>
        public int MissingCount { get; set; }

        /// <summary>
        /// 是否需要补全
        /// </summary>
        public bool NeedsFill { get; set; }

        /// <summary>
        /// 补全策略
        /// </summary>
        public FillStrategy Strategy { get; set; }

        /// <summary>
        /// 缺失期数列表
        /// </summary>
        public List<string> MissingIssues { get; set; } = new();

        /// <summary>
        /// 本地最新期号
        /// </summary>
        public string LocalLatestIssue { get; set; } = string.Empty;

        /// <summary>
        /// API最新期号
        /// </summary>
        public string ApiLatestIssue { get; set; } = string.Empty;

        /// <summary>
        /// 本地数据总数
        /// </summary>
        public int LocalDataCount { get; set; }

        /// <summary>
        /// 策略描述
        /// </summary>
        public string StrategyDescription
        {
            get
            {
                // Any FillStrategy value not listed here falls through to the default "no fill
                // needed" text.
                return Strategy switch
                {
                    FillStrategy.SingleFetch => "单次采集",
                    FillStrategy.BatchFetch => "分批采集",
                    FillStrategy.MultiPageFetch => "多页采集",
                    FillStrategy.SpecificIssues => "补全缺失",
                    _ => "无需补全"
                };
            }
        }

        /// <summary>
        /// 缺口描述
        /// </summary>
        public string GapDescription
        {
            get
            {
                // NeedsFill is checked first, so when it is false the text reports up to date
                // whatever MissingCount or Strategy hold.
                if (!NeedsFill)
                    return "数据已是最新";

                // SpecificIssues means missing issues in the middle of the data. For example,
                // MissingCount 3 with this strategy gives "缺失 3 期中间数据".
                if (Strategy == FillStrategy.SpecificIssues)
                    return $"缺失 {MissingCount} 期中间数据";

                return $"缺失 {MissingCount} 期数据";
            }
        }
    }
}
