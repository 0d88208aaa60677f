/*
 * Drives the registration page that the app's container builds, pressing its activate and trial
 * buttons while the licence server refuses both, then checks the dialogs shown, the requests sent
 * and SecureStorage. A second test plants an admin licence whose HMAC does not verify and expects
 * VerifyLicenseAsync to remove it.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using TalleNia.ViewModels;
using TalleNia.Views;
using Xunit;

namespace TalleNia.Tests;

/// <summary>
/// The registration page from the app's container, its buttons pressed, while the stand-in licence
/// server refuses every activation and trial.
/// </summary>
[Collection(StandInCollection.Name)]
public class RegistrationTests(StandInServerFixture server)
{
    /// <summary>
    /// Every licence key this test expects to stay absent after a refusal.
    /// </summary>
    static readonly string[] Stored = { "LicenseToken", "LicenseExpiry", "IsPermanent", "TrialStartTime", "AdminForcedLicense", "AdminForcedLicense_HMAC" };

    [Fact]
    public async Task Activation_and_trial_are_refused_with_the_reason_shown_and_nothing_stored()
    {
        // The view model is initialized before the page is shown, so the page starts from the
        // loaded licence state.
        var page = await HeadlessDialogs.PageFromContainer<RegistrationPage>();
        var vm = (RegistrationViewModel)page.BindingContext;
        await vm.InitializeAsync();
        // From here on, each dialog is recorded in Shown as "title|message".
        using var dialogs = await HeadlessDialogs.ShowAsync(page);
        var views = await TestApp.OnMain(() => page.GetVisualTreeDescendants());
        var codeEntry = views.OfType<Entry>().Single(e => e.Placeholder == "请输入注册码");
        var buttons = views.OfType<Button>().ToDictionary(b => b.Text);
        // Runs the button's command on the UI thread and awaits it, so the checks that follow see
        // everything the command finished.
        Task Press(string button) => TestApp.OnMain(() => ((IAsyncRelayCommand)buttons[button].Command).ExecuteAsync(null));

        // Received is shared across the collection, so only requests after this count belong to
        // this test.
        int mark = server.Received.Count;
        await TestApp.OnMain(() => codeEntry.Text = "   ");
        // A blank code is rejected with a prompt before any request is sent.
        await Press("激活");
        Assert.Empty(server.ReceivedSince(mark));

        await TestApp.OnMain(() => codeEntry.Text = "TN-2026-ABCD-EFGH");
        await Press("激活");
        const string refused = "激活失败: 注册码无效或已失效，授权服务器不接受此激活。";
        // The refusal reason has to reach a label on the page as well as the failure dialog.
        Assert.Contains(refused, await TestApp.OnMain(() => views.OfType<Label>().Select(l => l.Text).ToList()));
        await Press("开始试用");

        // Order matters: the blank-code prompt, then the refusal, then the trial refusal.
        Assert.Equal(new[] { "提示|请输入注册码", "失败|" + refused, "提示|该设备已使用过试用期。" }, dialogs.Shown);
        // Exactly one activation and one trial request, in that order.
        Assert.Equal(new[] { "/api/license/activate", "/api/license/trial/start" }, server.ReceivedSince(mark));
        Assert.False(vm.IsRegistered);
        foreach (var key in Stored)
            Assert.Null(await SecureStorage.GetAsync(key));
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task A_stored_admin_licence_whose_HMAC_fails_is_removed()
    {
        var vm = TestApp.Get<RegistrationViewModel>();
        // An admin licence plus an HMAC that VerifyLicenseAsync does not accept.
        await SecureStorage.SetAsync("AdminForcedLicense", Convert.ToBase64String("{\"LicenseId\":\"forged\"}"u8.ToArray()));
        await SecureStorage.SetAsync("AdminForcedLicense_HMAC", Convert.ToBase64String(new byte[32]));

        Assert.False(await vm.VerifyLicenseAsync());

        Assert.False(vm.IsRegistered);
        // Both the licence and its HMAC are deleted, so the next start does not read them again.
        Assert.Null(await SecureStorage.GetAsync("AdminForcedLicense"));
        Assert.Null(await SecureStorage.GetAsync("AdminForcedLicense_HMAC"));
    }
}
