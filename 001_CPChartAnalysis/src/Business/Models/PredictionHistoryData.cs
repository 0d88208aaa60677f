using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 预测历史数据模型
    /// </summary>
    public class PredictionHistoryData
    {
        /// <summary>
        /// 版本号
        /// </summary>
        public string Version { get; set; } = "2.0";

        /// <summary>
        /// 保存的卡池
        /// </summary>
        public List<CardInfo> Cards { get; set; } = new List<CardInfo>();

        /// <summary>
        /// 预测历史记录（键：期号+卡池名称的组合）
        /// </summary>
        public Dictionary<string, PredictionHistoryRecord> History { get; set; } = new Dictionary<string, PredictionHistoryRecord>();

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreatedTime { get; set; } = DateTime.Now;

        /// <summary>
        /// 最后更新时间
        /// </summary>
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// 统计数据
        /// </summary>
        public HistoryStatistics Statistics { get; set; } = new HistoryStatistics();
    }

    /// <summary>
    /// 历史记录统计
    /// </summary>
    public class HistoryStatistics
    {
        /// <summary>
        /// 总记录数
        /// </summary>
        public int TotalRecords { get; set; }

        /// <summary>
        /// 总卡池数
        /// </summary>
        public int TotalCards { get; set; }

        /// <summary>
        /// 总体命中率
        /// </summary>
        public double OverallHitRate { get; set; }

        /// <summary>
        /// 最佳卡池的命中率
        /// </summary>
        public double BestCardHitRate { get; set; }

        /// <summary>
        /// 最佳卡池ID
        /// </summary>
        public string BestCardId { get; set; } = string.Empty;
    }
}
