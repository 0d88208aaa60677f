/*
 * A popup that shows a list of title and body steps one at a time. ShowStep is the only place that
 * updates the labels, the progress text and the button states, and it clamps the index it is
 * given. The buttons either move through ShowStep or call Close. ShowAsync does nothing for a null
 * or empty list or when no root page is available, and otherwise waits until the popup is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using TalleNia.Services;

namespace TalleNia.Views
{
    /// <summary>
    /// 新手引导弹窗：逐步显示标题与说明，“上一步 / 下一步 / 完成”翻页，“跳过”直接关闭。
    /// </summary>
    public class OnboardingPopup : Popup
    {
        /// <summary>引导中的一步</summary>
        public record OnboardingStep(string Title, string Body);

        /// <summary>
        /// The caller's list is held by reference and read on every step change.
        /// </summary>
        private readonly IReadOnlyList<OnboardingStep> _steps;
        private readonly Label _progressLabel = new() { FontSize = 12, HorizontalOptions = LayoutOptions.End };
        private readonly Label _titleLabel = new() { FontSize = 18, FontAttributes = FontAttributes.Bold };
        private readonly Label _bodyLabel = new() { FontSize = 14, LineBreakMode = LineBreakMode.WordWrap };
        private readonly Button _backButton = new() { Text = "上一步" };
        private readonly Button _nextButton = new() { Text = "下一步" };
        /// <summary>
        /// The index of the step on screen. Only ShowStep assigns it, always within range.
        /// </summary>
        private int _index;

        public OnboardingPopup(IReadOnlyList<OnboardingStep> steps)
        {
            _steps = steps;
            // Tapping outside does not close the popup, so only Skip or Finish close it.
            CanBeDismissedByTappingOutsideOfPopup = false;

            var skipButton = new Button { Text = "跳过" };
            skipButton.Clicked += (s, e) => Close();
            // Pressing Back on step 0 would ask for -1, which clamps back to 0. The button is also
            // disabled there.
            _backButton.Clicked += (s, e) => ShowStep(_index - 1);
            _nextButton.Clicked += (s, e) =>
            {
                // On the last step Next acts as Finish and closes the popup.
                if (_index >= _steps.Count - 1) Close();
                else ShowStep(_index + 1);
            };

            Content = new Border
            {
                Padding = new Thickness(20),
                StrokeThickness = 0,
                Content = new VerticalStackLayout
                {
                    Spacing = 12,
                    Children =
                    {
                        _progressLabel,
                        _titleLabel,
                        _bodyLabel,
                        new HorizontalStackLayout
                        {
                            Spacing = 8,
                            HorizontalOptions = LayoutOptions.End,
                            Children = { skipButton, _backButton, _nextButton }
                        }
                    }
                }
            };
            // Dynamic resources follow theme changes while the popup is open.
            Content.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceBackground");
            _titleLabel.SetDynamicResource(Label.TextColorProperty, "TextPrimary");
            _bodyLabel.SetDynamicResource(Label.TextColorProperty, "TextSecondary");
            _progressLabel.SetDynamicResource(Label.TextColorProperty, "TextMuted");

            // Fills the first step. With an empty list the labels stay blank, and Next closes the
            // popup because 0 ≥ -1.
            ShowStep(0);
        }

        /// <summary>当前显示的步骤序号（从 0 开始）</summary>
        public int CurrentIndex => _index;

        private void ShowStep(int index)
        {
            // Guards the clamp: with zero steps its upper bound would be -1.
            if (_steps.Count == 0) return;
            // Out-of-range requests are pinned to the ends: with 3 steps, index 5 becomes 2 and
            // index -1 becomes 0.
            _index = Math.Clamp(index, 0, _steps.Count - 1);
            var step = _steps[_index];
            // Shows a one-based position, for example "2/3" on the middle of three steps.
            _progressLabel.Text = $"{_index + 1}/{_steps.Count}";
            _titleLabel.Text = step.Title;
            _bodyLabel.Text = step.Body;
            _backButton.IsEnabled = _index > 0;
            // Only the last step relabels Next as 完成.
            _nextButton.Text = _index >= _steps.Count - 1 ? "完成" : "下一步";
        }

        /// <summary>在当前页面上显示引导，直到用户完成或跳过</summary>
        public static async Task ShowAsync(IReadOnlyList<OnboardingStep> steps)
        {
            // Prevents showing a popup that has no content.
            if (steps == null || steps.Count == 0) return;
            var page = RootPageResolver.Current;
            // With no resolvable root page, nothing is shown and the call returns immediately.
            if (page == null) return;

            // The await completes only after the popup is closed.
            await page.ShowPopupAsync(new OnboardingPopup(steps));
        }
    }
}
