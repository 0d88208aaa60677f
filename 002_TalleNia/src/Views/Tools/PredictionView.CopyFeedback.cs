/*
 * Holds PredictionView's copy-feedback state: the last copied history item, an optional timer and
 * two button colours.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Maui.Extensions;
using TalleNia.Data;
using TalleNia.Helpers;
using TalleNia.ViewModels;

namespace TalleNia.Views.Tools;

public partial class PredictionView : ContentView
{
    private PredictionHistoryItem? _lastCopiedHistoryItem;
    private IDispatcherTimer? _successBackgroundTimer;
    private readonly Color _defaultButtonColor;
    private static readonly Color SuccessButtonColor = Color.FromArgb("#C62828");

    /// <summary>
    /// Null when BindingContext is unset or not a PredictionViewModel, so callers must check.
    /// </summary>
    private PredictionViewModel? ViewModel => BindingContext as PredictionViewModel;
}
