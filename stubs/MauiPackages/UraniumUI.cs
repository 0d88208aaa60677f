// Stand-in for the UraniumUI, UraniumUI.Material and UraniumUI.Icons.MaterialSymbols packages, which no
// registry serves here: only the members TalleNia calls, and one type in each namespace it imports.
namespace UraniumUI
{
    public static class UraniumMauiAppBuilderExtensions
    {
        public static MauiAppBuilder UseUraniumUI(this MauiAppBuilder builder) => builder;

        public static MauiAppBuilder UseUraniumUIMaterial(this MauiAppBuilder builder) => builder;

        /// <summary>Registers the Material Symbols font families (the files are blank placeholders here).</summary>
        public static IFontCollection AddMaterialSymbolsFonts(this IFontCollection fonts)
        {
            fonts.AddFont("MaterialSymbolsOutlined.ttf", "MaterialSymbolsOutlined");
            fonts.AddFont("MaterialSymbolsRounded.ttf", "MaterialSymbolsRounded");
            fonts.AddFont("MaterialSymbolsSharp.ttf", "MaterialSymbolsSharp");
            return fonts;
        }
    }
}

namespace UraniumUI.Icons.MaterialSymbols
{
    /// <summary>Glyphs of the rounded Material Symbols font; TalleNia names none of them, so none are listed.</summary>
    public static partial class MaterialRounded
    {
    }
}

namespace UraniumUI.Material.Controls
{
    /// <summary>Material text field; TalleNia imports the namespace but uses no control, so this is a plain Entry.</summary>
    public class TextField : Entry
    {
    }
}
