using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 预测历史记录
    /// </summary>
    public class PredictionHistoryRecord
    {
        /// <summary>
        /// 期号
        /// </summary>
        public string IssueNumber { get; set; } = string.Empty;

        /// <summary>
        /// 彩种 (HK6/XGLHC)
        /// </summary>
        public string LotteryType { get; set; } = string.Empty;

        /// <summary>
        /// 预测记录时间
        /// </summary>
        public DateTime RecordTime { get; set; }

        /// <summary>
        /// 实际开奖号码
        /// </summary>
        public int ActualSpecialCode { get; set; }

        /// <summary>
        /// 实际开奖生肖
        /// </summary>
        public string ActualZodiac { get; set; } = string.Empty;

        /// <summary>
        /// 实际开奖生肖列表（去重后的前4个生肖）
        /// </summary>
        public List<string> ActualZodiacs { get; set; } = [];

        /// <summary>
        /// 实际开奖号码列表（特码 + 正码共7个号码）
        /// </summary>
        public List<int> ActualNumbers { get; set; } = [];

        /// <summary>
        /// 总预测次数
        /// </summary>
        public int TotalPredictions { get; set; }

        /// <summary>
        /// 命中次数
        /// </summary>
        public int HitCount { get; set; }

        /// <summary>
        /// 命中率
        /// </summary>
        public double HitRate => TotalPredictions > 0 ? (double)HitCount / TotalPredictions * 100 : 0;

        /// <summary>
        /// 是否为补录记录（开奖后补录的历史记录）
        /// </summary>
        public bool IsBackfilled { get; set; }

        /// <summary>
        /// 各卡预测记录
        /// </summary>
        public List<CardPrediction> Predictions { get; set; } = [];
    }

    /// <summary>
    /// 单卡预测记录
    /// </summary>
    public class CardPrediction
    {
        /// <summary>
        /// 卡ID
        /// </summary>
        public string CardId { get; set; } = string.Empty;

        /// <summary>
        /// 卡名称
        /// </summary>
        public string CardName { get; set; } = string.Empty;

        /// <summary>
        /// 自定义昵称
        /// </summary>
        public string CustomName { get; set; } = string.Empty;

        /// <summary>
        /// 预测生肖
        /// </summary>
        public string PredictedZodiac { get; set; } = string.Empty;

        /// <summary>
        /// 生肖表情
        /// </summary>
        public string PredictedZodiacEmoji { get; set; } = string.Empty;

        /// <summary>
        /// 预测号码（逗号分隔）
        /// </summary>
        public string PredictedNumbers { get; set; } = string.Empty;

        /// <summary>
        /// 是否命中
        /// </summary>
        public bool IsHit { get; set; }

        /// <summary>
        /// 命中类型: Zodiac(生肖命中) / Number(号码命中) / NoHit(未命中) / Exclusive(精准十位)
        /// </summary>
        public string HitType { get; set; } = string.Empty;

        /// <summary>
        /// 置信度
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// 推荐排名（1=第1名，2=第2名，3=第3名，-1=未推荐）
        /// </summary>
        public int Rank { get; set; }

        /// <summary>
        /// 得分（由推荐排名算法计算，只有推荐的生肖才有得分）
        /// </summary>
        public double Score { get; set; }

        // ===== 卡片评分元数据字段 =====

        /// <summary>
        /// 当前连续命中数（该卡预测生肖的连续命中次数）
        /// </summary>
        public int CurrentStreak { get; set; }

        /// <summary>
        /// 历史最大连续命中数（该卡预测生肖的历史最大连续命中次数）
        /// </summary>
        public int MaxStreak { get; set; }

        /// <summary>
        /// 最近5期命中数（该卡预测生肖在最近5期的命中次数）
        /// </summary>
        public int Recent5Hits { get; set; }

        /// <summary>
        /// 推荐频率（该卡预测生肖被列为推荐的频率）
        /// </summary>
        public int RecommendationFrequency { get; set; }

        /// <summary>
        /// 卡片类型："formula"（五大金牛）或"champion"（冠军卡）
        /// 用于显示页面区分不同类型的卡片数据
        /// </summary>
        public string SourceType { get; set; } = "formula";

        /// <summary>
        /// 原始来源模块：记录预测数据来自哪个模块（如"FormulaDetection"、"ExclusiveDeduction"等）
        /// 用于显示页面区分不同来源的识别数据
        /// </summary>
        public string OriginalSourceModule { get; set; } = string.Empty;
    }
}
