/*
 * Code-behind that only loads the XAML layout.
 */
namespace TalleNia.Views;

/// <summary>
/// 用户协议与隐私政策（由关于页打开）。
/// </summary>
public partial class LegalPage : ContentPage
{
    public LegalPage()
    {
        InitializeComponent();
    }
}
