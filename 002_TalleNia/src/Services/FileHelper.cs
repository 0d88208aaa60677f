/*
 * Finds the image and display label for a number: the input is normalized by
 * NumberTranslationService, looked up as {name}.png in the app data Images folder, and replaced by
 * a placeholder copied out of the app package the first time one is needed.
 */
using Microsoft.Maui.Storage;

namespace TalleNia.Services;

/// <summary>
/// 号码/生肖图片资料的查找：AppData/Images/{号码}.png
/// </summary>
public static class FileHelper
{
    public static string ImagesDirectory => Path.Combine(FileSystem.AppDataDirectory, "Images");

    /// <summary>
    /// 返回图片路径、显示名、是否找到译名及译名（号码 → "07 马"）；没有该号码的图片时返回随应用发布的空白占位图
    /// </summary>
    public static (string foundPath, string name, bool found, string translatedName) GetLocalizedNameWithFallback(string number)
    {
        var name = new NumberTranslationService().GetLocalized(number);
        var path = Path.Combine(ImagesDirectory, $"{name}.png");
        if (!File.Exists(path)) path = PlaceholderPath();

        // Non-numeric text such as a zodiac name skips the lookup, so found is false and the label
        // is the text itself; "7" becomes "07" and, when a zodiac comes back, "07 " followed by
        // that zodiac.
        var zodiac = int.TryParse(name, out _) ? LotteryHelper.GetZodiacFor(name) : string.Empty;
        var found = !string.IsNullOrEmpty(zodiac);
        return (path, name, found, found ? $"{name} {zodiac}" : name);
    }

    /// <summary>空白占位图（应用包内 Raw 资源 Images/placeholder.png），首次使用时复制到图片目录</summary>
    private static string PlaceholderPath()
    {
        var path = Path.Combine(ImagesDirectory, "placeholder.png");
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(ImagesDirectory);
        using var source = FileSystem.OpenAppPackageFileAsync("Images/placeholder.png").GetAwaiter().GetResult();
        using var target = File.Create(path);
        source.CopyTo(target);
        return path;
    }
}
