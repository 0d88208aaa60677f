/*
 * Keeps a flat, observable list of deduction items for this view. ShowDeductions empties the list,
 * then walks each deduction in the order given and appends its four item lists one after another.
 */
using System.Collections.ObjectModel;
using CP_ChartAnalysis.Core;
using CP_ChartAnalysis.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using TalleNia.Modules.Implements;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using Entry = Microsoft.Maui.Controls.Entry;
using Grid = Microsoft.Maui.Controls.Grid;
using Button = Microsoft.Maui.Controls.Button;
using TapGestureRecognizer = Microsoft.Maui.Controls.TapGestureRecognizer;
using VerticalStackLayout = Microsoft.Maui.Controls.VerticalStackLayout;
using HorizontalStackLayout = Microsoft.Maui.Controls.HorizontalStackLayout;
using Microsoft.Maui.Layouts;
using System.Text.Json;
using System.Collections.Generic;
using Microsoft.Maui.ApplicationModel;
using UraniumUI.Icons.MaterialSymbols;
using TalleNia.Services;

namespace TalleNia.Modules.Implements.Gameplays;

public partial class AggregationHistoryModuleView : ContentView
{
    /// <summary>
    /// An ObservableCollection raises a change notification on Clear and on each Add, so anything
    /// bound to it updates step by step.
    /// </summary>
    private ObservableCollection<DeductionItem> _cachedHistoryItems = new();
    private HashSet<string> _confirmedExpectations = new HashSet<string>();
    private CP_ChartAnalysis.Core.Services.FeatureGateService _gateService;

    /// <summary>
    /// 列出各次推演的特肖、平肖、平尾、特码各项；先按开奖结果重新标记命中（SyncDetailedItems）。
    /// </summary>
    public void ShowDeductions(IEnumerable<DeductionResult> deductions)
    {
        // Clearing first means a repeated call replaces the earlier list instead of appending to
        // it.
        _cachedHistoryItems.Clear();
        foreach (var deduction in deductions)
        {
            deduction.SyncDetailedItems();
            // For two deductions with 2, 1, 1 and 3 items each, this gives 14 entries, with all
            // seven of the first deduction before the second's.
            foreach (var item in deduction.TeXiaoItems.Concat(deduction.PingxiaoItems).Concat(deduction.PingweiItems).Concat(deduction.TemaItems))
            {
                _cachedHistoryItems.Add(item);
            }
        }
    }
}
