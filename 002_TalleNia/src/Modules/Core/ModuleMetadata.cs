/*
 * Holds a module's descriptive and ordering flags as observable properties generated by the
 * toolkit. ModuleManager.OrderModules reads IsStickyTop and IsPinned, and IsPinned is saved with
 * each module's config.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalleNia.Modules.Core;

/// <summary>
/// 模块元数据：分类、图标、置顶/星标状态与版本信息。
/// 置顶与星标会在模块管理页即时刷新，故为可观察属性。
/// </summary>
public partial class ModuleMetadata : ObservableObject
{
    [ObservableProperty]
    private string category = string.Empty;

    [ObservableProperty]
    private string icon = string.Empty;

    /// <summary>置顶模块始终排在最前，且不出现在开屏选择页</summary>
    [ObservableProperty]
    private bool isStickyTop;

    /// <summary>星标模块排在置顶模块之后、普通模块之前</summary>
    [ObservableProperty]
    private bool isPinned;

    [ObservableProperty]
    private string version = "1.0.0";

    [ObservableProperty]
    private string author = string.Empty;
}
