using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Hosting;
using TalleNia.Helpers;
using TalleNia.Platform;

namespace TalleNia.Tests;

/// <summary>
/// The app behind the licence gate, as the screen tests take it: the platform stand-ins installed,
/// MauiProgram.CreateMauiApp() built once, its container as the platform application's services
/// (what iOS's app delegate does). Use inside [Collection(StandInCollection.Name)], so the settings
/// already point at the stand-in server.
/// </summary>
internal static class TestApp
{
    static MauiApp _app;

    public static IServiceProvider Services
    {
        get
        {
            if (_app is null)
            {
                PlatformStubs.Install();
                _app = MauiProgram.CreateMauiApp();
                IPlatformApplication.Current = new PlatformApplication(_app.Services);
            }
            return _app.Services;
        }
    }

    public static T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Runs on the UI thread of the dispatcher stand-in (pages and bound values live there); the app is built first, which installs it.</summary>
    public static Task<T> OnMain<T>(Func<T> f) => MainThread.InvokeOnMainThreadAsync(AppBuilt(f));
    public static Task OnMain(Action a) => MainThread.InvokeOnMainThreadAsync(AppBuilt(a));
    public static Task<T> OnMain<T>(Func<Task<T>> f) => MainThread.InvokeOnMainThreadAsync(AppBuilt(f));
    public static Task OnMain(Func<Task> f) => MainThread.InvokeOnMainThreadAsync(AppBuilt(f));

    static T AppBuilt<T>(T work)
    {
        _ = Services;
        return work;
    }

    /// <summary>The app's own load: the current lottery's newest draws from the stand-in, synced into the table.</summary>
    public static Task<List<CP_ChartAnalysis.Data.Models.LotteryIssue>> LoadDrawsAsync(int count = 100) =>
        DrawDataHelper.LoadRecentAsync(count);
}
