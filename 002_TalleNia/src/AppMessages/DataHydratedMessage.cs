/*
 * Immutable payload for listeners: which lottery type received data, and how many of its issues
 * were new.
 */
namespace TalleNia.AppMessages
{
    /// <summary>
    /// LotterySyncManager 为某彩种写入新开奖数据后广播；NewCount 为本次新增的期数。
    /// </summary>
    public class DataHydratedMessage
    {
        public string LotteryType { get; }
        public int NewCount { get; }

        public DataHydratedMessage(string lotteryType, int newCount)
        {
            LotteryType = lotteryType;
            NewCount = newCount;
        }
    }
}
