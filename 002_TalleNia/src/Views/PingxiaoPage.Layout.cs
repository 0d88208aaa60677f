/*
 * Builds the page's analysis view in code, binding each control by property name to the inherited
 * binding context, whose members are named after PingxiaoViewModel. BuildAnalysisContent stacks
 * status, the zodiac list, AI controls, two recommendation cards and challenge text in a scroll
 * view inside a pull-to-refresh view. BuildRecommendationCard narrows a card's binding context to
 * one slot property, so its inner labels resolve against PingxiaoDualSlot members. BoundLabel is
 * the shared helper that creates those labels.
 */
using Microsoft.Maui.Controls;
using TalleNia.ViewModels;
using CP_ChartAnalysis.Models;

namespace TalleNia.Views
{
    public partial class PingxiaoPage : ContentPage
    {
        private View BuildAnalysisContent()
        {
            var clearAiButton = new Button { Text = "清除" };
            clearAiButton.SetBinding(Button.CommandProperty, nameof(PingxiaoViewModel.ClearAICommand));

            var busyIndicator = new ActivityIndicator();
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(PingxiaoViewModel.IsBusy));
            // IsBusy drives both IsRunning and IsVisible, so the spinner is hidden when it is idle
            // rather than only stopped.
            busyIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(PingxiaoViewModel.IsBusy));

            var statusLabel = new Label();
            statusLabel.SetBinding(Label.TextProperty, nameof(PingxiaoViewModel.StatusText));

            var topZodiacsView = new CollectionView();
            topZodiacsView.SetBinding(ItemsView.ItemsSourceProperty, nameof(PingxiaoViewModel.TopZodiacs));

            var aiLoadingIndicator = new ActivityIndicator();
            aiLoadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(PingxiaoViewModel.IsLoadingAI));
            aiLoadingIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(PingxiaoViewModel.IsLoadingAI));

            var nextPeriodLabel = new Label();
            // The format wraps the bound value: a NextPeriod of 123 shows "下一期: 123".
            nextPeriodLabel.SetBinding(Label.TextProperty, nameof(PingxiaoViewModel.NextPeriod), stringFormat: "下一期: {0}");

            var deepAnalyzeButton = new Button { Text = "AI 深度研判" };
            deepAnalyzeButton.SetBinding(Button.CommandProperty, nameof(PingxiaoViewModel.DeepAnalyzeCommand));

            var aiResultLabel = new Label();
            aiResultLabel.SetBinding(Label.TextProperty, nameof(PingxiaoViewModel.AiAnalysisResult));

            // Both cards come from the same builder and differ only in which slot property becomes
            // their binding context.
            var recommendation1Card = BuildRecommendationCard(nameof(PingxiaoViewModel.Recommendation1));
            var recommendation2Card = BuildRecommendationCard(nameof(PingxiaoViewModel.Recommendation2));

            var tripleStatusLabel = new Label();
            tripleStatusLabel.SetBinding(Label.TextProperty, nameof(PingxiaoViewModel.TripleChallengeStatusText));

            var tripleAdviceLabel = new Label();
            tripleAdviceLabel.SetBinding(Label.TextProperty, nameof(PingxiaoViewModel.TripleChallengeAdviceText));

            var weightProfileLabel = new Label();
            weightProfileLabel.SetBinding(Label.TextProperty, nameof(PingxiaoViewModel.WeightProfileName), stringFormat: "权重配置: {0}");

            var layout = new VerticalStackLayout
            {
                busyIndicator,
                statusLabel,
                topZodiacsView,
                nextPeriodLabel,
                deepAnalyzeButton,
                clearAiButton,
                aiLoadingIndicator,
                aiResultLabel,
                recommendation1Card,
                recommendation2Card,
                tripleStatusLabel,
                tripleAdviceLabel,
                weightProfileLabel
            };

            // The ScrollView sits inside the RefreshView so the pull gesture works over long
            // content. A pull sets IsRefreshing and runs LoadDataCommand, and the view model must
            // reset IsRefreshing to stop the spinner.
            var refreshView = new RefreshView { Content = new ScrollView { Content = layout } };
            refreshView.SetBinding(RefreshView.IsRefreshingProperty, nameof(PingxiaoViewModel.IsRefreshing));
            refreshView.SetBinding(RefreshView.CommandProperty, nameof(PingxiaoViewModel.LoadDataCommand));
            return refreshView;
        }

        private static View BuildRecommendationCard(string slotPath)
        {
            var content = new VerticalStackLayout
            {
                BoundLabel(nameof(PingxiaoDualSlot.SourceModule), "来源: {0}"),
                BoundLabel(nameof(PingxiaoDualSlot.Confidence), "置信度: {0:P0}"),
                BoundLabel(nameof(PingxiaoDualSlot.PeriodTag)),
                BoundLabel(nameof(PingxiaoDualSlot.RecommendedZodiac), "推荐生肖: {0}"),
                BoundLabel(nameof(PingxiaoDualSlot.Description)),
                BoundLabel(nameof(PingxiaoDualSlot.HitRate10), "近10期命中率: {0:P0}"),
                BoundLabel(nameof(PingxiaoDualSlot.HitCount10), "近10期命中: {0} 期"),
                BoundLabel(nameof(PingxiaoDualSlot.MaxStreak10), "近10期最大连中: {0} 期"),
                BoundLabel(nameof(PingxiaoDualSlot.SupportCount), "近50期出现: {0} 期")
            };

            var hitHistory = new HorizontalStackLayout();
            // Each HitHistory item is rendered through the template below, laid out left to right.
            hitHistory.SetBinding(BindableLayout.ItemsSourceProperty, nameof(PingxiaoDualSlot.HitHistory));
            BindableLayout.SetItemTemplate(hitHistory, new DataTemplate(() =>
            {
                // Each history item is a bool: a miss shows "挂", and the trigger shows "中" for a hit.
                var hitLabel = new Label { Text = "挂" };
                hitLabel.Triggers.Add(new DataTrigger(typeof(Label))
                {
                    Binding = new Binding("."),
                    Value = true,
                    Setters = { new Setter { Property = Label.TextProperty, Value = "中" } }
                });
                return hitLabel;
            }));
            content.Add(hitHistory);

            var card = new Border { Content = content };
            // The slot path is resolved against the inherited context, and it then becomes the
            // card's own context. All labels above therefore bind to slot members; if the slot is
            // null, they show nothing.
            card.SetBinding(BindableObject.BindingContextProperty, slotPath);
            return card;
        }

        private static Label BoundLabel(string path, string? format = null)
        {
            var label = new Label();
            // A null format shows the raw value with no prefix, as for PeriodTag and Description.
            label.SetBinding(Label.TextProperty, path, stringFormat: format);
            return label;
        }
    }
}
