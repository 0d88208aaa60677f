namespace TalleNia.Services
{
    /// <summary>
    /// 训练数据自动同步服务（DI 单例）。只有 MauiProgram 的 DI 注册用到它；
    /// 同步本身由 CP_ChartAnalysis 的 DataSyncService（每次开奖同步后由 AISystemFlowController 调用）完成，故为空类。
    /// </summary>
    public class TrainingAutoSyncService
    {
    }
}
