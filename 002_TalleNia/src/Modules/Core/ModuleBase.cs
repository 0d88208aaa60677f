/*
 * Abstract base for modules: a subclass supplies Id, Name, Description and GetView, and the View
 * property builds that view once, caches it and plays a staggered fade-in. The lifecycle hooks
 * (InitializeAsync, OnActivateAsync, OnDeactivateAsync, OnDataUpdatedAsync) default to completed
 * tasks, so a subclass overrides only the ones it needs. ResetViewCache and Dispose clear the
 * cached view under the same lock the getter uses, so the next View read calls GetView again.
 * DisableCommand hands the module to the ModuleManager singleton, and data access goes through the
 * AnalysisHubService singleton.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleNia.Services;
using TalleNia.Models;
using CP_ChartAnalysis.Data.Models;

namespace TalleNia.Modules.Core;

/// <summary>
/// 模块基类
/// </summary>
public abstract partial class ModuleBase : ObservableObject, IModule, IDisposable
{
    // ========== 抽象成员（子类必须实现）==========

    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string Description { get; }

    /// <summary>创建模块 UI（由 View 属性调用，子类只需实现此方法）</summary>
    public abstract IView GetView();

    // ========== 元数据 ==========
    public virtual ModuleMetadata Metadata
    {
        get => _metadata;
        set => _metadata = value;
    }

    // ========== 可观察属性 ==========
    [ObservableProperty]
    private bool isEnabled = true;

    [ObservableProperty]
    private int order = 0;

    [ObservableProperty]
    private string currentStyle = "Default";

    // ========== 命令 ==========
    public System.Windows.Input.ICommand DisableCommand =>
        _disableCommand ??= new Command(() =>
        {
            ModuleManager.Instance.DisableModuleAsync(this);
        });

    // ========== 生命周期 ==========

    public virtual Task InitializeAsync() => Task.CompletedTask;

    public virtual Task OnActivateAsync() => Task.CompletedTask;
    public virtual Task OnDeactivateAsync() => Task.CompletedTask;

    /// <summary>
    /// 缓存视图，只构建一次，避免重复布局。
    /// 子类可通过 ResetViewCache() 强制重建。
    /// </summary>
    public virtual IView View
    {
        get
        {
            // The first check skips the lock once the view exists; the second check, inside the
            // lock, makes sure two threads racing here call GetView only once.
            if (_cachedView != null) return _cachedView;
            lock (_viewLock)
            {
                if (_cachedView != null) return _cachedView;
                try
                {
                    _cachedView = GetView();

                    // 入场动画：淡入 + 底部上浮，按 Order 错峰
                    if (_cachedView is Microsoft.Maui.Controls.View visualView)
                    {
                        // The view starts invisible and 15 units low, so the animation below fades
                        // it in and slides it up to its resting position.
                        visualView.Opacity = 0;
                        visualView.TranslationY = 15;
                        // Worked values: Order 0 waits 100 ms, Order 3 waits 360 + 100 = 460 ms,
                        // and Order 7 gives 840, which is capped to 800 for a 900 ms wait.
                        var staggerDelay = Math.Min(800, Order * 120);
                        // The task is discarded, so the getter returns at once; the animation
                        // itself is marshalled to the main thread because it changes view
                        // properties.
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(staggerDelay + 100);
                            await MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                await Task.WhenAll(
                                    visualView.FadeTo(1, 400, Easing.CubicOut),
                                    visualView.TranslateTo(0, 0, 400, Easing.CubicOut));
                            });
                        });
                    }
                }
                catch (Exception)
                {
                    // Any exception from GetView is replaced by this warning label, which is
                    // cached like a normal view and stays until the cache is reset.
                    _cachedView = new ContentView
                    {
                        Padding = new Thickness(12),
                        Content = new Label
                        {
                            Text = $"⚠️ {Name} 初始化失败，请下拉刷新",
                            TextColor = Colors.Orange,
                            FontSize = 13,
                            HorizontalTextAlignment = TextAlignment.Center
                        }
                    };
                }
                return _cachedView;
            }
        }
    }

    /// <summary>
    /// 强制重建视图（如配置变更后需要刷新 UI）
    /// </summary>
    protected void ResetViewCache()
    {
        // Clearing the reference is enough: the next View read rebuilds through GetView and
        // replays the entry animation.
        lock (_viewLock)
        {
            _cachedView = null;
        }
    }

    /// <summary>
    /// Exposes the protected reset to code outside the subclass hierarchy.
    /// </summary>
    public void ResetViewCachePublic() => ResetViewCache();

    /// <summary>数据服务</summary>
    protected AnalysisHubService? Hub => AnalysisHubService.Instance;

    /// <summary>补齐赔率的数据转换（委托 Hub）</summary>
    protected HistoryStandRow? Repair(LotteryIssue issue)
        => Hub!.Repair(issue, null);

    /// <summary>数据更新通知（子类可重写）</summary>
    public virtual Task OnDataUpdatedAsync(List<LotteryIssue> issues) => Task.CompletedTask;

    // ========== 释放 ==========
    private ModuleMetadata _metadata = new();

    /// <summary>缓存的视图，防止每次 GetView() 重新布局</summary>
    private IView? _cachedView;
    private readonly object _viewLock = new object();
    private System.Windows.Input.ICommand? _disableCommand;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The flag makes repeated Dispose calls do nothing after the first.
        if (!_disposed)
        {
            // The cache is cleared only on an explicit Dispose; the false path just marks the
            // object disposed.
            if (disposing)
            {
                // 释放视图缓存
                lock (_viewLock)
                {
                    _cachedView = null;
                }
            }
            _disposed = true;
        }
    }
    protected bool _disposed;
}
