namespace CP_ChartAnalysis.Business.Analysis;

/// <summary>
/// 量子路径分析相关数据模型
/// 基于号码共振和拓扑关联的杀号门路发现
/// </summary>

/// <summary>
/// 量子路径 - 关联期数链
/// </summary>
[Preserve(AllMembers = true)]
public class QuantumPath
{
    /// <summary>
    /// 路径节点列表（按时间顺序）
    /// </summary>
    public List<PathNode> Nodes { get; set; } = new();

    /// <summary>
    /// 投影节点列表（虚数推演）
    /// </summary>
    public List<PathNode> ProjectionNodes { get; set; } = new();

    /// <summary>
    /// 🦴 路径的逻辑叙事（如“嵌套演化”）
    /// </summary>
    public string LogicNarrative { get; set; } = string.Empty;

    /// <summary>
    /// 路径的生化代码 (DNA)
    /// </summary>
    public string PatternDna { get; set; } = string.Empty;

    /// <summary>
    /// 🛡️ [交互交易化] 动作建议
    /// </summary>
    public string ActionAdvice { get; set; } = string.Empty; // 建议：[重压], [博弈], [观察]

    /// <summary>
    /// 🛡️ [交互交易化] 风险评估
    /// </summary>
    public string RiskLevel { get; set; } = string.Empty; // 风险：[低/中/高/极高]

    /// <summary>
    /// 路径总跨度（从第一个到最后一个的期数差）
    /// </summary>
    public int TotalSpan { get; set; }

    /// <summary>
    /// 路径的量子得分（综合考虑时间跨度、空间密度、频率共振等）
    /// </summary>
    public double QuantumScore { get; set; }

    /// <summary>
    /// 路径的优先级维度
    /// </summary>
    public PathDimension PrimaryDimension { get; set; }

    /// <summary>
    /// 路径的时间连贯性（0-1）
    /// </summary>
    public double TemporalCoherence { get; set; }

    /// <summary>
    /// 🔮 [拓扑升级] 路径的热区引力场集聚度 (Spatial Gravity Density)
    /// 基于信封中心化原理，衡量元素在引力舱内的聚类密度
    /// </summary>
    public double SpatialDensity { get; set; }

    /// <summary>
    /// 🔮 [量子共振] 频率共振强度
    /// 借鉴布拉格频率概念，衡量全息场的饱和度
    /// </summary>
    public double FrequencyResonance { get; set; }

    /// <summary>
    /// 🧬 [销售方法论] 算术路径一致性 (Arithmetic Consistency)
    /// 衡量 A-B-C 的序列运算特征强度
    /// </summary>
    public double ArithmeticConsistency { get; set; }

    /// <summary>
    /// 🧬 实际算术差 (Arithmetic Diff)
    /// </summary>
    public int ArithmeticDiff { get; set; }

    /// <summary>
    /// 🦴 [数学建模] 生存定理概率 (Survival Rate)
    /// Ball_Lost ≈ Window_Size / Path_Budget，衡量路径枯死风险
    /// </summary>
    public double SurvivalRate { get; set; }

    /// <summary>
    /// 🦴 [数学建模] 动量评分 (Momentum)
    /// 衡量路径短期平均热度，用于回撤诱导战法
    /// </summary>
    public double MomentumScore { get; set; }

    /// <summary>
    /// 🦴 [数学建模] 主控决策指数 (Decision Index)
    /// 生存概率 * 动量，综合衡量路径质量
    /// </summary>
    public double DecisionIndex { get; set; }

    /// <summary>
    /// 🧠 [心理驱魔] 热度心理分 (Psychological Strength Gauge)
    /// 融合客观得分(动量*生存)与主观共识(密度_频率_属性)
    /// 旨在通过“数据市场”压制彩民的主观噪音
    /// </summary>
    public double PsychologicalScore { get; set; }

    /// <summary>
    /// 🦴 [宇宙意识] 共振聚能 (Resonance Power)
    /// 衡量该路径在时间长河中的逻辑穿透力与叠加权重
    /// </summary>
    public double ResonancePower { get; set; }

    /// <summary>
    /// 🦴 [宇宙意识] 是否为共振巅峰信号 (Cosmic Signal)
    /// 当且仅当完美共振（占比 1.0 且发令枪）时为 True
    /// </summary>
    public bool IsResonancePeak { get; set; }

    /// <summary>
    /// 🦴 [宇宙意识] 是否经过历史前世验证
    /// </summary>
    public bool IsHistoricalValidated { get; set; }

    /// <summary>
    /// 🦴 [本体对齐] 路径锚定的主球索引 (空间同位对齐)
    /// </summary>
    public int PrimaryBallIndex { get; set; }

    /// <summary>
    /// 🧬 [相对结构] 是否启用相对星门对齐模式 (Relative Topology Mode)
    /// </summary>
    public bool IsRelativeAligned { get; set; }

    /// <summary>
    /// 🧬 [相对结构] 子球相对主力星门的偏移量
    /// </summary>
    public int BallIndexOffset { get; set; }

    /// <summary>
    /// 🌸 花筒中心主位
    /// </summary>
    public List<PathNode> GourdNodes { get; set; } = new();

    /// <summary>
    /// 🏗️ [核心呈现点] 路径的显示名称 (如：1-4-7号门路)
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;
}

/// <summary>
/// 路径节点 - 单个期数中的匹配点
/// </summary>
[Preserve(AllMembers = true)]
public class PathNode
{
    /// <summary>
    /// 在路线图数据中的索引（0-based）
    /// </summary>
    public int IssueIndex { get; set; }

    /// <summary>
    /// 期号（如 "2024123"）
    /// </summary>
    public string IssueNumber { get; set; } = string.Empty;

    /// <summary>
    /// 匹配的号码（0-49）
    /// </summary>
    public List<int> MatchedNumbers { get; set; } = new();

    /// <summary>
    /// 距维度生肖
    /// </summary>
    public string Zodiac { get; set; } = string.Empty;

    /// <summary>
    /// 距离到上一个节点的期数差（0表示第一个节点）
    /// </summary>
    public int GapFromPrevious { get; set; }

    /// <summary>
    /// 这个节点在时间维度的贡献权重（0-1）
    /// </summary>
    public double NodeEnergy { get; set; }

    /// <summary>
    /// 五行维度
    /// </summary>
    public string FiveElements { get; set; } = string.Empty;

    /// <summary>
    /// 🔢 算术关系标签（如 "+34", "-5"）
    /// </summary>
    public string ArithmeticOp { get; set; } = string.Empty;

    /// <summary>
    /// 🔢 拓扑逻辑（如 "Diagonal", "Symmetric"）
    /// </summary>
    public string TopoRelation { get; set; } = string.Empty;

    /// <summary>
    /// 🔢 序列逻辑（如 "Arithmetic", "Fibonacci"）
    /// </summary>
    public string SequenceType { get; set; } = string.Empty;

    /// <summary>
    /// 这个节点的描述（如 "与号 05 在第32球同频"）
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// 🎯 形态匹配所发生的球位索引 (0-indexed)
    /// </summary>
    public int BallIndex { get; set; }

    // ── 路图布局（InteractiveRoadmapPage 绘制用，由路图视图模型填写） ──

    /// <summary>走势形态：同位连出为 Dragon</summary>
    public CP_ChartAnalysis.Core.RoadType Mode { get; set; }

    /// <summary>所在同位连出段的长度（单点为 1）</summary>
    public int StreakLength { get; set; } = 1;

    /// <summary>路图列位 1-12</summary>
    public int Position { get; set; }

    /// <summary>所属分组（区间）起始期索引</summary>
    public int StartIssueIndex { get; set; }

    /// <summary>电子模式下同组同列的叠放层 0-5</summary>
    public int ElectronicOverlapIndex { get; set; }

    /// <summary>电子追踪状态；未追踪为 null</summary>
    public CP_ChartAnalysis.Core.Analysis.TrackingStatus? TrackingStatus { get; set; }

    /// <summary>传统路图中的列 0-11</summary>
    public int VisualColumn { get; set; }

    /// <summary>传统路图中的行 0-5</summary>
    public int VisualRow { get; set; }

    /// <summary>截至本节点的连续主路数</summary>
    public int BankerStreak { get; set; }

    /// <summary>所属路径的总跨度（期数）</summary>
    public int? TotalSpan { get; set; }
}

/// <summary>
/// 搜索选项
/// </summary>
[Preserve(AllMembers = true)]
public class QuantumSearchOptions
{
    /// <summary>
    /// 匹配模式：共现（0期）或推演（1-N期）
    /// </summary>
    public MatchMode MatchMode { get; set; }

    /// <summary>
    /// 相邻两期之间的最大容忍距离（0-3）
    /// </summary>
    public int MaxGap { get; set; } = 3;

    /// <summary>
    /// 每期中至少要匹配的号码数量
    /// </summary>
    public int MinMatchCount { get; set; } = 2;

    /// <summary>
    /// 是否允许多号码匹配（不限定必须整个期数相同）
    /// </summary>
    public bool AllowMultiBall { get; set; } = true;

    /// <summary>
    /// 返回的结果数量上限
    /// </summary>
    public int MaxResults { get; set; } = 10;

    /// <summary>
    /// 搜索期数深度（向前搜索的期数）
    /// </summary>
    public int MaxSearchDepth { get; set; } = 200;

    /// <summary>
    /// 🔢 算术波动容忍度 (±N)
    /// </summary>
    public int ArithmeticTolerance { get; set; } = 1;

    /// <summary>
    /// 🔢 是否启用模糊算术探索
    /// </summary>
    public bool EnableFuzzyArithmetic { get; set; } = true;

    /// <summary>
    /// 🏗️ [全向扫描] 是否启用全维度自动组合探索模式
    /// </summary>
    public bool ComprehensiveMode { get; set; } = true;

    /// <summary>
    /// 🏗️ [星系定相] 连接器模式 (AND=刚体链接, OR=独立演化)
    /// </summary>
    public ConnectionMode ConnectionMode { get; set; } = ConnectionMode.Or;
}

/// <summary>
/// 路径发现结果
/// </summary>
[Preserve(AllMembers = true)]
public class QuantumPathResult
{
    /// <summary>
    /// 选中的号码
    /// </summary>
    public List<int> SelectedNumbers { get; set; } = new();

    /// <summary>
    /// 发现的路径列表
    /// </summary>
    public List<QuantumPath> DiscoveredPaths { get; set; } = new();

    /// <summary>
    /// 量子预测结果（基于发现的路径进行推算）
    /// </summary>
    public QuantumPredictionResult NextBallPredictions { get; set; } = new();

    /// <summary>
    /// 搜索统计
    /// </summary>
    public QuantumSearchOptions SearchOptions { get; set; } = new();

    /// <summary>
    /// 🦴 [宇宙重塑] 共振节点（多路径交汇点）
    /// </summary>
    public List<PathNode> ResonanceNodes { get; set; } = new();
}

/// <summary>
/// 下个号码预测结果
/// </summary>
[Preserve(AllMembers = true)]
public class QuantumPredictionResult
{
    /// <summary>
    /// 预测的候选号码（按概率降序）
    /// </summary>
    public List<QuantumNumberPrediction> TopPredictions { get; set; } = new();

    /// <summary>
    /// 预测的置信度（0-1）
    /// </summary>
    public double Confidence { get; set; }
}

/// <summary>
/// 单个号码的量子预测
/// </summary>
[Preserve(AllMembers = true)]
public class QuantumNumberPrediction
{
    /// <summary>
    /// 号码（0-49）
    /// </summary>
    public int Number { get; set; }

    /// <summary>
    /// 出现概率（0-1）
    /// </summary>
    public double Probability { get; set; }

    /// <summary>
    /// 推算理由
    /// </summary>
    public string Reason { get; set; } = string.Empty;
}
