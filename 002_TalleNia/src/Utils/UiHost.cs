/*
 * Manages the window's root page. Alerts and root swaps run on the main thread. Startup shows a
 * bootstrap page, builds AppShell on the main thread, makes it the root, and then lets
 * ModuleManager decide whether to push the onboarding page modally. Failures are logged and
 * surface as false or are swallowed, not thrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CP_ChartAnalysis;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using TalleNia.Modules.Core;
using TalleNia.Views;

namespace TalleNia.Utils
{
    /// <summary>
    /// 根页面宿主：取当前根页面、弹窗、切换根页面（带重试），以及先显示启动页再进入 Shell
    /// </summary>
    public static class UiHost
    {
        /// <summary>
        /// Each failed attempt waits 100 × attempt ms, so five failures wait 100+200+300+400+500 =
        /// 1500 ms in total before false is returned.
        /// </summary>
        private const int RootSwapAttempts = 5;

        public static Page? GetRootPage() => Application.Current?.Windows.FirstOrDefault()?.Page;

        public static async Task ShowAlertAsync(string title, string message, string cancel = "确定")
        {
            try
            {
                var page = GetRootPage();
                // With no root page the alert is skipped silently.
                if (page == null) return;
                await MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlertAsync(title, message, cancel));
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[UiHost] 弹窗失败: {title} - {ex.Message}");
            }
        }

        /// <summary>
        /// 在主线程替换窗口根页面；窗口尚未就绪时逐次加长等待后重试
        /// </summary>
        public static async Task<bool> SetRootPageWithExtendedRetryAsync(Page page)
        {
            for (int attempt = 1; attempt <= RootSwapAttempts; attempt++)
            {
                try
                {
                    var window = Application.Current?.Windows.FirstOrDefault();
                    if (window != null)
                    {
                        // Returns true once an assignment completes. A null window or a thrown
                        // exception leads to the delay and another attempt with the same page.
                        await MainThread.InvokeOnMainThreadAsync(() => window.Page = page);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.LogError($"[UiHost] 切换根页面失败 (第{attempt}次): {ex.Message}");
                }
                await Task.Delay(100 * attempt);
            }
            return false;
        }

        /// <summary>
        /// 先显示 ShellBootstrapPage，再创建 AppShell 作为根页面
        /// </summary>
        public static async Task<bool> PresentAppShellWithBootstrapAsync(string message)
        {
            if (!await SetRootPageWithExtendedRetryAsync(new ShellBootstrapPage(message))) return false;
            // Yields once after the bootstrap page is root and before AppShell is constructed.
            await Task.Yield();
            AppShell shell;
            try
            {
                shell = await MainThread.InvokeOnMainThreadAsync(() => new AppShell());
                if (!await SetRootPageWithExtendedRetryAsync(shell)) return false;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "UiHost PresentAppShellWithBootstrapAsync");
                return false;
            }
            // Onboarding runs only after the shell is root, and its failures are logged inside
            // without changing the true result.
            await ShowOnboardingIfFirstRunAsync(shell);
            return true;
        }

        /// <summary>
        /// 首次进入主界面（开屏模块选择尚未完成）时，在主界面上以模态弹出模块选择页
        /// </summary>
        public static async Task ShowOnboardingIfFirstRunAsync(Page shell)
        {
            try
            {
                // Loading must finish before IsFirstRun is read. If the container has no
                // OnboardingPage, the resulting exception is caught and logged below.
                await ModuleManager.Instance.EnsureLoadedAsync();
                if (!ModuleManager.Instance.IsFirstRun) return;
                await MainThread.InvokeOnMainThreadAsync(() => shell.Navigation.PushModalAsync(ServiceHelper.GetService<OnboardingPage>()!));
            }
            catch (Exception ex)
            {
                LogHelper.LogException(ex, "UiHost ShowOnboardingIfFirstRunAsync");
            }
        }
    }

    /// <summary>
    /// 从应用容器取服务
    /// </summary>
    public static class ServiceHelper
    {
        /// <summary>
        /// Returns null when the container is not built yet or the type is not registered.
        /// </summary>
        public static T? GetService<T>() where T : class => MauiProgram.Services?.GetService(typeof(T)) as T;
    }

    /// <summary>
    /// iOS 边缘右滑返回：手势由平台导航控制器提供，页面只需允许导航栏返回
    /// </summary>
    public static class IosEdgeSwipeBackHelper
    {
        public static void TryEnableForPage(Page page)
        {
            try
            {
                // Only sets the back-button flag; any exception is logged and not rethrown.
                NavigationPage.SetHasBackButton(page, true);
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[IosEdgeSwipeBack] {ex.Message}");
            }
        }
    }
}
