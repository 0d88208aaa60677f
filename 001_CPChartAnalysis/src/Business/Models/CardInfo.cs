using System;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 积分卡基础信息
    /// </summary>
    public class CardInfo
    {
        /// <summary>
        /// 卡ID
        /// </summary>
        public string CardId { get; set; } = string.Empty;

        /// <summary>
        /// 卡名称（公式昵称或程序生成的名称）
        /// </summary>
        public string CardName { get; set; } = string.Empty;

        /// <summary>
        /// 自定义昵称
        /// </summary>
        public string CustomName { get; set; } = string.Empty;

        /// <summary>
        /// 卡创建时间
        /// </summary>
        public DateTime CreatedTime { get; set; }

        /// <summary>
        /// 最后有效时间（最后一次预测时间）
        /// </summary>
        public DateTime LastActiveTime { get; set; }

        /// <summary>
        /// 来源类型: formula=公式卡, champion=冠军卡
        /// </summary>
        public string Source { get; set; } = string.Empty;

        /// <summary>
        /// 历史预测总次数
        /// </summary>
        public int TotalPredictions { get; set; }

        /// <summary>
        /// 历史命中总次数
        /// </summary>
        public int TotalHits { get; set; }

        /// <summary>
        /// 历史命中率
        /// </summary>
        public double HistoricalHitRate => TotalPredictions > 0 ? (double)TotalHits / TotalPredictions * 100 : 0;
    }
}
