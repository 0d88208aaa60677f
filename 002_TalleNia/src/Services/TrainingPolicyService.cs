namespace TalleNia.Services
{
    /// <summary>
    /// 训练策略服务接口。只有 MauiProgram 的 DI 注册用到它；训练模式等设置在 ConfigService.TrainingSettings，
    /// 云端同步由 CP_ChartAnalysis 的 DataSyncService 完成。
    /// </summary>
    public interface ITrainingPolicyService
    {
    }

    /// <summary>
    /// ITrainingPolicyService 的实现（DI 单例），没有调用方，故为空类。
    /// </summary>
    public class TrainingPolicyService : ITrainingPolicyService
    {
    }
}
