/*
 * Backs the module management page with two bindable lists built from ModuleManager.Instance. Each
 * editing command changes a module's flag or Order, then SaveAndRebuild starts a save, re-sorts
 * the host page's active modules and regenerates both lists. Rows are never edited in place, so
 * the page always mirrors the manager's state. Ordering commands act on positions in the enabled
 * list and renumber Order from 1 to n.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TalleNia.Modules.Core;

/// <summary>
/// 模块管理页视图模型：启用/未启用列表、星标、启停、排序，变更即时保存并重建首页模块。
/// </summary>
public partial class ModuleManagementViewModel : ObservableObject
{
    public ObservableCollection<ModuleListItem> EnabledModules { get; } = new();
    public ObservableCollection<ModuleListItem> DisabledModules { get; } = new();

    [ObservableProperty]
    private string statusMessage = string.Empty;

    private static ModuleManager Manager => ModuleManager.Instance;

    [RelayCommand]
    private async Task RefreshList()
    {
        // Waits for the persisted configuration first; building the lists earlier would show
        // registration defaults.
        await Manager.EnsureLoadedAsync();
        BuildLists();
    }

    /// <summary>拖拽或“保存排序”后：按启用列表的当前顺序写回 Order 并保存</summary>
    [RelayCommand]
    private void ReorderCompleted()
    {
        // Reads the order the view left in EnabledModules after a drag, so this must run before
        // anything rebuilds the lists.
        ApplyOrder(EnabledModules.Select(i => i.Module).ToList());
        StatusMessage = "排序已保存";
    }

    [RelayCommand]
    private void TogglePin(ModuleBase? module)
    {
        if (module == null) return;
        // Flipping the pin moves the module into or out of the pinned group on the next sort,
        // whatever its Order.
        module.Metadata.IsPinned = !module.Metadata.IsPinned;
        SaveAndRebuild();
        StatusMessage = module.Metadata.IsPinned ? $"已星标：{module.Name}" : $"已取消星标：{module.Name}";
    }

    [RelayCommand]
    private void ToggleModule(ModuleBase? module)
    {
        if (module == null) return;
        module.IsEnabled = !module.IsEnabled;
        // Example: if the other enabled modules have Order 1, 2 and 5, the newly enabled one gets
        // 6. With no other module enabled, DefaultIfEmpty(0) gives 1. Disabling leaves Order
        // unchanged.
        if (module.IsEnabled)
        {
            // 新启用的模块排到启用列表末尾
            module.Order = Manager.AllModules.Where(m => m.IsEnabled && m != module).Select(m => m.Order).DefaultIfEmpty(0).Max() + 1;
        }
        SaveAndRebuild();
        StatusMessage = module.IsEnabled ? $"已启用：{module.Name}" : $"已停用：{module.Name}";
    }

    [RelayCommand]
    private void MoveToTop(ModuleBase? module) => Move(module, (list, index) => 0);

    [RelayCommand]
    private void MoveUp(ModuleBase? module) => Move(module, (list, index) => index - 1);

    [RelayCommand]
    private void MoveDown(ModuleBase? module) => Move(module, (list, index) => index + 1);

    [RelayCommand]
    private void MoveToBottom(ModuleBase? module) => Move(module, (list, index) => list.Count - 1);

    /// <summary>
    /// Shared by the four move commands. The target function maps the list and current index to the
    /// wanted index, which is then clamped into range.
    /// </summary>
    private void Move(ModuleBase? module, System.Func<System.Collections.Generic.List<ModuleBase>, int, int> target)
    {
        if (module == null) return;
        var list = EnabledModules.Select(i => i.Module).ToList();
        var index = list.IndexOf(module);
        // Modules absent from the enabled list, such as disabled ones, cannot be moved.
        if (index < 0) return;

        // Example: MoveUp at index 0 asks for -1, which clamps to 0 and equals the index, so
        // nothing is saved. MoveToBottom on a list of 4 asks for 3.
        var newIndex = System.Math.Clamp(target(list, index), 0, list.Count - 1);
        if (newIndex == index) return;

        // Removing and then inserting at the target index shifts every module in between by one
        // place.
        list.RemoveAt(index);
        list.Insert(newIndex, module);
        ApplyOrder(list);
    }

    private void ApplyOrder(System.Collections.Generic.List<ModuleBase> ordered)
    {
        // Only the listed modules are renumbered, 1 to n by position; disabled modules keep their
        // previous Order. OrderModules ranks sticky-top and pinned above Order, so a new position
        // takes effect only within the module's own group.
        for (int i = 0; i < ordered.Count; i++)
        {
            ordered[i].Order = i + 1;
        }
        SaveAndRebuild();
    }

    private void SaveAndRebuild()
    {
        // The save is started but not awaited, and the host page's modules are re-sorted without
        // discarding their cached views.
        Manager.SaveSettingsImmediate();
        Manager.RebuildActiveModules(false);
        BuildLists();
    }

    private void BuildLists()
    {
        // Both collections are cleared and refilled with new rows, so display indexes always match
        // the current sort. The disabled list follows registration order.
        EnabledModules.Clear();
        DisabledModules.Clear();

        int index = 1;
        foreach (var module in ModuleManager.OrderModules(Manager.AllModules.Where(m => m.IsEnabled)))
        {
            EnabledModules.Add(new ModuleListItem(module, this, index++, showIndex: true));
        }

        foreach (var module in Manager.AllModules.Where(m => !m.IsEnabled))
        {
            DisabledModules.Add(new ModuleListItem(module, this, 0, showIndex: false));
        }
    }
}

/// <summary>
/// 模块管理列表中的一行：模块本身、所属视图模型（供行内命令绑定）与序号。
/// </summary>
public class ModuleListItem
{
    /// <summary>
    /// Owner lets each row bind its buttons to the page's commands, which take the row's Module as
    /// their parameter.
    /// </summary>
    public ModuleListItem(ModuleBase module, ModuleManagementViewModel owner, int displayIndex, bool showIndex)
    {
        Module = module;
        Owner = owner;
        DisplayIndex = displayIndex;
        ShowIndex = showIndex;
    }

    public ModuleBase Module { get; }
    public ModuleManagementViewModel Owner { get; }

    /// <summary>启用列表中的序号（从 1 开始）</summary>
    public int DisplayIndex { get; }

    /// <summary>仅启用列表显示序号与排序按钮</summary>
    public bool ShowIndex { get; }
}

/// <summary>
/// 模块卡片图标字形（FA 字体：星标与上下箭头；置顶数字沿用 Material 的 exposure_* 字形码）。
/// </summary>
public static class ModuleCardIconCodes
{
    public const string Star = "\uf006";
    public const string StarFilled = "\uf005";
    public const string ChevronUp = "\uf077";
    public const string ChevronDown = "\uf078";
    public const string ExposureZero = "\ue3cf";
    public const string ExposurePlus2 = "\ue3ce";
}
