using CP_ChartAnalysis;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Models;
using Microsoft.Maui.Controls;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Platform;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Maui;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json;
using CP_ChartAnalysis.Core;

using CommunityToolkit.Maui.Views;

namespace TalleNia.Modules.Implements.AIAnalysis;

public partial class AIAnalysisView : ContentView
{
}
