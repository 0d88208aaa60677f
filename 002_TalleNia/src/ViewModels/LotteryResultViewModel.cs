namespace TalleNia.ViewModels
{
    /// <summary>
    /// 开奖结果视图模型（DI 单例）：即「各种子最新开奖号码」的 MultiSeedLatestResultViewModel，
    /// 只为 DI 注册的名字存在，不另写一份。
    /// </summary>
    public class LotteryResultViewModel : MultiSeedLatestResultViewModel
    {
    }
}
