namespace TalleNia.Services.Core
{
    /// <summary>
    /// 页面通知服务（PatternStatisticsPage 仅持有其字段，未调用任何成员）。
    /// </summary>
    public class NotificationService
    {
    }
}
