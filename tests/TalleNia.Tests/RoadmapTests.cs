using CP_ChartAnalysis.Business.Analysis;
using Microsoft.Maui.Controls;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;
using TalleNia.ViewModels;
using TalleNia.Views;
using Xunit;

namespace TalleNia.Tests;

[Collection(StandInCollection.Name)]
public class RoadmapTests(StandInServerFixture server)
{
    [Fact]
    public async Task QuantumTrace_PredictsFromTheNewestNodeOfThePath()
    {
        var vm = TestApp.Get<InteractiveRoadmapViewModel>();

        await TestApp.OnMain(() => vm.ComputePatternsCommand.ExecuteAsync(null));

        var path = vm.CurrentPath;
        Assert.NotNull(path);
        // QuantumPredictor's candidates: the last value plus the mean step (±1), plus the last step, and the last value.
        var values = path.Nodes.Where(n => n.MatchedNumbers.Count > 0)
            .OrderBy(n => n.IssueNumber, StringComparer.Ordinal).Select(n => n.MatchedNumbers[0]).ToList();
        var steps = values.Zip(values.Skip(1), (a, b) => b - a).ToList();
        int last = values[^1], mean = (int)Math.Round(steps.Average());
        int Wrap(int n) => ((n - 1) % 49 + 49) % 49 + 1;
        var expected = new[] { last + mean, last + mean + 1, last + mean - 1, last + steps[^1], last }.Select(Wrap).ToHashSet();
        var shown = vm.StatusText[(vm.StatusText.IndexOf("下期参考 ") + 5)..].Split(' ').Select(int.Parse).ToHashSet();
        Assert.Equal(expected, shown);
        // The electronic layout keeps the newest runs: the newest node sits in the last column.
        var newest = path.Nodes.MaxBy(n => n.IssueNumber, StringComparer.Ordinal)!;
        Assert.Equal(path.Nodes.Max(n => n.VisualColumn), newest.VisualColumn);
        // Range exclusion counts as many draws as "历史期数" asks (300), not only the traced depth (100).
        vm.ExecuteRangeExclude(int.Parse(vm.HistoryValue));
        Assert.StartsWith("近 300 期", vm.RangeExcludeResult);
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task SettingsPanel_MatchAndLogicPickers_SetTheModesTheTraceUses()
    {
        var (vm, shown) = await TestApp.OnMain(() =>
        {
            var page = TestApp.Get<InteractiveRoadmapPage>();
            var pickers = page.GetVisualTreeDescendants().OfType<Picker>().ToList();
            pickers[0].SelectedIndex = (int)MatchMode.Zodiac;
            pickers[1].SelectedIndex = (int)ConnectionMode.Strict;
            return ((InteractiveRoadmapViewModel)page.BindingContext, (pickers[0].SelectedItem, pickers[1].SelectedItem));
        });

        Assert.Equal(("生肖", "刚体链接"), shown);
        Assert.Equal(((int)MatchMode.Zodiac, (int)ConnectionMode.Strict), (vm.MatchModeIndex, vm.LogicModeIndex));
    }

    [Fact]
    public async Task ElectronicRoadmap_PaintsThePositionNumberOverItsDot()
    {
        var dotColours = await TestApp.OnMain(() =>
        {
            var page = TestApp.Get<InteractiveRoadmapPage>();
            var vm = (InteractiveRoadmapViewModel)page.BindingContext;
            var canvas = page.GetVisualTreeDescendants().OfType<SKCanvasView>().Single();
            (canvas.WidthRequest, canvas.HeightRequest) = (720, 360);
            var colours = new HashSet<SKColor>();
            canvas.PaintSurface += (_, e) =>
            {
                using var image = e.Surface.Snapshot();
                using var bitmap = SKBitmap.FromImage(image);
                colours.Clear();
                // One node in the first group: its dot sits in the ninth column of the top row, centre (510, 30), radius 21.6.
                for (int x = 498; x <= 522; x++)
                    for (int y = 18; y <= 42; y++)
                        colours.Add(bitmap.GetPixel(x, y));
            };
            vm.IsElectronicTrackingMode = true;
            vm.CurrentPath = new QuantumPath { Nodes = { new PathNode { Position = 5 } } };
            return colours;
        });

        Assert.Contains(SKColor.Parse("#3B82F6"), dotColours);
        Assert.True(dotColours.Count > 1, "the label 5 is hidden under the dot");
    }
}
