/*
 * Trims the input and pads integers to two digits (" 7 " → "07", "123" stays "123"). Blank input
 * gives an empty string.
 */
namespace TalleNia.Services;

/// <summary>
/// 号码的显示文本：号码补足两位（7 → 07），生肖等文字原样返回
/// </summary>
public class NumberTranslationService
{
    public string GetLocalized(string number)
    {
        if (string.IsNullOrWhiteSpace(number))
        {
            return string.Empty;
        }

        var text = number.Trim();
        return int.TryParse(text, out var n) ? n.ToString("D2") : text;
    }
}
