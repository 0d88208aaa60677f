namespace TalleNia.Services.Logging
{
    /// <summary>
    /// 应用日志服务接口。只有 MauiProgram 的 DI 注册用到它；日志实际由 CP_ChartAnalysis.LogHelper 写入。
    /// </summary>
    public interface IAppLogger
    {
    }

    /// <summary>
    /// IAppLogger 的实现（DI 单例），没有调用方，故为空类。
    /// </summary>
    public class AppLoggerService : IAppLogger
    {
    }
}
