/*
 * Gameplay module that only hosts the radar chart. Its scores and redrawing come from
 * StrategicRadarViewModel, which is set as the view's binding context.
 */
using Microsoft.Maui;
using TalleNia.Modules.Core;
using TalleNia.ViewModels;

namespace TalleNia.Modules.Implements.Gameplays;

/// <summary>
/// 战略雷达模块：十二生肖智囊综合分雷达图（StrategicRadarViewModel 随全局数据刷新重绘）。
/// </summary>
public class StrategicRadarModule : ModuleBase
{
    private StrategicRadarView? _view;

    public override string Id => "strategic_radar";
    public override string Name => "战略雷达";
    public override string Description => "近50期十二生肖智囊综合分雷达图。";

    public StrategicRadarModule()
    {
        Metadata = new ModuleMetadata
        {
            Category = "Gameplays",
            Icon = "radar"
        };
    }

    /// <summary>
    /// Created on the first request and reused afterwards.
    /// </summary>
    public override IView GetView() => _view ??= new StrategicRadarView { BindingContext = new StrategicRadarViewModel() };
}
