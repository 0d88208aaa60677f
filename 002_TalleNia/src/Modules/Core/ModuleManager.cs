/*
 * Owns the single registry of all modules and drives their lifecycle on the host page. The
 * constructor registers every module with a default order, subscribes to data-arrival messages and
 * starts loading saved settings. ActivateModulesAsync and the management page await
 * EnsureLoadedAsync before relying on enabled flags or order. Activation initializes each enabled
 * module once, activates it once, then pushes recent draws for the current lottery type; later
 * arrivals are pushed automatically. Settings are written per module through ModuleConfigLoader,
 * and a semaphore serializes the saves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Data.Services;
using Microsoft.Maui.ApplicationModel;
using TalleNia.AppMessages;
using TalleNia.Modules.Implements.AIAnalysis;
using TalleNia.Modules.Implements.Gameplays;
using TalleNia.Modules.Implements.History;
using TalleNia.Modules.Implements.Monitoring;
using TalleNia.Modules.Implements.Trend;
using TalleNia.Services;

namespace TalleNia.Modules.Core;

/// <summary>
/// 模块管理器：登记应用的全部功能模块，负责排序（置顶 → 星标 → Order）、启用状态、
/// 激活/停用生命周期、向激活模块分发当前彩种的开奖数据，以及通过 ModuleConfigLoader 持久化。
/// </summary>
public partial class ModuleManager : ObservableObject
{
    /// <summary>
    /// Lazy creates the instance on first use, once even under concurrent access, so loading and
    /// the message subscription happen a single time.
    /// </summary>
    private static readonly Lazy<ModuleManager> _instance = new(() => new ModuleManager());
    public static ModuleManager Instance => _instance.Value;

    /// <summary>管理器自身状态（首次运行、全局风格）的配置文件名</summary>
    private const string ManagerConfigId = "module_manager";

    /// <summary>分发给模块的历史期数</summary>
    private const int ModuleDataDepth = 50;

    /// <summary>全部已登记模块（登记顺序）</summary>
    public ObservableCollection<ModuleBase> AllModules { get; } = new();

    /// <summary>当前启用的模块（已排序，供 ModuleHostPage 显示）</summary>
    public ObservableCollection<ModuleBase> ActiveModules { get; } = new();

    [ObservableProperty]
    private string globalStyle = "Default";

    /// <summary>开屏模块选择尚未完成</summary>
    public bool IsFirstRun { get; private set; } = true;

    /// <summary>
    /// Holds the ids whose InitializeAsync has started or succeeded. An id is removed again only
    /// when initialization throws.
    /// </summary>
    private readonly HashSet<string> _initialized = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the ids whose OnActivateAsync has been called. Deactivating or disabling removes an
    /// id, so the next activation calls it again.
    /// </summary>
    private readonly HashSet<string> _activated = new(StringComparer.Ordinal);
    /// <summary>
    /// One shared task: every EnsureLoadedAsync caller awaits the same load, and a failed load
    /// surfaces its exception to each of them.
    /// </summary>
    private readonly Task _loadTask;

    /// <summary>保存依次进行，后一次保存总是写入最新状态</summary>
    private readonly System.Threading.SemaphoreSlim _saveGate = new(1, 1);

    private ModuleManager()
    {
        var modules = new ModuleBase[]
        {
            new MultiSeedLatestResultModule(),
            new HistoryStandModule(),
            new MonitorModule(),
            new ColorWaveModule(),
            new DragonTigerModule(),
            new TrendModule(),
            new ZhengTeLianMaModule(),
            new HistoryBackModule(),
            new ShakeModule(),
            new MivaVikModule(),
            new TemaModule(),
            new StrategicRadarModule(),
            new BacktestModule(),
            new AggregationHistoryModule(),
        };

        // Modules get Order 1 to 14 by registration position. LoadSettingsAsync later replaces
        // this only for modules that have a saved config.
        for (int i = 0; i < modules.Length; i++)
        {
            // 默认按登记顺序排列，配置加载后覆盖
            modules[i].Order = i + 1;
            AllModules.Add(modules[i]);
        }

        // 当前彩种写入新数据后，刷新已激活模块
        WeakReferenceMessenger.Default.Register<DataHydratedMessage>(this, (r, m) =>
        {
            // Ignores batches with no new rows and batches for a lottery type other than the
            // current one. The push then runs fire-and-forget.
            if (m.NewCount <= 0 || !LotterySyncManager.IsSameLottery(m.LotteryType, GlobalDataManager.CurrentLotteryType)) return;
            // 新数据刚同步完成，无需再拉取最新一期
            _ = PushDataToActiveModulesAsync(syncLatest: false);
        });

        // Started last because LoadSettingsAsync walks AllModules, which must already be filled.
        _loadTask = LoadSettingsAsync();
    }

    /// <summary>等待持久化配置加载完成</summary>
    public Task EnsureLoadedAsync() => _loadTask;

    // ========== 生命周期 ==========

    /// <summary>
    /// 激活全部启用模块：首次使用时初始化，再调用 OnActivateAsync，并推送当前彩种数据。
    /// </summary>
    public async Task ActivateModulesAsync()
    {
        // Order matters: settings load before the rebuild so enabled flags and order are final,
        // and each module is initialized before it is activated.
        await EnsureLoadedAsync();
        RebuildActiveModules(false);

        foreach (var module in ActiveModules.ToList())
        {
            try
            {
                await WarmModuleIfNeededAsync(module);
                // HashSet.Add returns false for an id already present, so repeated calls activate
                // each module once until it is deactivated. A failure in one module is logged and
                // the loop continues.
                if (_activated.Add(module.Id))
                {
                    await module.OnActivateAsync();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ModuleManager] 激活失败 {module.Id}: {ex.Message}");
            }
        }

        // Data is pushed only after the loop, preceded by a fresh sync of the latest draw.
        await PushDataToActiveModulesAsync(syncLatest: true);
    }

    /// <summary>停用全部已激活模块（宿主页离开时）</summary>
    public async Task DeactivateModulesAsync()
    {
        // Walks a snapshot of AllModules filtered to activated ids. Each id is removed even when
        // OnDeactivateAsync throws. Initialization state is kept, so a later activation skips
        // InitializeAsync.
        foreach (var module in AllModules.Where(m => _activated.Contains(m.Id)).ToList())
        {
            try
            {
                await module.OnDeactivateAsync();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ModuleManager] 停用失败 {module.Id}: {ex.Message}");
            }
            _activated.Remove(module.Id);
        }
    }

    /// <summary>关闭单个模块（模块卡片上的关闭命令）</summary>
    public async Task DisableModuleAsync(ModuleBase module)
    {
        if (module == null) return;
        module.IsEnabled = false;
        // OnDeactivateAsync runs only for a module that was activated. The save below is awaited,
        // unlike SaveSettingsImmediate.
        if (_activated.Remove(module.Id))
        {
            await module.OnDeactivateAsync();
        }
        RebuildActiveModules(false);
        await SaveSettingsAsync();
    }

    /// <summary>
    /// 收进仓库：停用模块并释放其视图缓存（开屏未选中的模块）。
    /// </summary>
    public async Task RetireModuleToWarehouseAsync(ModuleBase module)
    {
        if (module == null) return;
        module.IsEnabled = false;
        if (_activated.Remove(module.Id))
        {
            await module.OnDeactivateAsync();
        }
        // Unlike DisableModuleAsync, this neither rebuilds ActiveModules nor saves.
        module.ResetViewCachePublic();
    }

    /// <summary>预热：启用的模块若尚未初始化则初始化</summary>
    public async Task WarmModuleIfNeededAsync(ModuleBase module)
    {
        // Disabled modules are never initialized here.
        if (module == null || !module.IsEnabled) return;
        // The id is marked before awaiting, so a concurrent call returns at once instead of
        // initializing the module a second time.
        if (!_initialized.Add(module.Id)) return;
        try
        {
            await module.InitializeAsync();
        }
        catch
        {
            // 下次仍可重试初始化
            _initialized.Remove(module.Id);
            throw;
        }
    }

    /// <summary>开屏选择完成：记录并立即保存</summary>
    public void CompleteFirstRun()
    {
        // Saving immediately makes the stored FirstRunCompleted true, which LoadSettingsAsync
        // turns back into IsFirstRun false.
        IsFirstRun = false;
        SaveSettingsImmediate();
    }

    // ========== 排序与显示 ==========

    /// <summary>
    /// 按 置顶 → 星标 → Order 重建 ActiveModules；resetViewCache 为 true 时让模块下次重建视图（配置/风格变更后）。
    /// </summary>
    public void RebuildActiveModules(bool resetViewCache)
    {
        void Apply()
        {
            // Booleans sort descending, so true comes first. Example: sticky A with Order 9,
            // pinned B with Order 5 and plain C with Order 1 come out A, B, C. Within a group,
            // Order ascends; equal Order keeps the input order because LINQ ordering is stable.
            var ordered = OrderModules(AllModules.Where(m => m.IsEnabled)).ToList();
            if (resetViewCache)
            {
                foreach (var module in ordered) module.ResetViewCachePublic();
            }

            // ActiveModules is bound to the host page, so it changes only on the main thread. Off
            // that thread, Apply is queued and this method returns before the collection changes.
            ActiveModules.Clear();
            foreach (var module in ordered) ActiveModules.Add(module);
        }

        if (MainThread.IsMainThread) Apply();
        else MainThread.BeginInvokeOnMainThread(Apply);
    }

    /// <summary>模块排序规则（管理页与宿主页共用）</summary>
    public static IEnumerable<ModuleBase> OrderModules(IEnumerable<ModuleBase> modules)
        => modules
            .OrderByDescending(m => m.Metadata.IsStickyTop)
            .ThenByDescending(m => m.Metadata.IsPinned)
            .ThenBy(m => m.Order);

    /// <summary>全局风格：应用到每个模块并保存</summary>
    public void SetGlobalStyle(string style)
    {
        // Blank styles are ignored. A valid style is applied to every module, enabled or not, and
        // view caches are reset so views rebuild in the new style.
        if (string.IsNullOrWhiteSpace(style)) return;
        GlobalStyle = style;
        foreach (var module in AllModules) module.CurrentStyle = style;
        RebuildActiveModules(true);
        SaveSettingsImmediate();
    }

    // ========== 数据分发 ==========

    private async Task PushDataToActiveModulesAsync(bool syncLatest)
    {
        List<LotteryIssue> issues;
        try
        {
            // 先同步当前彩种最新一期，缓存已够深时也能带上新开出的一期
            if (syncLatest) await LotterySyncManager.Instance.SyncLatestAsync(GlobalDataManager.CurrentLotteryType);
            // Fetches up to ModuleDataDepth (50) recent issues of the current lottery type. A
            // failure in sync or fetch is logged, and nothing is pushed.
            issues = await LotterySyncManager.Instance.GetRecentIssuesAsync(GlobalDataManager.CurrentLotteryType, ModuleDataDepth);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[ModuleManager] 获取开奖数据失败: {ex.Message}");
            return;
        }
        // An empty result pushes nothing, so modules keep their previous data.
        if (issues.Count == 0) return;

        // Targets are enabled modules that have been initialized, whether or not they are
        // activated, captured before switching threads. Every target receives the same list
        // instance.
        var targets = AllModules.Where(m => m.IsEnabled && _initialized.Contains(m.Id)).ToList();
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            foreach (var module in targets)
            {
                try
                {
                    // Each module is awaited in turn on the main thread. One module's failure is
                    // logged and does not stop the others.
                    await module.OnDataUpdatedAsync(issues);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[ModuleManager] 模块数据更新失败 {module.Id}: {ex.Message}");
                }
            }
        });
    }

    // ========== 持久化 ==========

    /// <summary>立即开始保存全部模块配置（不等待写盘完成）</summary>
    public void SaveSettingsImmediate()
    {
        // The task is discarded, so the caller continues at once and any exception from the save
        // is not observed here.
        _ = SaveSettingsAsync();
    }

    private async Task SaveSettingsAsync()
    {
        // Only one save runs at a time. A queued save reads module state only once it gets the
        // gate, so it writes whatever is current at that moment.
        await _saveGate.WaitAsync();
        try
        {
            await SaveSettingsCoreAsync();
        }
        finally
        {
            _saveGate.Release();
        }
    }

    private async Task SaveSettingsCoreAsync()
    {
        // Writes one config per module from a snapshot of AllModules, then the manager's own
        // state.
        foreach (var module in AllModules.ToList())
        {
            await ModuleConfigLoader.SaveConfigAsync(module.Id, new ModuleConfig
            {
                IsEnabled = module.IsEnabled,
                Order = module.Order,
                IsPinned = module.Metadata.IsPinned,
                CurrentStyle = module.CurrentStyle
            });
        }

        await ModuleConfigLoader.SaveConfigAsync(ManagerConfigId, new ModuleManagerConfig
        {
            FirstRunCompleted = !IsFirstRun,
            GlobalStyle = GlobalStyle
        });
    }

    private async Task LoadSettingsAsync()
    {
        // All files are read before any module is touched. A missing module file leaves no entry,
        // and that module keeps its registration defaults.
        var state = await ModuleConfigLoader.LoadConfigAsync<ModuleManagerConfig>(ManagerConfigId);
        var configs = new Dictionary<string, ModuleConfig>(StringComparer.Ordinal);
        foreach (var module in AllModules.ToList())
        {
            var config = await ModuleConfigLoader.LoadConfigAsync<ModuleConfig>(module.Id);
            if (config != null) configs[module.Id] = config;
        }

        void Apply()
        {
            // With no saved manager state, IsFirstRun stays true and GlobalStyle stays Default.
            if (state != null)
            {
                IsFirstRun = !state.FirstRunCompleted;
                if (!string.IsNullOrWhiteSpace(state.GlobalStyle)) GlobalStyle = state.GlobalStyle;
            }

            foreach (var module in AllModules)
            {
                if (!configs.TryGetValue(module.Id, out var config)) continue;
                module.IsEnabled = config.IsEnabled;
                module.Order = config.Order;
                module.Metadata.IsPinned = config.IsPinned;
                // A blank style in a saved config is ignored.
                if (!string.IsNullOrWhiteSpace(config.CurrentStyle)) module.CurrentStyle = config.CurrentStyle;
            }
        }

        // The loaded values are applied on the main thread, awaiting the switch when loading
        // finished on another thread.
        if (MainThread.IsMainThread) Apply();
        else await MainThread.InvokeOnMainThreadAsync(Apply);
    }

    /// <summary>单个模块的持久化配置（ModuleConfigs/{id}.json）</summary>
    internal sealed class ModuleConfig
    {
        public bool IsEnabled { get; set; } = true;
        public int Order { get; set; }
        public bool IsPinned { get; set; }
        public string CurrentStyle { get; set; } = "Default";
    }

    /// <summary>管理器状态（ModuleConfigs/module_manager.json）</summary>
    internal sealed class ModuleManagerConfig
    {
        public bool FirstRunCompleted { get; set; }
        public string GlobalStyle { get; set; } = "Default";
    }
}
