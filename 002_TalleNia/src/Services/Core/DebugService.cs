/*
 * Writes each message both to the debugger output window and to the shared log at Debug level.
 */
using CP_ChartAnalysis;

namespace TalleNia.Services.Core
{
    /// <summary>
    /// 调试输出：写到调试输出窗口，并以 Debug 级别写入库的日志。
    /// </summary>
    public static class DebugService
    {
        public static void WriteInfo(string message)
        {
            System.Diagnostics.Debug.WriteLine(message);
            LogHelper.LogDebug(message);
        }
    }
}
