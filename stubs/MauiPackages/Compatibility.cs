// Stand-in for the Microsoft.Maui.Controls.Compatibility package, which no registry serves here: only the
// member TalleNia calls. (Its other namespace, Microsoft.Maui.Controls.Compatibility, already exists in
// Microsoft.Maui.Controls.)
namespace Microsoft.Maui.Controls.Compatibility.Hosting;

public static class MauiAppBuilderExtensions
{
    /// <summary>Nothing to register: no renderers exist without a platform.</summary>
    public static MauiAppBuilder UseMauiCompatibility(this MauiAppBuilder builder) => builder;
}
