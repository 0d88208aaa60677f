/*
 * Code-behind for the pattern statistics page: it binds the page to the injected view model and
 * reloads statistics through ForceUpdateStatistics both when the page appears and when a refresh
 * message with a true value arrives. LoadingIndicator is shown before each reload and hidden after
 * it. Changes to the view model's MatchResults trigger a re-measure of the results list on the
 * main thread, and the remaining handlers only write diagnostic output.
 */
using TalleNia.Models;
using TalleNia.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Devices;
using System.Diagnostics;
using TalleNia.Services.Core;
using CommunityToolkit.Mvvm.Messaging;

namespace TalleNia.Views
{
    public partial class PatternStatisticsPage : ContentPage
    {
        /// <summary>
        /// Also serves as the BindingContext, so XAML bindings and the refresh paths all read the
        /// same instance.
        /// </summary>
        private readonly PatternStatisticsViewModel _viewModel;
        private NotificationService _notificationService;

        public PatternStatisticsPage(PatternStatisticsViewModel viewModel)
        {
            InitializeComponent();
            
            _viewModel = viewModel;
            BindingContext = _viewModel;

            // Subscribed once per page instance, so the list is re-measured on every add, remove
            // or reset.
            _viewModel.MatchResults.CollectionChanged += OnListCollectionChanged;

            // 註冊刷新事件
            WeakReferenceMessenger.Default.Register<PatternStatisticsCacheManager.RefreshStatisticsMessage>(this, 
                async (recipient, message) => 
                {
                    // A message carrying false is ignored and causes no reload.
                    if (message.Value)
                    {
                        LoadingIndicator.IsVisible = true;
                        await _viewModel.ForceUpdateStatistics();
                        LoadingIndicator.IsVisible = false;
                    }
                });
        }

        /// <summary>
        /// Runs on each appearance, so statistics are rebuilt every time the page is shown, not
        /// only the first time.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            
            try
            {
                System.Diagnostics.Debug.WriteLine("PatternStatisticsPage.OnAppearing 被調用");
                
                // 顯示加載指示器
                LoadingIndicator.IsVisible = true;
                
                // 嘗試強制刷新統計數據 (這會重置內部狀態)
                await _viewModel.ForceUpdateStatistics();
                
                // 確保數據被正確綁定
                LoadingIndicator.IsVisible = false;
                System.Diagnostics.Debug.WriteLine($"UI 更新完成，當前結果集有 {_viewModel.MatchResults?.Count ?? 0} 條記錄");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"頁面顯示出錯: {ex.Message}");
                await DisplayAlert("錯誤", ex.Message, "確定");
                // Hidden here too, because a throw from ForceUpdateStatistics skips the hide
                // inside the try block.
                LoadingIndicator.IsVisible = false;
            }
        }

        /// <summary>
        /// Returns at once if either control is null and otherwise only logs a warning for an empty
        /// label. It changes neither control.
        /// </summary>
        public static void EnsureVerticalBindingsWork(Label ballLabel, Border circleFrame, string expectedRanking)
        {
            if (ballLabel == null || circleFrame == null)
                return;
            
            // 確保文本可用
            if (string.IsNullOrEmpty(ballLabel.Text))
            {
                Debug.WriteLine("警告：球號文本為空");
            }
        }

        private void OnListCollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            DebugService.WriteInfo($"集合變更事件觸發: {e.Action}");
            // 強制刷新 UI
            MainThread.BeginInvokeOnMainThread(() => {
                ((Microsoft.Maui.IView)MatchResultsCollection).InvalidateMeasure();
            });
        }

        // 在OnDataBound事件中檢查綁定
        private void OnMatchResultsCollectionDataBound(object sender, EventArgs e)
        {
            DebugService.WriteInfo("CollectionView.OnDataBound 事件觸發");
            if (sender is CollectionView cv)
            {
                // Count() walks the whole ItemsSource, and 0 is logged when no source is set.
                DebugService.WriteInfo($"CollectionView 項目數量: {(cv.ItemsSource != null ? ((IEnumerable<object>)cv.ItemsSource).Count() : 0)}");
                DebugService.WriteInfo($"CollectionView ItemTemplate存在: {cv.ItemTemplate != null}");
                
                // 額外檢查
                DebugService.WriteInfo($"CollectionView實際 ItemsSource 類型: {cv.ItemsSource?.GetType().Name}");
                DebugService.WriteInfo($"是否為 ObservableCollection: {cv.ItemsSource is System.Collections.ObjectModel.ObservableCollection<HistoryMatchResult>}");
            }
        }
    }
}
