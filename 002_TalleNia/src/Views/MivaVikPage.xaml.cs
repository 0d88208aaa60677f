/*
 * Builds a page that loads its XAML layout, then assigns a new MivaVikViewModel and a title,
 * logging any failure instead of throwing it.
 */
using Microsoft.Maui.Controls;
using TalleNia.ViewModels;
using TalleNia.Services;
using CP_ChartAnalysis.Business.Services.AI;
using System;

namespace TalleNia.Views;

public partial class MivaVikPage : ContentPage
{
    public MivaVikPage()
    {
        InitializeComponent();
        // If the view model constructor throws, the page is still created, but without this
        // binding context or the title.
        try 
        {
            // 如果 XAML 绑定在特定环境下 (如 .NET 9 Android) 失效，强制执行代码绑定
            this.BindingContext = new MivaVikViewModel();
            this.Title = "家益";
            Console.WriteLine("[MivaVikPage] Constructor finished, BindingContext set.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MivaVikPage Init Error] {ex.Message}");
        }
    }
}
