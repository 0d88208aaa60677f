using System.Collections.Generic;

namespace CP_ChartAnalysis.GarravanDialog.Models
{
    /// <summary>
    /// 单个公式的分析结果
    /// </summary>
    public class FormulaAnalysisResult
    {
        /// <summary>
        /// 公式所在文件名
        /// </summary>
        public string FileName { get; set; } = string.Empty;
        
        /// <summary>
        /// 公式名称
        /// </summary>
        public string FormulaName { get; set; } = string.Empty;
        
        /// <summary>
        /// 完整的公式内容
        /// </summary>
        public string FullFormula { get; set; } = string.Empty;

        /// <summary>
        /// 检验总期数
        /// </summary>
        public int TotalChecks { get; set; }
        
        /// <summary>
        /// 命中次数（总命中，包括特码和非特码）
        /// </summary>
        public int Hits { get; set; }

        /// <summary>
        /// 历史命中率统计（属性）
        /// </summary>
        public double HitRate { get; set; }

        /// <summary>
        /// 历史回溯测试中最大连准期数
        /// </summary>
        public int MaxLianRight { get; set; }

        /// <summary>
        /// 当前实时连对期数（截至最新一期）
        /// </summary>
        public int CurLianRight { get; set; }

        /// <summary>
        /// 历史回溯测试中最大连错期数
        /// </summary>
        public int MaxLianWrong { get; set; }
        
        /// <summary>
        /// 当前实时连错期数（截至最新一期）
        /// </summary>
        public int CurLianWrong { get; set; }

        /// <summary>
        /// 公式最终算分
        /// </summary>
        public double Score { get; set; }
        
        /// <summary>
        /// 公式内部筛选标准 (解析后的条件)
        /// </summary>
        public ZuheGongshiTiaoxuan InternalCriteria { get; set; } = new ZuheGongshiTiaoxuan();
        
        /// <summary>
        /// 下一期预测生肖（名称）
        /// </summary>
        public string NextPredictionStr { get; set; } = string.Empty;

        /// <summary>
        /// 下一期预测前几名生肖ID
        /// </summary>
        public List<int> TopPredictions { get; set; } = new List<int>();

        /// <summary>
        /// 下一期预测前几名生肖名称
        /// </summary>
        public List<string> TopPredictionStrs { get; set; } = new List<string>();

        /// <summary>
        /// 最近的连中记录
        /// </summary>
        public List<PeriodPrediction> RecentHits { get; set; } = new List<PeriodPrediction>();

        /// <summary>
        /// 命中记录历史（即 RecentHits）
        /// </summary>
        public List<PeriodPrediction> HitHistory => RecentHits;

        /// <summary>
        /// 近5期命中次数统计
        /// </summary>
        public int Recent5Hits { get; set; }

        /// <summary>
        /// 近10期命中次数统计
        /// </summary>
        public int Recent10Hits { get; set; }

        /// <summary>
        /// 下一期（未开奖）的预测完整对象
        /// </summary>
        public PeriodPrediction NextPeriodPrediction { get; set; } = new PeriodPrediction();

        /// <summary>
        /// 所有连中的期数ID列表
        /// </summary>
        public List<int> AllConsecutiveHits { get; set; } = new List<int>();

        /// <summary>
        /// 当前连中趋势描述
        /// </summary>
        public string CurrentSteakStr { get; set; } = string.Empty;

        /// <summary>
        /// 文件完整路径
        /// </summary>
        public string FullFilePath { get; set; } = string.Empty;

        /// <summary>
        /// 计算出的下一期预测（生肖ID）
        /// </summary>
        public int NextPrediction { get; set; }

        /// <summary>
        /// 文件内公式总数
        /// </summary>
        public int TotalFormulasInFile { get; set; }

        /// <summary>
        /// 符合筛选的公式数量
        /// </summary>
        public int FilteredFormulasCount { get; set; }

        /// <summary>
        /// 支持说明
        /// </summary>
        public string SupportDescription { get; set; } = string.Empty;

        /// <summary>
        /// 该公式的下一期预测生肖ID
        /// </summary>
        public int NextPredictionZodiacId { get; set; }

        /// <summary>
        /// 当前连中期数
        /// </summary>
        public int CurrentStreak => CurLianRight;

        /// <summary>
        /// 最大连中期数
        /// </summary>
        public int MaxStreak => MaxLianRight;

        /// <summary>
        /// 预测的生肖
        /// </summary>
        public string PredictionZodiac => NextPredictionStr;

        /// <summary>
        /// 是否被锁定
        /// </summary>
        public bool IsLocked { get; set; }

        /// <summary>
        /// 是否为屏蔽项
        /// </summary>
        public bool IsBlocked { get; set; }

        /// <summary>
        /// 自定义公式别名
        /// </summary>
        public string CustomName { get; set; } = string.Empty;

        /// <summary>
        /// 排除原因说明
        /// </summary>
        public string ExclusionReason { get; set; } = string.Empty;

        /// <summary>
        /// 唯一标识符
        /// </summary>
        public string UniqueId => (FormulaName ?? "Unknown") + "|" + (FileName ?? "Unknown");

        /// <summary>
        /// 选票数
        /// </summary>
        public int VoteCount { get; set; }

        /// <summary>
        /// 审核状态
        /// </summary>
        public int AuditStatus { get; set; }

        /// <summary>
        /// 综合评分（用于排序）
        /// </summary>
        public double RankScore { get; set; }

        /// <summary>
        /// 稳定性指数
        /// </summary>
        public double StabilityIndex { get; set; }

        /// <summary>
        /// 普遍性指数
        /// </summary>
        public double PopularityIndex { get; set; }
    }



    /// <summary>
    /// 单个公式的期数预测结果
    /// </summary>
    public class PeriodPrediction
    {
        /// <summary>
        /// 期数编号
        /// </summary>
        public int PeriodIndex { get; set; }
        
        /// <summary>
        /// 预测的生肖ID
        /// </summary>
        public int ZodiacId { get; set; }
        
        /// <summary>
        /// 预测生肖ID的别名
        /// </summary>
        public int PredZodiacId { get => ZodiacId; set => ZodiacId = value; }
        
        /// <summary>
        /// 实际生肖ID
        /// </summary>
        public int ActualZodiacId { get; set; }

        /// <summary>
        /// 期数字符串
        /// </summary>
        public string Period { get; set; } = string.Empty;
        
        /// <summary>
        /// 预测的生肖名称
        /// </summary>
        public string ZodiacName { get; set; } = string.Empty;
        
        /// <summary>
        /// 生肖Emoji代表
        /// </summary>
        public string ZodiacEmoji { get; set; } = string.Empty;
        
        /// <summary>
        /// 是否命中
        /// </summary>
        public bool IsHit { get; set; }
        
        /// <summary>
        /// 原始公式预测值
        /// </summary>
        public int RawValue { get; set; }
        
        /// <summary>
        /// 命中类型 (special 或 normal)
        /// </summary>
        public string HitType { get; set; } = string.Empty;
    }

    /// <summary>
    /// 最近命中记录
    /// </summary>
    public class RecentHit : PeriodPrediction
    {
        /// <summary>
        /// Exists only to give the PeriodPrediction shape its own type name; it adds no fields, so
        /// any PeriodPrediction member is available here and a RecentHit can go anywhere a
        /// PeriodPrediction is expected.
        /// </summary>
        public RecentHit() : base() { }
    }
}
