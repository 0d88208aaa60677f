using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Compatibility;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using Microsoft.Extensions.Logging;
using TalleNia.ViewModels;
using TalleNia.Views;
using TalleNia.Services;
using CP_ChartAnalysis;
using Microsoft.Maui.LifecycleEvents;
using System.Reflection;
using SkiaSharp.Views.Maui.Controls.Hosting;
using LiveChartsCore.SkiaSharpView.Maui;
using UraniumUI;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Interfaces;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Services.AI;
using CP_ChartAnalysis.Business.Interfaces;
using TalleNia.Services.AI;
using TalleNia.Services.Logging;
using CommunityToolkit.Maui;

namespace TalleNia;

public static class MauiProgram
{
    /// <summary>应用的服务容器（构建完成后可用）</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public static MauiApp CreateMauiApp()
    {
        LogHelper.LogInfo("【MauiProgram】- 正在构建 MAUI 应用程序实例...");

        try
        {
            // 注册编码提供程序，解决部分 .NET 环境下 GB2312 不可用的问题
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            // 连接 AI 上下文桥接器 (解决 Business 库无法直接访问 App 项目问题)
            AIContextBridgeRegistry.Instance = TalleNia.Services.AI.AIContextBridge.Instance;
            

            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .UseMauiCompatibility()
                .UseMauiCommunityToolkit()
                .UseUraniumUI()
                .UseUraniumUIMaterial()
                .UseSkiaSharp()
                .UseLiveCharts()
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSans");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                    
                    // 必须添加该字体以支持新版图标
                    fonts.AddMaterialSymbolsFonts();
                });

            // 统一使用单例，保证核心数据状态全局唯一
            builder.Services.AddSingleton<LotteryResultViewModel>();
            builder.Services.AddSingleton<RegistrationViewModel>();
            builder.Services.AddSingleton<PanoramaViewModel>();
            builder.Services.AddSingleton<MonitorViewModel>();

            // 页面与视图模型：其它静态/非核心走 Transient
            builder.Services.AddTransient<SmartLearningPage>();
            builder.Services.AddTransient<TrendViewModel>();
            builder.Services.AddTransient<TrendPage>();
            builder.Services.AddTransient<AdvancedPage>();
            builder.Services.AddTransient<HistoryViewModel>();
            builder.Services.AddTransient<HistoryPage>();
            builder.Services.AddTransient<IntelligencePage>();
            builder.Services.AddTransient<BacktestPage>();
            builder.Services.AddTransient<VotingViewModel>();
            builder.Services.AddTransient<VotingPage>();
            builder.Services.AddTransient<EvolutionLabViewModel>();
            builder.Services.AddTransient<EvolutionLabPage>();
            builder.Services.AddTransient<ExpertAnalysisViewModel>();
            builder.Services.AddTransient<ExpertAnalysisPage>();
            builder.Services.AddTransient<MonitorPage>();
            builder.Services.AddSingleton<VoteService>();

            builder.Services.AddSingleton<HomeThinkTankViewModel>();
            builder.Services.AddTransient<IntelligenceViewModel>();
            builder.Services.AddTransient<MivaVikViewModel>();
            builder.Services.AddTransient<MivaVikPage>();
            builder.Services.AddTransient<SmartLearningViewModel>();
            builder.Services.AddTransient<BacktestViewModel>();
            builder.Services.AddTransient<ShakeViewModel>();
            builder.Services.AddTransient<LuckyCardsViewModel>();
            
            // 高级分析
            builder.Services.AddTransient<AdvancedViewModel>();
            builder.Services.AddTransient<Views.Tools.AdvancedView>();
            builder.Services.AddTransient<Views.Tools.IntelligenceView>();
            builder.Services.AddTransient<PingxiaoViewModel>();
            builder.Services.AddTransient<PingxiaoPage>();

            // 特码分析
            builder.Services.AddTransient<TemaViewModel>();
            builder.Services.AddTransient<TemaPage>();

            // AI 聊天
            builder.Services.AddSingleton<ChatViewModel>();
            builder.Services.AddTransient<GlobalChatViewModel>();
            builder.Services.AddTransient<ChatPage>();
            builder.Services.AddTransient<GlobalChatPage>();

            builder.Services.AddTransient<SettingsViewModel>();
            builder.Services.AddTransient<SettingsPage>();
            
            // Module Management
            builder.Services.AddTransient<TalleNia.Modules.Core.ModuleManagementViewModel>();
            builder.Services.AddTransient<TalleNia.Modules.Core.ModuleManagementPage>();
            builder.Services.AddTransient<OnboardingViewModel>();
            builder.Services.AddTransient<OnboardingPage>();
            builder.Services.AddTransient<StatsViewModel>();
            builder.Services.AddTransient<StatsPage>();
            builder.Services.AddTransient<PatternStatisticsViewModel>();
            builder.Services.AddTransient<PatternStatisticsPage>();
            builder.Services.AddTransient<AboutPage>();
            builder.Services.AddTransient<AdminDashboardPage>();
            builder.Services.AddTransient<VipPaymentPage>();
            builder.Services.AddTransient<AuthWebViewPage>();
            builder.Services.AddTransient<Views.AI.EvolutionPage>();
            builder.Services.AddTransient<TalleNia.ViewModels.AI.EvolutionViewModel>();
            builder.Services.AddTransient<InteractiveRoadmapViewModel>();
            builder.Services.AddTransient<InteractiveRoadmapPage>();

            builder.Services.AddTransient<ToolsHubViewModel>();
            builder.Services.AddTransient<PredictionViewModel>();
            builder.Services.AddTransient<ToolsHubPage>();
            builder.Services.AddTransient<PanoramaPage>();
            builder.Services.AddTransient<RegistrationPage>();
            builder.Services.AddTransient<TrendChartViewModel>();
            builder.Services.AddTransient<AggregationHistoryViewModel>();
            builder.Services.AddTransient<AiShakerViewModel>();
            builder.Services.AddTransient<ExpertInsightViewModel>();
            builder.Services.AddTransient<LuckyScratchViewModel>();
            builder.Services.AddTransient<StrategicRadarViewModel>();
            builder.Services.AddTransient<Views.Tools.ExpertAnalysisView>();
            builder.Services.AddTransient<Views.Tools.EvolutionLabView>();

            // 服务单例注册
            builder.Services.AddSingleton<AudioService>();
            builder.Services.AddSingleton<ThemeService>();
            builder.Services.AddSingleton<IAppLogger, AppLoggerService>();
            
            // 业务服务工厂注册
            builder.Services.AddSingleton<IDataContainer>(_ => GlobalDataManager.DataContainer);
            
            // A. 基础备选与配置
            builder.Services.AddSingleton<DataContainerZodiacProvider>();
            builder.Services.AddSingleton<IZodiacDataProvider>(sp => sp.GetRequiredService<DataContainerZodiacProvider>());
            // 生肖.ini 随应用打包，启动时放到 ZodiacConfigService 查找的 LocalAppData 下
            using (var ini = FileSystem.OpenAppPackageFileAsync("生肖.ini").GetAwaiter().GetResult())
            using (var copy = File.Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "生肖.ini")))
                ini.CopyTo(copy);
            builder.Services.AddSingleton<IZodiacConfigService>(sp => new ZodiacConfigService("生肖.ini"));

            // B. 独立算法
            builder.Services.AddSingleton<IZodiacAnalysisService, ZodiacAnalysisServiceNew>();
            builder.Services.AddSingleton<IMarkovPredictionService, MarkovPredictionService>();
            builder.Services.AddSingleton<IAIPredictionEngine>(sp => sp.GetRequiredService<IMarkovPredictionService>()); // 同时提供 Engine 接口
            builder.Services.AddSingleton<IAprioriMiningService, AprioriMiningService>();
            builder.Services.AddSingleton<IAIPredictionEngine>(sp => sp.GetRequiredService<IAprioriMiningService>());
            builder.Services.AddSingleton<IAnomalyDetectionService, AnomalyDetectionService>();
            // C. 后续辅助/集成服务
            builder.Services.AddSingleton<IAIPredictionEngine, TrajectoryPredictionEngine>();
            builder.Services.AddSingleton<ISmartLearner>(_ => CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem.AISmartLearningService.Instance);
            builder.Services.AddSingleton<AIEnsembleService>();
            builder.Services.AddSingleton<CrossPlatformCollisionService>(_ => new CrossPlatformCollisionService 
            { 
                DataProvider = (id, depth) => LotterySyncManager.Instance.EnsureDataDepthAsync(id, depth)
            });
            builder.Services.AddSingleton<MacroSimulationService>();
            builder.Services.AddSingleton<ChaosDetectorService>();
            
            // 其它平台服务
            builder.Services.AddSingleton<MonitorService>();
            builder.Services.AddSingleton<ITrainingPolicyService, TrainingPolicyService>();
            builder.Services.AddSingleton<TrainingAutoSyncService>();

            var app = builder.Build();
            Services = app.Services;
            // 监控服务需常驻：应答模块的刷新请求
            app.Services.GetRequiredService<MonitorService>();

            // 初始化核心服务定位器（供 CP_ChartAnalysis.dll 使用）
            CP_ChartAnalysis.Business.Helpers.CoreServiceProvider.Initialize(app.Services);

            LogHelper.LogInfo("【MauiProgram】- MAUI 应用程序构建成功。");
            return app;
        }
        catch (Exception ex)
        {
            // 核心保护：将启动失败信息写入物理文件，确保隔离环境可见
            try {
                var path = FileSystem.CacheDirectory;
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                var filePath = Path.Combine(path, "startup_fatal.txt");
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"--- STARTUP FATAL ERROR ({DateTime.Now}) ---");
                sb.AppendLine($"Type: {ex.GetType().FullName}");
                sb.AppendLine($"Message: {ex.Message}");
                sb.AppendLine($"Stack Trace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    sb.AppendLine($"Inner Type: {ex.InnerException.GetType().FullName}");
                    sb.AppendLine($"Inner Message: {ex.InnerException.Message}");
                    sb.AppendLine($"Inner Stack Trace: {ex.InnerException.StackTrace}");
                }
                System.IO.File.AppendAllText(filePath, sb.ToString());
            }
            catch { }
            throw;
        }
    }

#if IOS
    private static UIKit.UINavigationController? ResolveNavigationController(UIKit.UIViewController? viewController)
    {
        if (viewController == null)
        {
            return null;
        }

        if (viewController is UIKit.UINavigationController navigationController)
        {
            return navigationController;
        }

        if (viewController.NavigationController != null)
        {
            return viewController.NavigationController;
        }

        if (viewController.PresentedViewController != null)
        {
            var presentedNav = ResolveNavigationController(viewController.PresentedViewController);
            if (presentedNav != null)
            {
                return presentedNav;
            }
        }

        foreach (var child in viewController.ChildViewControllers)
        {
            var childNav = ResolveNavigationController(child);
            if (childNav != null)
            {
                return childNav;
            }
        }

        return null;
    }

    private static UIKit.UIViewController? GetActiveRootViewController()
    {
        try
        {
            var app = UIKit.UIApplication.SharedApplication;
            var keyWindow = app?.ConnectedScenes?
                .OfType<UIKit.UIWindowScene>()
                .FirstOrDefault(s => s.ActivationState == UIKit.UISceneActivationState.ForegroundActive)?
                .Windows?
                .FirstOrDefault(w => w.IsKeyWindow);

            return keyWindow?.RootViewController;
        }
        catch
        {
            return null;
        }
    }

#endif

#if IOS
    private sealed class IosEdgeSwipeBackGestureDelegate : UIKit.UIGestureRecognizerDelegate
    {
        internal static readonly IosEdgeSwipeBackGestureDelegate Instance = new();

        public override bool ShouldBegin(UIKit.UIGestureRecognizer recognizer)
        {
            try
            {
                var nav = (recognizer.View?.NextResponder as UIKit.UINavigationController)
                          ?? ResolveNavigationController(GetActiveRootViewController());
                return nav?.ViewControllers != null && nav.ViewControllers.Length > 1;
            }
            catch
            {
                return false;
            }
        }
    }
#endif
}
