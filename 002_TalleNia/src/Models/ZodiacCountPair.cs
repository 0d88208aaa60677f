/*
 * Pairs a zodiac key with its occurrence count through two plain settable properties.
 */
namespace TalleNia.Models
{
    /// <summary>
    /// 生肖与其出现次数（StatsViewModel.TopZodiacs 的一项）
    /// </summary>
    public class ZodiacCountPair
    {
        public string Key { get; set; } = string.Empty;

        public int Value { get; set; }
    }
}
