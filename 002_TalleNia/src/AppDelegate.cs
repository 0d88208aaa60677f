/*
 * Starts the iOS app by handing construction to MauiProgram and registering a notification-center
 * delegate and an exception-marshaling mode at launch. On entering the background it requests
 * extra execution time, which is released either on return to the foreground or by the system's
 * expiration handler.
 */
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using ObjCRuntime;
using UIKit;
using UserNotifications;
using System;
using TalleNia.Platforms.iOS;

namespace TalleNia
{
    [Register("AppDelegate")]
    public class AppDelegate : MauiUIApplicationDelegate
    {
        /// <summary>
        /// -1 means no background task is held; both release paths check it, so each task is ended
        /// at most once.
        /// </summary>
        private nint _backgroundTaskId = -1;

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

        public override bool FinishedLaunching(UIApplication application, NSDictionary launchOptions)
        {
            // 注册通知委托
            UNUserNotificationCenter.Current.Delegate = new UserNotificationCenterDelegate();

            // 增强对 Objective-C 异常的防护
            Runtime.MarshalManagedException += (s, args) =>
            {
                // Managed exceptions crossing into Objective-C unwind the native frames instead of
                // using the runtime's default mode.
                args.ExceptionMode = MarshalManagedExceptionMode.UnwindNativeCode;
            };

            return base.FinishedLaunching(application!, launchOptions!);
        }

        public override void DidEnterBackground(UIApplication application)
        {
            base.DidEnterBackground(application!);
            _backgroundTaskId = application!.BeginBackgroundTask(() =>
            {
                // The expiration handler resets the field, so a later WillEnterForeground skips
                // ending the task again.
                if (_backgroundTaskId != -1)
                {
                    application.EndBackgroundTask(_backgroundTaskId);
                    _backgroundTaskId = -1;
                }
            });
        }

        public override void WillEnterForeground(UIApplication application)
        {
            base.WillEnterForeground(application!);
            if (_backgroundTaskId != -1)
            {
                application!.EndBackgroundTask(_backgroundTaskId);
                _backgroundTaskId = -1;
            }
        }
    }
}
