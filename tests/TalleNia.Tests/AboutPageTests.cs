// The About page from the app's container: its links go to the platform stand-in's Launcher and
// Privacy pushes the legal page.
using Microsoft.Maui.Controls;
using TalleNia.Platform;
using TalleNia.Views;
using Xunit;

namespace TalleNia.Tests;

[Collection(StandInCollection.Name)]
public class AboutPageTests
{
    [Fact]
    public async Task Links_reach_the_launcher_and_privacy_opens_the_legal_page()
    {
        var opened = PlatformStubs.OpenedUris.Count;
        var (nav, about) = await TestApp.OnMain(() =>
        {
            var page = TestApp.Get<AboutPage>();
            return (new NavigationPage(page), page);
        });
        await TestApp.OnMain(() =>
        {
            var views = about.GetVisualTreeDescendants();
            views.OfType<Button>().Single(b => b.Text == "去评分支持我们").SendClicked();
            // A tap on the website and QQ labels: TapGestureRecognizer.SendTapped (internal) is what the platform calls.
            foreach (var label in views.OfType<Label>().Where(l => l.GestureRecognizers.Count > 0))
                typeof(TapGestureRecognizer).GetMethod("SendTapped", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)!
                    .Invoke(label.GestureRecognizers[0], new object[] { label, null });
            views.OfType<Button>().Single(b => b.Text == "用户协议与隐私政策").SendClicked();
        });
        await TestApp.OnMain(() => { });

        Assert.Equal(new[] { "https://jiayiai.example/mobile.html", "https://www.jiayiai.example", "mqqwpa://im/chat?chat_type=wpa&uin=10001000&version=1&src_type=web" },
                     PlatformStubs.OpenedUris.Skip(opened).Select(u => u.OriginalString));
        Assert.IsType<LegalPage>(nav.CurrentPage);
    }
}
