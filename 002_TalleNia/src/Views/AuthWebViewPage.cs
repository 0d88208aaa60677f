// Stand-in: the app's web sign-in page is not part of the shipped source. This page signs nobody
// in and changes no licence or VIP state.
namespace TalleNia.Views
{
    /// <summary>
    /// 网页登录页（占位）：不登录任何账户。
    /// </summary>
    public class AuthWebViewPage : ContentPage
    {
        public AuthWebViewPage()
        {
            Title = "账户登录";
            Content = new Label
            {
                Text = "暂不支持网页登录。",
                Margin = new Thickness(20),
                HorizontalTextAlignment = TextAlignment.Center
            };
        }
    }
}
