// Stand-in for iOS's part of the app's start (Program.Main -> AppDelegate -> MauiProgram.CreateMauiApp):
// installs the platform stand-ins, points the settings at the stand-in server (http://127.0.0.1:5041, or
// $TALLENIA_SERVER), builds the app, creates its window, waits for the start (the licence check) and prints
// the page the app shows: its type, title, texts and bound values.
using CP_ChartAnalysis.Business.Services;
using Microsoft.Extensions.DependencyInjection;
using TalleNia;
using TalleNia.Host;
using TalleNia.Platform;

PlatformStubs.Install();

var server = Environment.GetEnvironmentVariable("TALLENIA_SERVER") ?? "http://127.0.0.1:5041";
var config = ConfigService.Instance;
config.ApiBaseUrl = config.DrawHistoryBaseUrl = config.LatestDrawBaseUrl = config.DataSyncServerUrl = config.TrendServiceBaseUrl = server;
config.LLMBaseUrl = server + "/v1";
await config.SaveConfigAsync();

var mauiApp = MauiProgram.CreateMauiApp();
IPlatformApplication.Current = new PlatformApplication(mauiApp.Services);
var window = await MainThread.InvokeOnMainThreadAsync(() =>
{
    var app = mauiApp.Services.GetRequiredService<IApplication>();
    return (Window)app.CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
});

var started = ((App)Application.Current!).StartupTask;
if (await Task.WhenAny(started, Task.Delay(TimeSpan.FromSeconds(90))) != started)
    Console.Error.WriteLine("The start did not finish within 90 s; printing the page shown now.");

Console.WriteLine(await MainThread.InvokeOnMainThreadAsync(() => PagePrinter.Describe(window.Page)));
