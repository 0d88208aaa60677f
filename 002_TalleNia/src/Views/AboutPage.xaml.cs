/*
 * Code-behind for an about page whose tap and click handlers open external web addresses, try to
 * start a chat through a custom URI scheme, and push the legal page onto the navigation stack.
 */
namespace TalleNia.Views;

public partial class AboutPage : ContentPage
{
	public AboutPage()
	{
		InitializeComponent();
	}

	private async void OnRateClicked(object sender, EventArgs e)
	{
		await Launcher.OpenAsync("https://jiayiai.example/mobile.html");
	}

	private async void OnWebsiteTapped(object sender, EventArgs e)
	{
		await Launcher.OpenAsync("https://www.jiayiai.example");
	}

	/// <summary>
	/// A failed launch falls through to an alert that gives the account number to add by hand.
	/// </summary>
	private async void OnQQTapped(object sender, EventArgs e)
	{
		try 
		{
			// 尝试唤起 QQ 聊天窗口
			await Launcher.OpenAsync("mqqwpa://im/chat?chat_type=wpa&uin=10001000&version=1&src_type=web");
		}
		catch (Exception)
		{
			// 如果失败（未安装 QQ），提示用户手动添加
			await DisplayAlert("提示", "未能检测到QQ客户端，请手动添加 QQ: 10001000", "确定");
		}
	}

	private async void OnPrivacyClicked(object sender, EventArgs e)
	{
		// Pushing onto the stack keeps this page underneath, so going back returns here.
		await Navigation.PushAsync(new LegalPage());
	}
}
