/*
 * Shared enums for the analysis models: ball marks, wave colours, several parallel severity
 * scales, chart display options, and labels for collection, fetching, learning and roadmap
 * patterns.
 */
namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>号码标记：Ghost = 缺席但邻号密集，Juvenile = 命中次数超过 8</summary>
    public enum BallType { Normal, Ghost, Juvenile }

    /// <summary>波色：数值与 GetColorOfNumber 的颜色编号一致</summary>
    public enum WaveColor { Red = 1, Blue = 2, Green = 3 }

    /// <summary>
    /// The four severity enums are distinct types, and a cast between them keeps the number. So
    /// Critical is 3 here and in AlertSeverity, but 2 in AlertLevel and SeverityLevel.
    /// </summary>
    public enum AnomalySeverity { Low, Medium, High, Critical }

    public enum AlertLevel { Info, Warning, Critical }

    public enum AlertSeverity { Low, Medium, High, Critical }

    public enum SeverityLevel { Info, Warning, Critical }

    /// <summary>Normal（检测器的写法）与 Balanced（MivaVik 的写法）是同一个“无异常”状态</summary>
    public enum AnomalyStatus { Normal, Hot, Cold, Balanced = Normal }

    public enum ChartDisplayStyle { Classic = 0, Tech, Minimalist, HighContrast }

    public enum CellShapeStyle { Rectangle, Capsule }

    public enum CollectionStatus { Idle, Running }

    public enum FillStrategy { SingleFetch, BatchFetch, MultiPageFetch, SpecificIssues }

    public enum GreetingScenario { General }

    public enum LearningStage { Initial, Developing, Maturing, Expert }

    public enum SourceRating { Insufficient, Poor, Warning, Good, Excellent }

    public enum RoadmapPatternType { LongDragon, Alternating, Sequence, ReverseSequence, ArithmeticSequence, Neighbor, TailPattern }
}
