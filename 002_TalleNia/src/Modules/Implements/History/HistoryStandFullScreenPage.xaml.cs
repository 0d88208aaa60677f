/*
 * Modal page whose bindings come from the view model given to its constructor; row and ball taps
 * are forwarded to that view model's commands, and closing pops the modal.
 */
using TalleNia.Models;
using TalleNia.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using System;
using System.Runtime.CompilerServices;

namespace TalleNia.Modules.Implements.History;

public partial class HistoryStandFullScreenPage : ContentPage
{
    public HistoryStandFullScreenPage(HistoryStandViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    private async void OnCloseTapped(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    private void OnRowTapped(object sender, TappedEventArgs e)
    {
        // Taps from anything but a Border bound to a row are ignored.
        if (sender is Border border && border.BindingContext is HistoryStandRow row)
        {
            if (BindingContext is HistoryStandViewModel vm)
            {
                vm.CopyRowCommand.Execute(row);
            }
        }
    }

    private void OnBallTapped(object sender, TappedEventArgs e)
    {
        // The ball arrives as the tap's command parameter; non-string parameters are ignored.
        if (e.Parameter is string ballStr)
        {
            if (BindingContext is HistoryStandViewModel vm)
            {
                vm.HighlightCommand.Execute(ballStr);
            }
        }
    }
}
