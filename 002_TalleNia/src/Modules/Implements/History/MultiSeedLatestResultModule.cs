/*
 * Supplies a history module whose view is built lazily: the first GetView call creates one view
 * model and a view bound to it, and later calls return that same view. Fixed identity strings and
 * replaceable metadata describe the module.
 */
using TalleNia.Modules.Core;
using TalleNia.ViewModels;

namespace TalleNia.Modules.Implements.History
{
    /// <summary>
    /// 多采种最新开奖模块（极简风格）
    /// </summary>
    public class MultiSeedLatestResultModule : ModuleBase
    {
        /// <summary>
        /// Stays null until GetView first runs, then is reused.
        /// </summary>
        private MultiSeedLatestResultView? _view;
        private MultiSeedLatestResultViewModel? _viewModel;

        public override string Id => "multi_seed_latest_result";
        public override string Name => "多采种最新开奖";
        public override string Description => "极简风格：集成默认 + 用户自定义所有采种，展示最新一期开奖结果与倒计时。";

        /// <summary>
        /// Default metadata, replaceable through the Metadata setter.
        /// </summary>
        private ModuleMetadata _metadata = new ModuleMetadata
        {
            Category = "History",
            Icon = "history",
            IsStickyTop = false
        };

        public override ModuleMetadata Metadata
        {
            get => _metadata;
            set => _metadata = value;
        }

            public override Microsoft.Maui.IView GetView()
        {
            // Only the first call creates these, so every caller shares one view and binding
            // context.
            if (_view == null)
            {
                _viewModel = new MultiSeedLatestResultViewModel();
                _view = new MultiSeedLatestResultView
                {
                    BindingContext = _viewModel
                };
            }
            return _view;
        }
    }
}
