namespace TalleNia.ViewModels
{
    /// <summary>
    /// 开奖历史视图模型：即开奖展示台的 HistoryStandViewModel，供 HistoryPage 使用，
    /// 只为 DI 注册的名字存在，不另写一份。
    /// </summary>
    public class HistoryViewModel : HistoryStandViewModel
    {
    }
}
