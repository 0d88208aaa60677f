/*
 * Application startup. The window opens on a bootstrap page right away, while an asynchronous task
 * checks registration. That task then swaps the root page to the shell, or to the registration
 * page if the user is unregistered or entering the shell fails.
 */
using System;
using System.Threading.Tasks;
using CP_ChartAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using TalleNia.Utils;
using TalleNia.ViewModels;
using TalleNia.Views;

namespace TalleNia;

public partial class App : Application
{
    private readonly IServiceProvider _services;

    public App(IServiceProvider services)
    {
        _services = services;
        InitializeComponent();
        // Theme errors are swallowed so that they cannot stop startup.
        try { IThemeService.ApplyFromPreferences(); } catch { }
    }

    /// <summary>
    /// 先显示启动页并执行授权与试用检查：通过则进入 Shell，否则显示激活页
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new ShellBootstrapPage("正在验证授权…"));
        // Started but not awaited, so CreateWindow returns at once, and failures surface only
        // through StartupTask.
        StartupTask = StartAsync();
        return window;
    }

    /// <summary>启动流程（授权检查 + 根页面切换）；宿主可等待它完成</summary>
    public Task StartupTask { get; private set; } = Task.CompletedTask;

    private async Task StartAsync()
    {
        var registration = _services.GetRequiredService<RegistrationViewModel>();
        await registration.InitializeAsync();
        if (registration.IsRegistered)
        {
            // A false result falls through to the activation page.
            if (await UiHost.PresentAppShellWithBootstrapAsync("正在进入主界面…")) return;
            LogHelper.LogError("[App] 进入主界面失败，回到激活页");
        }
        await UiHost.SetRootPageWithExtendedRetryAsync(new NavigationPage(_services.GetRequiredService<RegistrationPage>()));
    }
}
