/*
 * Adds cache state to the page as one piece of a partial class: a thread-safe dictionary of
 * LargeOdd lists keyed by string, the time of its last update, a constant day limit and an HTTP
 * client. It declares no methods of its own, so any code that reads or changes this state sits
 * elsewhere in the class.
 */
using TalleNia.Services;
using TalleNia.Models;
using System.Net.Http.Json;
using System.Text.Json;
using System.Linq.Expressions;
using System.Net.Http;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using CP_ChartAnalysis.Core.Services;
using System.Numerics;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Animations;
using System.Data.Common;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Maui.Controls.Compatibility;
using Microsoft.Maui.Controls.Xaml;
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.Collections;
using System.Text.Json.Serialization;
using TalleNia.ViewModels;
using System.Timers;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using System.Security.Cryptography;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.Geo;
using LiveChartsCore.Kernel;
using Microsoft.Maui.Controls.Shapes;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using UraniumUI.Material.Controls;

namespace TalleNia.Views
{
    public partial class PingxiaoPage : ContentPage
        {
            /// <summary>
            /// Fixed at 3; as a const, its value is compiled into every place that uses it.
            /// </summary>
            private const int MaxMissingHistoryDays = 3;
            /// <summary>
            /// ConcurrentDictionary lets several threads add or read entries without a lock, but
            /// the List values stored in it are not synchronized themselves.
            /// </summary>
            private ConcurrentDictionary<string, List<CP_ChartAnalysis.Core.Services.ComplexChartAnalysisService.LargeOdd>> _largeOddsCache = new();
            /// <summary>
            /// Starts at DateTime.MinValue, which comes before any real timestamp.
            /// </summary>
            private DateTime _lastCacheUpdate = DateTime.MinValue;
            /// <summary>
            /// One client is created with each page instance, using default settings.
            /// </summary>
            private readonly HttpClient _httpClient = new HttpClient();
        }
}
