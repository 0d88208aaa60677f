// Stand-in: the app's VIP payment page is not part of the shipped source. This page sells nothing
// and grants nothing; VIP status comes only from RegistrationViewModel's licence and trial checks.
namespace TalleNia.Views
{
    /// <summary>
    /// 会员开通页（占位）：不收款、不开通会员，只提示到注册页激活。
    /// </summary>
    public class VipPaymentPage : ContentPage
    {
        public VipPaymentPage()
        {
            Title = "开通会员";
            Content = new Label
            {
                Text = "暂不支持在线开通会员，请在“系统激活”页输入注册码激活。",
                Margin = new Thickness(20),
                HorizontalTextAlignment = TextAlignment.Center
            };
        }
    }
}
