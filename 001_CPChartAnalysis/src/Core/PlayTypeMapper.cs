/*
 * Classifies a play code by its trimmed text. Null becomes an empty string and so maps to LAYOUT.
 */
namespace CP_ChartAnalysis.Core
{
    /// <summary>
    /// 玩法代码 → 玩法类型（大写）：生肖名为 ANIMAL，号码为 SINGLE，其余为 LAYOUT
    /// </summary>
    public static class PlayTypeMapper
    {
        private static readonly string[] Zodiacs = { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };

        public static string Parse(string playCode)
        {
            var code = playCode?.Trim() ?? string.Empty;
            if (Array.IndexOf(Zodiacs, code) >= 0) return "ANIMAL";
            // Numeric range check: " 07 " gives SINGLE, while "50" or "0" gives LAYOUT.
            if (int.TryParse(code, out var number) && number >= 1 && number <= 49) return "SINGLE";
            return "LAYOUT";
        }
    }
}
