using LiveChartsCore.SkiaSharpView;

namespace TalleNia.Helpers;

/// <summary>
/// 图表坐标轴的构建（趋势图、命中图、雷达图共用）
/// </summary>
public static class ChartHelper
{
    /// <summary>
    /// 以文字标签为刻度的坐标轴（期号、生肖等）
    /// </summary>
    public static Axis[] LabelAxes(IEnumerable<string> labels, string? name = null)
        => new[] { new Axis { Labels = labels.ToArray(), Name = name, LabelsRotation = 0 } };

    /// <summary>
    /// 数值坐标轴，可限定上下限
    /// </summary>
    public static Axis[] ValueAxes(double? min, double? max, string? name = null)
        => new[] { new Axis { MinLimit = min, MaxLimit = max, Name = name } };

    /// <summary>
    /// 雷达图的角度轴（每个标签一个方向）
    /// </summary>
    public static PolarAxis[] AngleAxes(IEnumerable<string> labels)
        => new[] { new PolarAxis { Labels = labels.ToArray(), LabelsRotation = LiveChartsCore.LiveCharts.TangentAngle } };

    /// <summary>
    /// 雷达图的半径轴
    /// </summary>
    public static PolarAxis[] RadiusAxes(double min, double max)
        => new[] { new PolarAxis { MinLimit = min, MaxLimit = max } };
}
