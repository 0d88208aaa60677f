/*
 * Holds one bet line, meaning its numbers, per-bet amount, type, odds and confidence, plus
 * conversions between the number list and comma-separated text. It also holds an extension that
 * shows any enum by the text of its Description attribute.
 */
namespace CP_ChartAnalysis.Business.Models.Betting
{
    /// <summary>
    /// 枚举辅助类 - 获取枚举的Description特性值
    /// </summary>
    public static class EnumExtensions
    {
        public static string GetDescription(this Enum value)
        {
            // Looks up the enum field whose name equals ToString(). An undefined value such as
            // (SomeEnum)99 gives "99", finds no field, and returns "99" as is.
            var fi = value.GetType().GetField(value.ToString());
            if (fi == null) return value.ToString();

            if (Attribute.GetCustomAttribute(fi, typeof(System.ComponentModel.DescriptionAttribute))
                is System.ComponentModel.DescriptionAttribute attr)
            {
                return attr.Description;
            }
            return value.ToString();
        }
    }

    /// <summary>
    /// 投注明细项
    /// </summary>
    public class BettingItem
    {
        /// <summary>
        /// 投注号码列表
        /// </summary>
        public List<int> Numbers { get; set; } = new();

        /// <summary>
        /// 投注金额（每注）
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// 投注类型
        /// </summary>
        public BettingType Type { get; set; }

        /// <summary>
        /// 预期赔率
        /// </summary>
        public decimal ExpectedOdds { get; set; }

        /// <summary>
        /// 备注信息
        /// </summary>
        public string Notes { get; set; } = string.Empty;

        /// <summary>
        /// 预测置信度（关联预测结果置信度）
        /// </summary>
        public double Confidence { get; set; }

        /// <summary>
        /// 获取号码的字符串表示
        /// </summary>
        public string GetNumbersString()
        {
            if (Numbers == null) return string.Empty;
            // Pads each number to two digits, so [5, 12] becomes "05,12".
            return string.Join(",", Numbers.Select(n => n.ToString("D2")));
        }

        /// <summary>
        /// 从字符串设置号码
        /// </summary>
        public void SetNumbersFromString(string numbersStr)
        {
            // Always replaces the list first, so a blank or fully invalid string leaves Numbers
            // empty rather than keeping the old numbers.
            Numbers = new List<int>();
            if (string.IsNullOrWhiteSpace(numbersStr)) return;

            // Splits on commas and spaces and skips any piece that is not an integer: "1, 2,x,3"
            // gives [1, 2, 3]. No range check is applied.
            var parts = numbersStr.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                if (int.TryParse(part.Trim(), out int num))
                {
                    Numbers.Add(num);
                }
            }
        }

        public override string ToString()
        {
            return $"{GetNumbersString()} - {Amount:C} ({Type})";
        }
    }
}
