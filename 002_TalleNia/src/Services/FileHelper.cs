using Microsoft.Maui.Storage;

namespace TalleNia.Services;

/// <summary>
/// 号码/生肖图片资料的查找：AppData/Images/{号码}.png
/// </summary>
public static class FileHelper
{
    public static string ImagesDirectory => Path.Combine(FileSystem.AppDataDirectory, "Images");

    /// <summary>
    /// 返回图片路径、显示名、是否找到译名及译名（号码 → "07 马"）；路径不一定存在
    /// </summary>
    public static (string foundPath, string name, bool found, string translatedName) GetLocalizedNameWithFallback(string number)
    {
        var name = new NumberTranslationService().GetLocalized(number);
        var path = Path.Combine(ImagesDirectory, $"{name}.png");

        var zodiac = int.TryParse(name, out _) ? LotteryHelper.GetZodiacFor(name) : string.Empty;
        var found = !string.IsNullOrEmpty(zodiac);
        return (path, name, found, found ? $"{name} {zodiac}" : name);
    }
}
