/*
 * Builds a fixed catalogue of interface descriptions, where each entry holds a namespace-qualified
 * type name, a short function label, a longer description and a category heading. All of the text
 * is written into the method itself. Nothing is read by reflection or from files, and nothing
 * checks that the named types exist or that the descriptions match them. Each call to
 * GetDocumentation creates a new list, so a caller can sort, filter or change its copy without
 * affecting other callers. Entries are grouped into business logic, data and UI sections and kept
 * in the order written.
 */
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Helpers
{
    /// <summary>
    /// 接口功能说明文档生成器
    /// </summary>
    public static class InterfaceDocumentation
    {
        /// <summary>
        /// 获取所有接口的功能说明
        /// 基于文件内容分析生成
        /// </summary>
        public static List<InterfaceDocItem> GetDocumentation()
        {
            // The list holds fourteen entries: five business logic, four data and five UI.
            // Category is plain text repeated on every entry, so grouping by Category only works
            // while those strings match exactly. Category is also set separately from the
            // namespace in Name. For example, IDataSource and IZodiacDataProvider sit in the
            // Business.Interfaces namespace but are filed under the data heading.
            return new List<InterfaceDocItem>
            {
                // 业务逻辑接口
                new() 
                { 
                    // Name is a string literal rather than a typeof or nameof expression. Renaming
                    // or moving an interface therefore neither updates this text nor causes a
                    // compile error, so entries have to be edited by hand to stay accurate.
                    Name = "CP_ChartAnalysis.Business.Interfaces.IZodiacConfigService", 
                    Function = "生肖配置服务接口", 
                    Description = "专门管理与生肖分析相关的配置参数，如生肖年份对照表、生肖属性（金木水火土）配置等。", 
                    Category = "业务逻辑接口 (Business Logic Interfaces)" 
                },
                new() 
                { 
                    Name = "CP_ChartAnalysis.Business.Interfaces.IZodiacAnalysisService", 
                    Function = "生肖分析服务接口", 
                    Description = "定义了生肖走势分析的核心算法。负责计算生肖的遗漏值、出现频率、冷热指数等统计数据，辅助用户进行生肖相关的预测。", 
                    Category = "业务逻辑接口 (Business Logic Interfaces)" 
                },
                new() 
                { 
                    Name = "CP_ChartAnalysis.Business.Interfaces.ITimerLogicService", 
                    Function = "定时器逻辑服务接口", 
                    Description = "管理应用程序中的各种定时任务，如倒计时更新、自动采集触发、自动刷新图表等。将时间相关的业务逻辑从 UI 线程中分离出来。", 
                    Category = "业务逻辑接口 (Business Logic Interfaces)" 
                },
                new() 
                { 
                    Name = "CP_ChartAnalysis.Business.Interfaces.ISpecialCodeAnalysisService", 
                    Function = "特码分析服务接口", 
                    Description = "定义了特码（Special Code）和热点生肖分析的核心逻辑。提供 AnalyzeHotZodiacAndSpecialCode 方法，用于计算和预测下一期的特码及热门生肖。", 
                    Category = "业务逻辑接口 (Business Logic Interfaces)" 
                },
                new() 
                { 
                    Name = "CP_ChartAnalysis.Business.Strategies.IBettingStrategy", 
                    Function = "投注策略接口", 
                    Description = "定义了自动投注或模拟投注策略的通用行为。所有具体的策略算法（如保守策略、激进策略）都必须实现此接口，以便系统可以统一调用和测试不同的策略。", 
                    Category = "业务逻辑接口 (Business Logic Interfaces)" 
                },
                
                // 数据访问接口
                new() 
                { 
                    Name = "CP_ChartAnalysis.Data.Interfaces.IDataContainer", 
                    Function = "数据容器接口", 
                    Description = "定义了全局数据存储的结构，用于在内存中保持和管理应用程序运行所需的各种数据集合，如当前的彩票期号列表、开奖结果等。", 
                    Category = "数据访问接口 (Data Interfaces)" 
                },
                new() 
                { 
                    Name = "CP_ChartAnalysis.Data.Repositories.ILotteryRepository", 
                    Function = "彩票数据仓储接口", 
                    Description = "定义了对 LotteryIssue（彩票期号）数据的 CRUD（增删改查）操作。包括获取历史记录、保存新开奖结果、查询特定期号数据等数据库操作的抽象。", 
                    Category = "数据访问接口 (Data Interfaces)" 
                },
                new() 
                { 
                    Name = "CP_ChartAnalysis.Business.Interfaces.IDataSource", 
                    Function = "数据源接口", 
                    Description = "定义了从外部获取彩票数据的标准方法。不同的实现类可以分别从不同的网站或 API 采集数据，但对外提供统一的获取接口。", 
                    Category = "数据访问接口 (Data Interfaces)" 
                },
                new() 
                { 
                    Name = "CP_ChartAnalysis.Business.Interfaces.IZodiacDataProvider", 
                    Function = "生肖数据提供者接口", 
                    Description = "专门用于为生肖分析服务提供数据。它抽象了底层数据的获取方式（如从 DataTable 或 List 获取），使得生肖分析逻辑不依赖于具体的数据存储格式。包含 GetMainData（获取主数据）、GetRow（获取特定行）等方法。", 
                    Category = "数据访问接口 (Data Interfaces)" 
                },
                
                // UI 接口
                new() 
                { 
                    Name = "CP_ChartAnalysis.UI.Theming.ITheme", 
                    Function = "定义应用程序的主题接口", 
                    Description = "规定了主题必须包含的颜色方案（如背景色、文本色、边框色等）和样式属性。用于实现应用程序的深色/浅色模式切换及自定义主题功能。", 
                    Category = "UI 界面接口 (UI Interfaces)" 
                },
                new() 
                { 
                    Name = "CP_ChartAnalysis.Controls.Dashboard.IDashboardWidget", 
                    Function = "仪表盘小部件接口", 
                    Description = "定义了仪表盘上各个功能模块（小部件）的通用行为，如刷新数据、调整大小、获取标题等。使得仪表盘可以动态加载和管理不同类型的小部件。", 
                    Category = "UI 界面接口 (UI Interfaces)" 
                },
                new() 
                { 
                    Name = "CP_ChartAnalysis.Business.Interfaces.IMainView", 
                    Function = "主视图抽象接口", 
                    Description = "定义了主窗体（Form1）对外暴露的操作和状态，用于 MVP (Model-View-Presenter) 模式中，使 Presenter 可以操作视图而不需要直接依赖具体的 Form 类。", 
                    Category = "UI 界面接口 (UI Interfaces)" 
                },
                new() 
                { 
                    Name = "CP_ChartAnalysis.Business.Interfaces.IChartEventHandler", 
                    Function = "图表事件处理接口", 
                    Description = "用于解耦图表管理器（ChartManager）和主窗体。定义了图表交互事件的回调方法，如单元格点击 (OnCellClicked)、生肖模式切换 (OnZodiacModeToggled) 和图表刷新请求 (OnChartRefreshNeeded)。", 
                    Category = "UI 界面接口 (UI Interfaces)" 
                },
                new() 
                { 
                    Name = "CP_ChartAnalysis.Business.Interfaces.IChartStyleService", 
                    Function = "图表样式服务接口", 
                    Description = "负责管理和提供图表的绘制样式，包括字体、颜色、边框粗细等。允许根据不同的配置或状态动态改变图表的视觉表现。", 
                    Category = "UI 界面接口 (UI Interfaces)" 
                }
            };
        }
    }
}
