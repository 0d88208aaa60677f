namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>分析阶段（顺序与 PhaseManager 的流转一致）</summary>
    public enum PhaseType { Idle, DataCheck, DataUpdate, CoreAnalysis, Extensions, Reporting, Visualization }

    /// <summary>倒计时文本密度</summary>
    public enum CountdownTextDensity { Normal, Compact, Minimal }
}
