/*
 * Posts local iOS notifications. Authorization is requested at most once per process:
 * EnsureAuthorizedAsync caches one shared task, which RequestPermissionsIfNeeded and
 * ShowNotificationAsync both use. GetAccessStateAsync turns the current settings into an enabled
 * flag plus display text, and OpenSystemNotificationSettings opens the app's settings page. The
 * delegate lets notifications show while the app is in the foreground.
 */
using System;
using System.Threading.Tasks;
using Foundation;
using TalleNia.Services;
using Microsoft.Maui.ApplicationModel;
using UIKit;
using UserNotifications;

namespace TalleNia.Platforms.iOS;

public sealed class NotificationService : INotificationService
{
    /// <summary>
    /// Static, so it is shared by every instance; once created it is never cleared, so a denial
    /// stays cached for the rest of the process.
    /// </summary>
    private static Task<bool>? _authTask;
    private static readonly object Gate = new();

    public void RequestPermissionsIfNeeded()
    {
        _ = EnsureAuthorizedAsync();
    }

    public Task<NotificationAccessState> GetAccessStateAsync()
    {
        var tcs = new TaskCompletionSource<NotificationAccessState>();
        UNUserNotificationCenter.Current.GetNotificationSettings(settings =>
        {
            var status = settings.AuthorizationStatus;
            // Provisional counts as enabled; Denied, NotDetermined and unknown states do not.
            var enabled = status == UNAuthorizationStatus.Authorized || status == UNAuthorizationStatus.Provisional;
            var detail = status switch
            {
                UNAuthorizationStatus.Authorized => "系统通知：已允许（横幅/声音）",
                UNAuthorizationStatus.Provisional => "系统通知：临时允许",
                UNAuthorizationStatus.Denied => "系统通知：已拒绝 — 请点下方「系统通知设置」开启",
                UNAuthorizationStatus.NotDetermined => "系统通知：尚未授权 — 打开上方开关后请允许弹窗",
                _ => "系统通知：状态未知"
            };
            // The settings callback completes the returned task, turning the callback API into an
            // awaitable one.
            tcs.TrySetResult(new NotificationAccessState(enabled, detail));
        });
        return tcs.Task;
    }

    public void OpenSystemNotificationSettings()
    {
        // Any failure opening the settings page is swallowed so the caller is unaffected.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                var url = NSUrl.FromString(UIApplication.OpenSettingsUrlString);
                if (url is not null)
                    UIApplication.SharedApplication.OpenUrl(url, new UIApplicationOpenUrlOptions(), null);
            }
            catch
            {
                // 静默忽略，避免影响主流程
            }
        });
    }

    private static Task<bool> EnsureAuthorizedAsync()
    {
        lock (Gate)
        {
            // The lock makes concurrent first callers share one request; later callers get that
            // same task, whether it is pending or finished.
            _authTask ??= RequestAuthorizationCoreAsync();
            return _authTask;
        }
    }

    private static async Task<bool> RequestAuthorizationCoreAsync()
    {
        var tcs = new TaskCompletionSource<bool>();

        // This await only ensures the request is issued on the main thread; the user's answer
        // arrives later through tcs.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            UNUserNotificationCenter.Current.RequestAuthorization(
                UNAuthorizationOptions.Alert | UNAuthorizationOptions.Sound | UNAuthorizationOptions.Badge,
                (granted, _) => tcs.TrySetResult(granted));
        });

        return await tcs.Task.ConfigureAwait(false);
    }

    public void ShowNotification(string title, string message)
    {
        _ = ShowNotificationAsync(title, message);
    }

    private static async Task ShowNotificationAsync(string title, string message)
    {
        try
        {
            // Without permission the notification is dropped silently.
            if (!await EnsureAuthorizedAsync().ConfigureAwait(false))
                return;

            var content = new UNMutableNotificationContent
            {
                Title = title ?? string.Empty,
                Body = message ?? string.Empty,
                Sound = UNNotificationSound.Default
            };

            // A 0.25-second one-shot trigger makes the notification fire almost immediately.
            var trigger = UNTimeIntervalNotificationTrigger.CreateTrigger(0.25, repeats: false);
            // A fresh GUID identifier keeps each request from replacing an earlier pending one.
            var request = UNNotificationRequest.FromIdentifier(Guid.NewGuid().ToString(), content, trigger);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                UNUserNotificationCenter.Current.AddNotificationRequest(request, _ => { });
            });
        }
        catch
        {
            // 避免通知失败影响主流程
        }
    }
}

public sealed class UserNotificationCenterDelegate : UNUserNotificationCenterDelegate
{
    /// <summary>
    /// Returning Banner, List and Sound shows notifications even while the app is frontmost.
    /// </summary>
    public override void WillPresentNotification(
        UNUserNotificationCenter center,
        UNNotification notification,
        Action<UNNotificationPresentationOptions> completionHandler)
    {
        completionHandler(
            UNNotificationPresentationOptions.Banner | UNNotificationPresentationOptions.List | UNNotificationPresentationOptions.Sound);
    }
}
