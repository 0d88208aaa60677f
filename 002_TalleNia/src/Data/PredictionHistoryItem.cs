/*
 * One saved layout prediction. CreatedAt takes the local time at construction, strings start
 * empty, Numbers starts as an empty list, and IsPinned starts false.
 */
namespace TalleNia.Data;

/// <summary>
/// 一次布局预测的记录：玩法、推荐号码（生肖玩法为生肖）与目标期号，保存在 Preferences 中
/// </summary>
public class PredictionHistoryItem
{
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string LotteryType { get; set; } = string.Empty;
    public string PlayCode { get; set; } = string.Empty;
    public string PlayName { get; set; } = string.Empty;
    public string PlayType { get; set; } = string.Empty;
    public string TargetIssue { get; set; } = string.Empty;
    /// <summary>
    /// Held as strings so that zodiac names and numbers can share one list.
    /// </summary>
    public List<string> Numbers { get; set; } = new();
    public bool IsPinned { get; set; }
}
