/*
 * Base for view models: a bound title and busy flag, plus a cancellation source that long-running
 * work observes and Dispose cancels, so in-flight loads stop when the view model is released.
 */
using System;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalleNia.ViewModels
{
    /// <summary>
    /// 视图模型基类：标题、忙碌状态，以及随释放一起取消的后台任务令牌
    /// </summary>
    public partial class BaseViewModel : ObservableObject, IDisposable
    {
        [ObservableProperty]
        private bool isBusy;

        [ObservableProperty]
        private string title = string.Empty;

        protected CancellationTokenSource _cts = new();
        protected bool _disposed;

        public virtual void Dispose()
        {
            // Repeat calls return before touching the already disposed source.
            if (_disposed) return;
            _disposed = true;
            // Exceptions thrown by cancellation callbacks are swallowed so Dispose itself never
            // throws.
            try
            {
                _cts.Cancel();
                _cts.Dispose();
            }
            catch
            {
            }
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// 功能模块视图模型基类：模块 ID 与图标
    /// </summary>
    public partial class BaseModuleViewModel : BaseViewModel
    {
        /// <summary>
        /// Defaults to the runtime type name, so each subclass gets a distinct ID without
        /// overriding it.
        /// </summary>
        public virtual string ModuleId => GetType().Name;

        [ObservableProperty]
        private string icon = string.Empty;
    }
}
