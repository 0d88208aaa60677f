using System.Text.Json;
using System.Net.Http.Json;
using Microsoft.Maui.Controls;
using TalleNia.Models;
using SkiaSharp;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.ImageFilters;
using LiveChartsCore.SkiaSharpView.SKCharts;
using LiveChartsCore.Themes;

namespace TalleNia.Views
{
    public partial class MivaVikPage : ContentPage
    {
        private sealed partial class PageHelper
        {
        }
    }
}
