namespace CP_ChartAnalysis.Business.Analysis
{
    /// <summary>匹配模式</summary>
    public enum MatchMode { Exact = 0, Arithmetic, Zodiac, WaveColor, TailNumber, SumValue }

    /// <summary>连接模式：AND=刚体链接, OR=独立演化</summary>
    public enum ConnectionMode { Strict, Or }

    /// <summary>路径维度</summary>
    public enum PathDimension { Sequential, Frequency, Spatial, Temporal, Arithmetic, Mirror, Complement, MathSequence }
}
