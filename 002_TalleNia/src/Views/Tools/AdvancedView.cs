/*
 * Builds the advanced-analysis controls in code. The history entry and aggression slider write
 * back through their default two-way bindings, the button runs ApplySettingsCommand, and a label
 * and a templated list show Summary and Findings. Every binding is a bare property name with no
 * Source, so each one resolves against whatever BindingContext the host sets on this view or
 * passes down to it.
 */
using TalleNia.Modules.Implements.Deduction;
using TalleNia.ViewModels;

namespace TalleNia.Views.Tools
{
    /// <summary>
    /// 高级分析视图（绑定 AdvancedViewModel）：历史期数与激进度、“重新分析”，AdvancedAnalyticsView 按设置运行分析并显示进度，
    /// 其下为报告摘要与因子协同 / 轴心模式列表。
    /// </summary>
    public class AdvancedView : ContentView
    {
        public AdvancedView()
        {
            var history = new Entry { Keyboard = Keyboard.Numeric, Placeholder = "历史期数" };
            history.SetBinding(Entry.TextProperty, nameof(AdvancedViewModel.HistoryPeriod));
            // The slider is continuous over 0 to 10, so it sends fractional values such as 3.7
            // rather than whole steps.
            var aggression = new Slider { Minimum = 0, Maximum = 10 };
            aggression.SetBinding(Slider.ValueProperty, nameof(AdvancedViewModel.AggressionLevel));
            var apply = new Button { Text = "重新分析" };
            apply.SetBinding(Button.CommandProperty, nameof(AdvancedViewModel.ApplySettingsCommand));

            var summary = new Label { FontSize = 13 };
            summary.SetBinding(Label.TextProperty, nameof(AdvancedViewModel.Summary));
            var findings = new VerticalStackLayout { Spacing = 4 };
            BindableLayout.SetItemTemplate(findings, new DataTemplate(() =>
            {
                var line = new Label { FontSize = 12 };
                // Binding(".") uses each Findings item itself as the label text, giving one label
                // per item.
                line.SetBinding(Label.TextProperty, new Binding("."));
                return line;
            }));
            findings.SetBinding(BindableLayout.ItemsSourceProperty, nameof(AdvancedViewModel.Findings));

            Content = new ScrollView
            {
                Content = new VerticalStackLayout
                {
                    Padding = 16,
                    Spacing = 10,
                    Children =
                    {
                        new Label { Text = "历史期数" }, history,
                        new Label { Text = "激进度" }, aggression,
                        apply, new AdvancedAnalyticsView(), summary, findings
                    }
                }
            };
        }
    }
}
