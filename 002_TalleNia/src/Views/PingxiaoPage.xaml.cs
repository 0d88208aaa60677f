/*
 * Builds a page bound to an injected view model, sets its content from code, and disposes the view
 * model when the page unloads.
 */
using TalleNia.Controls;
using TalleNia.Services;
using TalleNia.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;
using System;
using System.Threading.Channels;

namespace TalleNia.Views;

public partial class PingxiaoPage : ContentPage
{
    public PingxiaoPage(PingxiaoViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        // Assigning Content after InitializeComponent replaces whatever content the markup set.
        Content = BuildAnalysisContent();

        // Dispose the ViewModel when leaving the page.
        Unloaded += (s, e) => (BindingContext as IDisposable)?.Dispose();
    }
}
