using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using TalleNia.Platform;
using TalleNia.ViewModels;
using TalleNia.Views;
using Xunit;

namespace TalleNia.Tests;

/// <summary>
/// The app's start as the host runs it: MauiProgram builds the app, App creates its window and runs the
/// licence check first; with the stand-in licence server refusing, the registration page is what shows.
/// </summary>
[Collection(StandInCollection.Name)]
public class AppStartTests(StandInServerFixture server)
{
    [Fact]
    public async Task Start_ShowsTheRegistrationPageWithTheMachineCode_WhileTheLicenceServerRefuses()
    {
        PlatformStubs.Install();
        var mark = server.Received.Count;
        var mauiApp = MauiProgram.CreateMauiApp();
        var window = await MainThread.InvokeOnMainThreadAsync(() =>
            (Window)mauiApp.Services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(new MauiContext(mauiApp.Services))));

        await ((App)Application.Current!).StartupTask.WaitAsync(TimeSpan.FromSeconds(60));

        var page = await MainThread.InvokeOnMainThreadAsync(() => Assert.IsType<NavigationPage>(window.Page).CurrentPage);
        var registration = Assert.IsType<RegistrationPage>(page);
        var vm = Assert.IsType<RegistrationViewModel>(registration.BindingContext);
        Assert.False(vm.IsRegistered);
        Assert.Matches("^[0-9A-F]{16}$", vm.MachineCode);
        var shown = await MainThread.InvokeOnMainThreadAsync(() => registration.GetVisualTreeDescendants().OfType<Entry>().Select(e => e.Text).ToList());
        Assert.Contains(vm.MachineCode, shown);
        Assert.Contains(server.ReceivedSince(mark), r => r == "/api/license/trial/status/" + vm.MachineCode);
        server.AssertOnlyLoopback();
    }
}
