using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using CP_ChartAnalysis.Business.Models;
using Microsoft.AspNetCore.SignalR.Client;
using UraniumUI.Icons.MaterialSymbols;

namespace TalleNia.Modules.Implements.Deduction;

public partial class AdvancedAnalyticsView : ContentView
{
    /// <summary>
    /// Nullable because no cancellable operation may be running; check for null before cancelling
    /// or disposing.
    /// </summary>
    private CancellationTokenSource? _cts;
}
