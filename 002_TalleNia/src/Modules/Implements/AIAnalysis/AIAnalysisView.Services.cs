/*
 * Lazily resolves two analysis services from the app-wide service provider and caches each in a
 * field on first use, so the constructor only builds the UI. A service that isn't registered
 * raises InvalidOperationException when its property is first read, not at construction.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace TalleNia.Modules.Implements.AIAnalysis
{
    /// <summary>
    /// 【AI数据分析模块】视图
    /// </summary>
    public partial class AIAnalysisView : ContentView
    {
        public AIAnalysisView()
        {
            InitializeComponent();
        }

        #region 服务获取

        private IMultiInAnalyzerService? _multiInService;
        private Valrelia_AIDataAnalysis.Services.Implementations.ExpertVoting.ExpertVotingService? _expertVotingService;

        private IMultiInAnalyzerService MultiInService
        {
            get
            {
                // The ??= only queries the provider while the field is null, so later reads reuse
                // the cached instance. GetService returns null for an unregistered type, and the
                // throw turns that null into an exception.
                _multiInService ??= MauiProgram.Services.GetService<IMultiInAnalyzerService>()
                    ?? throw new InvalidOperationException("IMultiInAnalyzerService not registered");
                return _multiInService;
            }
        }

        private Valrelia_AIDataAnalysis.Services.Implementations.ExpertVoting.ExpertVotingService ExpertVotingService
        {
            get
            {
                // This resolves the concrete class, not an interface, so it must be registered
                // under this exact type.
                _expertVotingService ??= MauiProgram.Services.GetService<Valrelia_AIDataAnalysis.Services.Implementations.ExpertVoting.ExpertVotingService>()
                    ?? throw new InvalidOperationException("ExpertVotingService not registered");
                return _expertVotingService;
            }
        }

        #endregion

        private sealed partial class ResultHelper
        {
            /// <summary>
            /// The second tuple item is always true, marking the value as valid.
            /// </summary>
            private static (string, bool) CreateValidResult(string value)
            {
                return (value, true);
            }
        }
    }
}
