// Stand-in for the LiveChartsCore.SkiaSharpView.Maui package, which no registry serves here: only the
// members TalleNia calls. The chart controls hold their bound series and axes; those types, and any
// drawing of them, come from the served LiveChartsCore.SkiaSharpView package.
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;

namespace LiveChartsCore.SkiaSharpView.Maui;

public static class LiveChartsMauiExtensions
{
    /// <summary>Configures LiveCharts with its SkiaSharp defaults (plus the caller's settings).</summary>
    public static MauiAppBuilder UseLiveCharts(this MauiAppBuilder builder, Action<LiveChartsSettings>? configure = null)
    {
        LiveCharts.Configure(settings =>
        {
            settings.UseDefaults();
            configure?.Invoke(settings);
        });
        return builder;
    }
}

/// <summary>A Cartesian chart: holds Series, XAxes and YAxes.</summary>
public class CartesianChart : ContentView
{
    /// <summary>
    /// Only Series, XAxes and YAxes exist here, and nothing draws them; the LiveCharts control also
    /// has title, legend, tooltip and zoom properties and renders the series on its own canvas.
    /// </summary>
    public static readonly BindableProperty SeriesProperty =
        BindableProperty.Create(nameof(Series), typeof(IEnumerable<ISeries>), typeof(CartesianChart), Array.Empty<ISeries>());

    public static readonly BindableProperty XAxesProperty =
        BindableProperty.Create(nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart), null,
            defaultValueCreator: _ => new ICartesianAxis[] { new Axis() });

    public static readonly BindableProperty YAxesProperty =
        BindableProperty.Create(nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart), null,
            defaultValueCreator: _ => new ICartesianAxis[] { new Axis() });

    public IEnumerable<ISeries> Series
    {
        get => (IEnumerable<ISeries>)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public IEnumerable<ICartesianAxis> XAxes
    {
        get => (IEnumerable<ICartesianAxis>)GetValue(XAxesProperty);
        set => SetValue(XAxesProperty, value);
    }

    public IEnumerable<ICartesianAxis> YAxes
    {
        get => (IEnumerable<ICartesianAxis>)GetValue(YAxesProperty);
        set => SetValue(YAxesProperty, value);
    }
}

/// <summary>A polar chart: holds Series, AngleAxes and RadiusAxes.</summary>
public class PolarChart : ContentView
{
    /// <summary>
    /// As with CartesianChart, only these three properties exist and no polar drawing happens.
    /// </summary>
    public static readonly BindableProperty SeriesProperty =
        BindableProperty.Create(nameof(Series), typeof(IEnumerable<ISeries>), typeof(PolarChart), Array.Empty<ISeries>());

    public static readonly BindableProperty AngleAxesProperty =
        BindableProperty.Create(nameof(AngleAxes), typeof(IEnumerable<IPolarAxis>), typeof(PolarChart), null,
            defaultValueCreator: _ => new IPolarAxis[] { new PolarAxis() });

    public static readonly BindableProperty RadiusAxesProperty =
        BindableProperty.Create(nameof(RadiusAxes), typeof(IEnumerable<IPolarAxis>), typeof(PolarChart), null,
            defaultValueCreator: _ => new IPolarAxis[] { new PolarAxis() });

    public IEnumerable<ISeries> Series
    {
        get => (IEnumerable<ISeries>)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public IEnumerable<IPolarAxis> AngleAxes
    {
        get => (IEnumerable<IPolarAxis>)GetValue(AngleAxesProperty);
        set => SetValue(AngleAxesProperty, value);
    }

    public IEnumerable<IPolarAxis> RadiusAxes
    {
        get => (IEnumerable<IPolarAxis>)GetValue(RadiusAxesProperty);
        set => SetValue(RadiusAxesProperty, value);
    }
}
