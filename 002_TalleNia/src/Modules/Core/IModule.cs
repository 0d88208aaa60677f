/*
 * Declares what the module manager needs from each module: identity and metadata, the enable flag,
 * order and style it saves, a cached view, and lifecycle calls. InitializeAsync, OnActivateAsync
 * and OnDeactivateAsync bracket a module's use, and OnDataUpdatedAsync receives each new batch of
 * draws.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui;
using CP_ChartAnalysis.Data.Models;

namespace TalleNia.Modules.Core;

/// <summary>
/// 功能模块接口（ModuleManager 按此契约注册、排序、激活模块）
/// </summary>
public interface IModule
{
    string Id { get; }
    string Name { get; }
    string Description { get; }
    ModuleMetadata Metadata { get; }

    bool IsEnabled { get; set; }
    int Order { get; set; }
    string CurrentStyle { get; set; }

    /// <summary>缓存的模块视图</summary>
    IView View { get; }

    Task InitializeAsync();
    Task OnActivateAsync();
    Task OnDeactivateAsync();

    /// <summary>当前彩种的开奖数据更新（最新一期在前）</summary>
    Task OnDataUpdatedAsync(List<LotteryIssue> issues);
}
