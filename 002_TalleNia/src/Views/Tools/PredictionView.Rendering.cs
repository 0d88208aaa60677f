/*
 * Builds the prediction tool's result screen in code from a PlayLayoutPredictionResult.
 * RenderAnalysis clears earlier output, fills the header and grouped layout rules, lays out the
 * recommended number balls, and adds a metadata label, a beginning-miss view and
 * probability-matrix rows; it then shows the results container in place of the placeholder.
 * ShowPlaceholder reverses that swap and wipes the same surfaces. The anomaly lists and the
 * metadata label are kept in fields between calls, so ApplyLanguageTexts can rebuild the
 * beginning-miss view after a language change and the next render can remove the old label.
 * Tapping a ball looks up a local file for it and then either opens an action sheet that navigates
 * or shows an alert.
 */
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Maui.Views;
using CP_ChartAnalysis.Business;
using CP_ChartAnalysis.Business.Models;
using TalleNia.Models;
using TalleNia.Services;
using TalleNia.ViewModels;
using Microsoft.Maui.Graphics;
using SkiaSharp;

namespace TalleNia.Views.Tools;

public partial class PredictionView : ContentView
{
    /// <summary>
    /// Resolved once in the constructor, from the app's service container when one is available,
    /// otherwise created directly; it localizes the text on balls and chips.
    /// </summary>
    private readonly NumberTranslationService _numberTranslationService;
    /// <summary>
    /// Display names of the valid anomalies from the last render, kept so ApplyLanguageTexts can
    /// pass them to BeginningMissesView again; ShowPlaceholder and the start of RenderAnalysis
    /// reset it to empty.
    /// </summary>
    private IReadOnlyList<string> _cachedAnomalyZodiacEnglish = Array.Empty<string>();
    /// <summary>
    /// Non-null anomaly results from the last render, paired with the field above and cleared at
    /// the same points.
    /// </summary>
    private IReadOnlyList<AnomalyResult> _cachedAnomalyResults = Array.Empty<AnomalyResult>();
    /// <summary>
    /// Metadata label that the last render added to ResultsContainer; it is held so the next render
    /// can remove it before adding its own.
    /// </summary>
    private Label? _metaLabel;

    public PredictionView()
    {
        // Must run first, because the statements below use elements such as ShareHistoryList and
        // ProbabilityMatrix that it creates.
        InitializeComponent();
        _numberTranslationService = IPlatformApplication.Current?.Services.GetService<NumberTranslationService>()
                                   ?? new NumberTranslationService();
        ApplyLanguageTexts();
        // The view starts with results hidden and the placeholder text shown until RenderAnalysis
        // is called.
        ShowPlaceholder();
        ShareHistoryList.ItemTemplate = CreateShareHistoryItemTemplate();

        // 重新渲染图表
        if (BindingContext is PredictionViewModel vm && vm.HistoryAccuracyChart != null)
        {
            vm.HistoryAccuracyChart.RenderChart();
        }
    }

    /// <summary>
    /// Reassigns every static caption from Lang, so it can be called again after the language
    /// changes; the two result sections below are refreshed only when they already hold data.
    /// </summary>
    public void ApplyLanguageTexts()
    {
        TitleLabel.Text = Lang.Tool_Prediction_Title;
        SubtitleLabel.Text = Lang.Tool_Prediction_Subtitle;
        BtnGenerate.Text = Lang.Tool_Prediction_BtnGenerate;

        ToggleUncoveredZodiacs.Text = Lang.Tool_Prediction_UncoveredZodiacsTitle;
        ToggleProbabilityMatrix.Text = Lang.Tool_Prediction_ProbabilityMatrixTitle;

        // Re-render row content only when we currently have chart data.
        if (ProbabilityMatrix?.ItemsSource is IEnumerable<ProbabilityMatrixItem> data)
        {
            ProbabilityMatrix.ItemsSource = data.ToList();
        }

        if (UncoveredZodiacsContainer?.Content is BeginningMissesView view)
        {
            // The beginning-miss view translates its own rows, using the lists cached by the last
            // RenderAnalysis rather than a new prediction.
            view.ApplyLanguageTexts(_cachedAnomalyZodiacEnglish, _cachedAnomalyResults);
        }
    }

    public void ShowPlaceholder(string? message = null)
    {
        // Wipe every result surface so a new play that produced no layout
        // (e.g. its number pool was empty) can't leave the previous play's
        // beginning-miss / probability-matrix results on screen next to a
        // "no prediction" message.
        ProbabilityMatrix.ItemsSource = null;
        UncoveredZodiacsContainer.Content = null;
        _cachedAnomalyZodiacEnglish = Array.Empty<string>();
        _cachedAnomalyResults = Array.Empty<AnomalyResult>();

        ResultsContainer.IsVisible = false;
        PlaceholderContainer.IsVisible = true;

        // Paragraphs are trimmed and blank ones dropped, then rejoined with one empty line between
        // them; for example "A\n\n  B\n" becomes "A", a blank line and "B".
        var messageParagraphs = (message ?? Lang.Tool_Prediction_Placeholder)
            .Split(["\n", "\n\n"], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();

        PlaceholderText.Text = string.Join(Environment.NewLine + Environment.NewLine, messageParagraphs);
    }

    public void RenderAnalysis(PlayLayoutPredictionResult prediction, string playCode)
    {
        // The previous play's output is cleared first, so any section this prediction does not
        // fill stays empty; both section toggles are also collapsed.
        UncoveredZodiacsContainer.Content = null;
        ProbabilityMatrix.ItemsSource = null;
        _cachedAnomalyZodiacEnglish = Array.Empty<string>();
        _cachedAnomalyResults = Array.Empty<AnomalyResult>();
        ToggleUncoveredZodiacs.IsChecked = false;
        ToggleProbabilityMatrix.IsChecked = false;

        var layout = prediction.Layout;
        var (playName, playType) = GetPlayInfo(playCode);
        // The play type string picks the display label: "SINGLE" and "COMBINATION" have their own
        // texts, and every other value, including an empty one, falls back to the layout-selection
        // text.
        var playTypeDisplay = playType switch
        {
            "SINGLE" => Lang.Tool_Prediction_SingleBet,
            "COMBINATION" => Lang.Tool_Prediction_Combination,
            _ => Lang.Tool_Prediction_LayoutSelection
        };

        HeaderText.Text = Lang.Tool_Prediction_ResultTitle;
        PlaceholderText.Text = Lang.Tool_Prediction_ResultTitle;
        SelectionText.Text = Lang.Tool_Prediction_AnalysisPlay(playName, playType, playTypeDisplay);
        SelectionCountText.Text = Lang.Tool_Prediction_RecommendedCount(prediction.RecommendedNumbers.Count);

        // Keeps only rules whose RuleId is a defined LayoutRuleType and drops duplicate (rule,
        // detail type) pairs. It then regroups by detail type and its play-specific label; a null
        // detail type uses the None main label. Each group lists its rules in ascending order, and
        // the groups are ordered by their smallest rule. For example, (A, d1), (A, d1), (B, d1)
        // and (C, none) give one d1 group [A, B] and one group [C].
        var rulesByNumber = (layout.PreferredRules ?? [])
            .Where(r => Enum.IsDefined(typeof(LayoutRuleType), r.RuleId))
            .GroupBy(r => (LayoutRule: (LayoutRuleType)r.RuleId, Type: (LayoutRuleDetailType?)r.DetailType))
            .GroupBy(
                g => new
                {
                    g.Key.Type,
                    Label = g.Key.Type is { } dt
                        ? LayoutRuleCatalog.GetDetailTypeLabelForPlay(dt, playCode)
                        : LayoutRuleCatalog.GetMainLabel(LayoutRuleType.None)
                },
                g => g.Key.LayoutRule,
                (key, groups) => new
                {
                    key.Label,
                    Rules = groups.OrderBy(r => r).ToList()
                })
            .OrderBy(g => g.Rules[0])
            .ToList();
        // The rules section is hidden when no preferred rule survives the filter, which includes
        // the case where PreferredRules is null.
        RulesContainer.IsVisible = rulesByNumber.Count > 0;
        RulesList.ItemsSource = rulesByNumber;

        // Rebuilds the recommended number grid; COMBINATION plays with three or more numbers get
        // ball-and-chip pairs.
        GenerateButtonsForBet(prediction.RecommendedNumbers, playCode);

        UncoveredZodiacsContainer.Content = null;

        // This is empty when there are no uncovered zodiacs, so the completion text gets an empty
        // slot rather than a list.
        string metadataZodiacs = prediction.UncoveredZodiacs != null && prediction.UncoveredZodiacs.Count > 0
            ? Lang.Tool_Prediction_UncoveredZodiacs(string.Join(", ", prediction.UncoveredZodiacs))
            : string.Empty;

        string analysisMetadata = Lang.Tool_Prediction_AnalysisComplete(
            playName,
            playType,
            playTypeDisplay,
            prediction.RecommendedNumbers.Count,
            metadataZodiacs);

        // Only anomalies marked valid are named in the metadata. Each zodiac goes through
        // GetNumberForE, empty results are dropped and repeats removed, so two anomalies on the
        // same zodiac add one name.
        var anomalyZodiacs = prediction.Anomalies?
            .Where(a => a?.IsValid == true)
            .Select(a => GetNumberForE(a.Zodiac))
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct()
            .ToList() ?? [];

        if (anomalyZodiacs.Count > 0)
        {
            analysisMetadata += Environment.NewLine + Lang.Tool_Prediction_MissedPredictionsMetadata(
                string.Join(", ", anomalyZodiacs));
        }

        // The AnalysisComplete text is always assigned just above, so this check only fails if
        // that localized string comes back empty.
        // The previous run's metadata label is removed, so only this play's summary shows.
        ResultsContainer.Children.Remove(_metaLabel);
        if (analysisMetadata != string.Empty)
        {
            _metaLabel = new Label
            {
                Text = analysisMetadata,
                TextColor = (Color)Application.Current!.Resources["Secondary"],
                FontSize = 12,
                Margin = new Thickness(0, 12, 0, 0)
            };
            ResultsContainer.Children.Add(_metaLabel);
        }

        // Unlike the names above, this list keeps invalid anomalies too and drops only nulls; the
        // beginning-miss view is created whenever any remain.
        var anomalyResults = prediction.Anomalies?
            .Where(result => result != null)
            .ToList() ?? [];

        if (anomalyResults.Count > 0)
        {
            // Cached so ApplyLanguageTexts can rebuild the same view later without a new
            // prediction.
            _cachedAnomalyZodiacEnglish = anomalyZodiacs.AsReadOnly();
            _cachedAnomalyResults = anomalyResults.AsReadOnly();
            UncoveredZodiacsContainer.Content = new BeginningMissesView(_cachedAnomalyZodiacEnglish, _cachedAnomalyResults);
        }

        // A null matrix is treated as empty, which hides its toggle; CreateMatrixRow builds the
        // rows through a deferred Select over the items.
        var chartData = prediction.ProbabilityMatrix ?? [];
        ToggleProbabilityMatrix.IsVisible = chartData.Count > 0;
        ProbabilityMatrix.ItemsSource = chartData.Select(CreateMatrixRow);

        // The results container is shown only after every section is filled, and the placeholder
        // is hidden in the same step.
        ResultsContainer.IsVisible = true;
        PlaceholderContainer.IsVisible = false;
    }

    /// <summary>
    /// Builds one card for a matrix item: a rank badge whose opacity grows with TotalRank, the
    /// ratio and rule labels in the middle, and a legend on the right whose dots and lift text take
    /// a color chosen from Calibration.
    /// </summary>
    private Border CreateMatrixRow(ProbabilityMatrixItem item)
    {
        var baseColor = (Color)Application.Current!.Resources["Primary"];
        // A Calibration of 1.10 or more gets one fixed color and 0.90 or less gets another;
        // anything in between keeps the theme Primary. For example, 1.25 takes the first color and
        // 1.0 stays Primary.
        var calibrationColor = item.Calibration switch
        {
            >= 1.10 => Color.FromArgb("#3FB950"),
            <= 0.90 => Color.FromArgb("#F85149"),
            _ => baseColor
        };

        // TotalRank is scaled into 0.1..1.0 and drives the badge alpha as 0.18 + barValue * 0.57.
        // Rank 3 gives 0.6 and an alpha of about 0.52, rank 0 or below gives 0.1 and about 0.24,
        // and rank 5 or more reaches the maximum of 0.75.
        var barValue = Math.Clamp(item.TotalRank / 5.0, 0.1, 1.0);
        var row = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        row.Add(
            new Border
            {
                BackgroundColor = baseColor.WithAlpha((float)(0.18 + barValue * 0.57)),
                Padding = new Thickness(8, 5),
                HorizontalOptions = LayoutOptions.Start,
                StrokeThickness = 0,
                WidthRequest = 44,
                Content = new HorizontalStackLayout
                {
                    Spacing = 3,
                    HorizontalOptions = LayoutOptions.Center,
                    Children =
                    {
                        new Label
                        {
                            Text = item.TotalRank.ToString(),
                            TextColor = Colors.White,
                            FontSize = 12,
                            FontAttributes = FontAttributes.Bold,
                            HorizontalOptions = LayoutOptions.Center,
                            HorizontalTextAlignment = TextAlignment.Center
                        },
                        new Label
                        {
                            Text = Lang.UI_First,
                            TextColor = Colors.White.WithAlpha(0.6f),
                            FontSize = 10,
                            HorizontalOptions = LayoutOptions.Center,
                            HorizontalTextAlignment = TextAlignment.Center
                        }
                    }
                }
            },
            column: 0);

        var contentPanel = new VerticalStackLayout { Spacing = 6 };
        contentPanel.Children.Add(new Label
        {
            Text = item.FormattedRatio,
            TextColor = Colors.White,
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation
        });

        // The rule-label line is left out only when the total rank and both rule ranks are all -5
        // or lower.
        if (!(item.TotalRank <= -5 && item.Rule1Rank <= -5 && item.Rule2Rank <= -5))
        {
            contentPanel.Children.Add(new Label
            {
                Text = LayoutRuleCatalog.GetRuleLabelsText(item.MainRuleLabels),
                TextColor = Color.FromArgb("#8B949E"),
                FontSize = 11,
                LineBreakMode = LineBreakMode.TailTruncation
            });
        }

        row.Add(contentPanel, column: 1);

        var legend = new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center
        };

        // Both legend dots use the same calibration color, so they differ only by their labels.
        legend.Children.Add(new HorizontalStackLayout
        {
            Spacing = 5,
            Children =
            {
                new BoxView
                {
                    BackgroundColor = calibrationColor,
                    WidthRequest = 8,
                    HeightRequest = 8,
                    CornerRadius = 4
                },
                new Label
                {
                    Text = Lang.Tool_Prediction_Stat_Big,
                    TextColor = Color.FromArgb("#8B949E"),
                    FontSize = 10
                }
            }
        });

        legend.Children.Add(new HorizontalStackLayout
        {
            Spacing = 5,
            Children =
            {
                new BoxView
                {
                    BackgroundColor = calibrationColor,
                    WidthRequest = 8,
                    HeightRequest = 8,
                    CornerRadius = 4
                },
                new Label
                {
                    Text = Lang.Tool_Prediction_Stat_Small,
                    TextColor = Color.FromArgb("#8B949E"),
                    FontSize = 10
                }
            }
        });

        legend.Children.Add(new Label
        {
            Text = Lang.Tool_Prediction_StatRatio(item.FormattedRatio),
            TextColor = Color.FromArgb("#7DA3FF"),
            FontSize = 10
        });
        legend.Children.Add(new Label
        {
            Text = Lang.Tool_Prediction_StatRank(item.TotalRank, item.Rule1Rank, item.Rule2Rank),
            TextColor = Color.FromArgb("#9DD6D2"),
            FontSize = 10
        });
        legend.Children.Add(new Label
        {
            Text = Lang.Tool_Prediction_StatLift(item.FormattedCalibration),
            TextColor = calibrationColor,
            FontSize = 10
        });

        row.Add(legend, column: 2);

        // The grid is wrapped in a rounded, bordered card, and this Border is the item that
        // ProbabilityMatrix receives.
        return new Border
        {
            BackgroundColor = Color.FromArgb("#161B22"),
            Stroke = Color.FromArgb("#30363D"),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(12, 10),
            Content = row
        };
    }

    /// <summary>
    /// Builds the small round chip shown beside a ball in combination layouts. Like the ball, its
    /// colors come from the scheme for the number's color code, but its text color is used without
    /// the white-or-black adjustment.
    /// </summary>
    private Border CreateCombinationChip(string number)
    {
        var colorAttachCode = LotteryHelper.GetColor(number);
        var scheme = ColorScheme.GetColorScheme(colorAttachCode);
        var color = scheme.AccentColor;
        var textColor = scheme.ContrastTextColor;

        return new Border
        {
            BackgroundColor = color,
            HeightRequest = 10,
            WidthRequest = 10,
            Padding = new Thickness(0),
            StrokeThickness = 2,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.Ellipse(),
            Content = new Label
            {
                Text = _numberTranslationService.GetLocalized(number),
                FontAttributes = FontAttributes.Bold,
                TextColor = textColor,
                FontSize = 12,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }
        };
    }

    private void GenerateButtonsForBet(IReadOnlyList<string> numbers, string playCode)
    {
        var (_, playType) = GetPlayInfo(playCode);
        RecommendedNumbersGrid.Children.Clear();

        // Balls fill up to six columns, and fewer numbers shrink the row to their count; for
        // example, 4 numbers give one row of 4, and 10 give rows of 6 and 4. The Max keeps the
        // divisor at least 1.
        int numbersPerRow = Math.Min(6, Math.Max(1, numbers.Count));
        // Pairs are used only for COMBINATION plays with at least three numbers; otherwise each
        // number is a plain ball.
        var gridLayout = playType == "COMBINATION" && numbers.Count >= 3;

        for (var index = 0; index < numbers.Count; index++)
        {
            var number = numbers[index];
            var row = index / numbersPerRow;
            var col = index % numbersPerRow;

            View element;
            if (gridLayout)
            {
                // Inside a pair the ball sits in column 0 of the inner grid and the chip in column
                // 1.
                var chip = CreateCombinationChip(number);
                Grid.SetColumn(chip, 1);
                element = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    ColumnSpacing = 6,
                    RowSpacing = 0,
                    Children =
                    {
                        CreateNumberBall(number, playCode, index, 0, 0),
                        chip
                    }
                };
                // A pair spans two of the six columns balls use, so a row holds three pairs.
                Grid.SetColumnSpan(element, 2);
                // Pairs are placed three per row, so index 4 goes to row 1, outer column 2.
                Grid.SetRow(element, index / 3);
                Grid.SetColumn(element, index % 3 * 2);
            }
            else
            {
                // The row and col from numbersPerRow are used only on this path; paired layouts
                // compute their own position above.
                element = CreateNumberBall(number, playCode, index, row, col);
            }

            var tapGesture = new TapGestureRecognizer();
            // Each tap closure captures its own number, because the variable is declared
            // inside the loop body.
            tapGesture.Command = new Command(async () => await ShowOnSingleTap(number));
            element.GestureRecognizers.Add(tapGesture);

            RecommendedNumbersGrid.Children.Add(element);
        }
    }

    /// <summary>
    /// Builds a 52-unit circular ball that shows the localized number, colored by the number's
    /// color code and placed at the given grid cell. Its accessibility name is built from the
    /// index, the play code mapped through GetNumberForE, and the raw number.
    /// </summary>
    private Border CreateNumberBall(string number, string playCode, int index, int row, int col)
    {
        var displayName = _numberTranslationService.GetLocalized(number);
        var colorAttachCode = LotteryHelper.GetColor(number);
        var scheme = ColorScheme.GetColorScheme(colorAttachCode);
        var color = scheme.AccentColor;
        var textColor = GetA11yContrastFriendlyColor(scheme.ContrastTextColor);

        var numberLabel = new Label
        {
            Text = displayName,
            TextColor = textColor,
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.CharacterWrap,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center
        };

        var ball = new Border
        {
            BackgroundColor = color,
            StrokeThickness = 2,
            Stroke = scheme.BorderColor,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.Ellipse(),
            Padding = new Thickness(0),
            Content = numberLabel,
            WidthRequest = 52,
            HeightRequest = 52
        };
        Grid.SetRow(ball, row);
        Grid.SetColumn(ball, col);
        AutomationProperties.SetName(ball, Lang.UI_A11y_BetSelectionToggle(index, GetNumberForE(playCode), number));

        return ball;
    }

    /// <summary>
    /// Returns white for a dark input and black otherwise, so ball text is always one of those two
    /// colors.
    /// </summary>
    private static Color GetA11yContrastFriendlyColor(Color preferredColor)
    {
        if (preferredColor.IsDark())
        {
            return Colors.White;
        }

        return Colors.Black;
    }

    /// <summary>
    /// Runs from a ball's tap command. When the localized lookup found a name, that name is used in
    /// the sheet title. The sheet is shown only if a file exists at the returned path; otherwise an
    /// alert names the item. Any exception is written to debug output and not rethrown, so a failed
    /// lookup or dialog ends the tap quietly.
    /// </summary>
    private async Task ShowOnSingleTap(string number)
    {
        try
        {
            (string foundPath, string name, bool found, string translatedName) = FileHelper.GetLocalizedNameWithFallback(number);

            string num = found ? translatedName : number;

            if (File.Exists(foundPath))
            {
                await ShowActionSheetAsync(
                    Lang.UI_DialogActionSheet_PageTitle(num),
                    [Lang.UI_DialogActionSheet_Option_View]);
            }
            else
            {
                await Shell.Current.DisplayAlert(
                    Lang.UI_DialogAlert_ShowImage_Title,
                    Lang.UI_DialogAlert_ShowImage_Message(name),
                    Lang.UI_DialogAlert_AlertButton_Acknowledge);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error in ShowOnSingleTap: {ex.Message}");
        }
    }

    private async Task ShowActionSheetAsync(string title, List<string> options)
    {
        // The page is captured before the popup opens, so the navigator receives the page that was
        // current when the sheet appeared.
        var active = Shell.Current.CurrentPage;

        var sheetInfo = new ActionSheetInformation
        {
            Title = title,
            Buttons = options.ToArray(),
            Cancel = null
        };

        var cts = new CancellationTokenSource();
        // The wait for the popup is cancelled after ten seconds.
        cts.CancelAfter(TimeSpan.FromSeconds(10));

        var result = await Shell.Current.CurrentPage.ShowPopupAsync(new PopupActionSheet(sheetInfo), cancellationToken: cts.Token);

        // Only a string result, the chosen option text, triggers navigation; any other result,
        // including no result, does nothing.
        if (result is string command)
        {
            NavigatorHelper navigatorHelper = new NavigatorHelper();
            await navigatorHelper.Navigate(active, command);
        }
    }

    /// <summary>
    /// Maps a code to a display value by play type: PROPERTY and ANIMAL codes go through the
    /// matching LotteryHelper lookup, and every other code is returned unchanged. The type comes
    /// from the lottery record, upper-cased, and PlayTypeMapper.Parse is used only when there is no
    /// record or the record has no type.
    /// </summary>
    private static string GetNumberForE(string playCode)
    {
        var data = LotteryHelper.GetLotteryByPlayCode(playCode);
        var playType = data?.PlayType?.ToUpperInvariant()
                        ?? CP_ChartAnalysis.Core.PlayTypeMapper.Parse(playCode);

        return playType switch
        {
            "PROPERTY" => LotteryHelper.GetPropertyFor(playCode),
            "ANIMAL" => LotteryHelper.GetZodiacFor(playCode),
            _ => playCode
        };
    }

    /// <summary>
    /// Returns a short localized play name and the play type, where the type is found the same way
    /// as in GetNumberForE.
    /// </summary>
    private static (string playName, string playType) GetPlayInfo(string playCode)
    {
        var data = LotteryHelper.GetLotteryByPlayCode(playCode);
        var playType = data?.PlayType?.ToUpperInvariant()
                        ?? CP_ChartAnalysis.Core.PlayTypeMapper.Parse(playCode);
        // First pass: a few codes get their own short names, while an unknown code or a missing
        // record gets the common group label.
        string playName = data != null
            ? data.Code switch
            {
                "Z2_ANI" => Lang.Lottery_HK_Z2_Ani_Short,
                "COMBO_ZODIAC" => Lang.Lottery_HK_ComboZodiac_Short,
                "FIFTY" => Lang.Lottery_Code_HK_Fifty,
                "DALIBAO_ANY_3" => Lang.Lottery_Code_HK_DaLiBao_Any_3,
                "VALRELIA_DALIBAO_SINGLE" => Lang.Lottery_Code_M_Dalibao_Single_Short,
                _ => Lang.SelectTemplate_UI_Group_Common
            }
            : Lang.SelectTemplate_UI_Group_Common;

        // The second pass overrides the name for the Z2, Z3, Z4, NUM_POS and SP codes and keeps
        // the first-pass name for all others.
        if (data != null)
        {
            playName = data.Code switch
            {
                "Z2" => Lang.Lottery_HK_Z2_Short,
                "Z3" => Lang.Lottery_HK_Z3_Short,
                "Z4" => Lang.Lottery_HK_Z4_Short,
                "NUM_POS" => Lang.Lottery_HK_NumPos_Short,
                "SP" => Lang.Lottery_HK_SamePos_Short,
                _ => playName
            };
        }

        return (playName, playType);
    }
}
