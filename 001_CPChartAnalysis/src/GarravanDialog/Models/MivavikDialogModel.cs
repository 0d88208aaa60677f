using CommunityToolkit.Mvvm.ComponentModel;


namespace CP_ChartAnalysis.GarravanDialog.Models;
/// <summary>
/// 下注模型
/// </summary>
public struct XiaZhu
{

    /// <summary>
    /// The field type Long55 is not defined in this code; it is the only member of the struct.
    /// </summary>
    public Long55 m_nfield;


}

/// <summary>
/// 窗口类型枚举
/// </summary>
public enum MivavikWindowType
{
    /// <summary>
    /// Values start at 1, so a default-initialized MivavikWindowType (0) matches no named window.
    /// </summary>
    Window1 = 1,
    Window2 = 2,
    Window3 = 3,
    Window4 = 4,
    Window5 = 5,
    Window6 = 6,
    Window7 = 7,
    Window8 = 8,
    Window9 = 9
}
