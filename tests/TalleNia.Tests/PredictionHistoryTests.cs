// The prediction tool (PredictionViewModel) from the app's container on the stand-in's draws: a
// play's layout prediction from the think-tank ranking, then the history entry pinned, copied and removed.
using CP_ChartAnalysis.Business.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using TalleNia.ViewModels;
using Served = TalleNia.StubServers.Draws;
using Xunit;

namespace TalleNia.Tests;

[Collection(StandInCollection.Name)]
public class PredictionHistoryTests(StandInServerFixture server)
{
    readonly IServiceProvider _app = TestApp.Services; // installs the platform stand-ins before Preferences is read

    [Fact]
    public async Task A_special_number_prediction_covers_the_top_ranked_zodiacs_and_its_history_entry_is_pinned_copied_and_removed()
    {
        // The stored share history is kept and written back in finally, so the test leaves the
        // preference as it found it.
        var saved = Preferences.Get("PredictionShareHistory", "");
        try
        {
            // The same 50 draws are read from the server and loaded into the app, so both sides
            // rank the same window.
            var served = await StandInDraws.ServedAsync(50);
            await TestApp.LoadDrawsAsync(50);
            var vm = await TestApp.OnMain(() => TestApp.Get<PredictionViewModel>());
            vm.SelectedPlay = vm.Plays.Single(p => p.Code == "TM");
            var result = await TestApp.OnMain(() => vm.GeneratePredictionAsync());

            // The numbers of the best-ranked zodiacs of the served draws, twelve, in number order.
            var ranking = ZodiacThinkTankScorer.Compute(served.Select(d => (IReadOnlyList<string>)d.Zodiacs).ToList(), 10);
            // Each zodiac, in ranking order, contributes its numbers tagged with itself, and the
            // first twelve numbers are kept. If the top zodiac has five numbers and the next two
            // have four each, the twelve come from three zodiacs, the third giving three.
            var numbers = ranking.SelectMany(r => Draws.NumbersOf(r.Zodiac).Select(n => (n, r.Zodiac))).Take(12).ToList();
            Assert.Equal(numbers.Select(p => p.n).Order().Select(n => n.ToString("D2")), result.RecommendedNumbers);
            // Uncovered zodiacs are those with none of the twelve numbers, in Draws.Zodiacs order.
            Assert.Equal(Draws.Zodiacs.Except(numbers.Select(p => p.Zodiac)), result.UncoveredZodiacs);
            Assert.Equal("TM", result.Layout.PlayCode);
            Assert.Equal("特码 预测已生成", vm.StatusMessage);

            // The draw following the newest served one, five minutes later; its issue number must
            // end with the entry's target issue.
            var next = Served.Newest("CBMO5HK", 0, 1, served[0].DrawTime.AddMinutes(5))[0];
            var item = vm.ShareHistory[0];
            Assert.EndsWith("-" + item.Source.TargetIssue, StandInDraws.IssueNumber("CBMO5HK", next));
            Assert.Equal($"特码 · 12 个 · 目标 {item.Source.TargetIssue}", item.PresetAndParams);
            Assert.Equal(string.Join(" ", result.RecommendedNumbers), item.Preview);

            await TestApp.OnMain(() => vm.TogglePinHistoryItemCommand.Execute(item));
            var pinned = vm.ShareHistory[0];
            Assert.StartsWith("📌 ", pinned.TimeText);
            // A new view model from the container reloads the history, so this shows the pin was
            // saved and not only held in memory.
            var reopened = await TestApp.OnMain(() => TestApp.Get<PredictionViewModel>());
            Assert.True(reopened.ShareHistory[0].Source.IsPinned);

            await TestApp.OnMain(() => vm.CopyHistoryItemCommand.ExecuteAsync(pinned));
            Assert.Equal($"{pinned.TimeText} {pinned.PresetAndParams}\n{pinned.Preview}", await Clipboard.Default.GetTextAsync());
            Assert.Equal("已复制到剪贴板", vm.StatusMessage);

            await TestApp.OnMain(() => vm.RemoveHistoryItemCommand.Execute(pinned));
            // Entries are matched by CreatedAt, which identifies one saved prediction.
            Assert.DoesNotContain(vm.ShareHistory, h => h.Source.CreatedAt == pinned.Source.CreatedAt);
            reopened = await TestApp.OnMain(() => TestApp.Get<PredictionViewModel>());
            Assert.DoesNotContain(reopened.ShareHistory, h => h.Source.CreatedAt == pinned.Source.CreatedAt);
        }
        finally
        {
            Preferences.Set("PredictionShareHistory", saved);
        }
        server.AssertOnlyLoopback();
    }

    [Fact]
    public void A_special_hit_only_one_source_recommended_is_stored_and_counted_as_a_miss()
    {
        var history = PredictionHistoryService.Instance;
        // A separate lottery type keeps these records apart from the app's own; "Valrelia" is set
        // back in finally.
        history.SetLotteryType("PredictionHistoryTests");
        try
        {
            // The random suffix makes the card name unique, so the Single lookup of its stats
            // finds only this run's card.
            string card = "特码卡 " + Guid.NewGuid().ToString("N")[..6];
            // A special-number hit with recommendation frequency 1 is filtered to a miss.
            history.RecordPrediction("CBMO5HK-20261201-001", "CBMO5HK",
                new() { (card, "formula", card, "马", "🐴", true, "特码", (0.8, 1, 90.0, 1, 1, 1, 1)) });

            // The issue key is normalised the same way the service stores it before looking the
            // predictions up.
            Assert.False(Assert.Single(history.GetIssuePredictions(PredictionHistoryService.NormalizeIssue("CBMO5HK-20261201-001"))).IsHit);
            var stats = history.GetRegisteredCards().Single(c => c.CardName == card);
            // One recorded prediction and no hit, since the frequency-1 special hit counts as a
            // miss.
            Assert.Equal((1, 0), (stats.TotalPredictions, stats.TotalHits));
        }
        finally
        {
            history.SetLotteryType("Valrelia");
        }
    }
}
