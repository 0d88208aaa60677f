// AI evolution and sync, the learning centre and the evolution lab, from the app's container on the
// stand-in's draws and its training-sync service.
using CP_ChartAnalysis.Business.Analysis;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using TalleNia.StubServers;
using Draws = TalleNia.Tests.Draws;
using TalleNia.ViewModels;
using TalleNia.ViewModels.AI;
using Xunit;

namespace TalleNia.Tests;

[Collection(StandInCollection.Name)]
public class EvolutionScreenTests(StandInServerFixture server)
{
    /// <summary>
    /// Reads every double property in reflection order, and both sides of a comparison use the same
    /// order, so the arrays line up position by position. Properties that are not doubles are left
    /// out.
    /// </summary>
    static double[] Values(ScoringWeights w) =>
        typeof(ScoringWeights).GetProperties().Where(p => p.PropertyType == typeof(double)).Select(p => (double)p.GetValue(w)!).ToArray();

    /// <summary>
    /// A JSON round trip makes an independent copy, so later changes to the service's weights
    /// cannot alter a snapshot.
    /// </summary>
    static ScoringWeights Copy(ScoringWeights w) => JsonConvert.DeserializeObject<ScoringWeights>(JsonConvert.SerializeObject(w))!;

    /// <summary>Runs <paramref name="test"/> from weights half way between the default and the conservative profile, then puts the weights back.</summary>
    static async Task FromMixedWeightsAsync(Func<ScoringWeights, Task> test)
    {
        // The service is a shared singleton, so its current weights are copied now and restored in
        // finally.
        var service = EvolutionaryLearningService.Instance;
        var saved = Copy(service.CurrentWeights);
        var mixed = ScoringWeights.Default;
        mixed.EvolveTowards(ScoringWeights.Conservative, 0.5);
        // The service gets a copy, so the mixed object the test compares against stays as it was.
        await service.UpdateWeightsFromCloudAsync(Copy(mixed));
        try { await test(mixed); }
        finally { await service.UpdateWeightsFromCloudAsync(saved); }
    }

    [Fact]
    public async Task Training_on_the_served_draws_moves_the_weights_towards_the_winning_profile()
    {
        await FromMixedWeightsAsync(async before =>
        {
            var service = EvolutionaryLearningService.Instance;
            var vm = await TestApp.OnMain(() => TestApp.Get<EvolutionViewModel>());
            var (iterations, logs) = (vm.Iterations, vm.EvolutionLogs.Count);
            await TestApp.OnMain(() => vm.StartTrainingCommand.ExecuteAsync(null));

            // The target profile is the one named by the focus that training picked.
            var target = Values(service.CurrentFocus switch
            {
                "稳健 (Steady)" => ScoringWeights.Conservative,
                "激进 (Aggressive)" => ScoringWeights.Aggressive,
                _ => ScoringWeights.Default,
            });
            var (from, to) = (Values(before), Values(vm.CurrentWeights));
            Assert.NotEqual(from, to);
            // Each shown weight is now nearer the winning profile, or already on it.
            Assert.All(Enumerable.Range(0, to.Length), i => Assert.True(Math.Abs(to[i] - target[i]) < Math.Abs(from[i] - target[i]) || from[i] == target[i]));
            Assert.Equal(iterations + 1, vm.Iterations);
            // The health text is digits, then an optional space and a percent sign.
            Assert.Matches(@"^\d+ ?%$", vm.GeneHealth);
            Assert.True(vm.EvolutionLogs.Count > logs);
            // The newest log line sits at index 0.
            Assert.EndsWith($"✨ KCG 合成完成 | 倾向: {service.CurrentFocus}", vm.EvolutionLogs[0]);
            vm.Dispose();
        });
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task Training_scores_each_draw_against_the_draws_before_it()
    {
        // Specials cycle through 15 numbers (10 the one multiple of 5), so each of the newest 30 draws'
        // special was drawn 3 times in the 50 draws before it, and never in the 14 after it: hot numbers,
        // which the steady profile (hot-number frequency, more arithmetic weight for 10) fits best.
        int[] cycle = { 1, 2, 3, 4, 6, 7, 8, 9, 10, 12, 13, 14, 16, 17, 18 };
        // The list is reversed so it runs newest first, with t = 79 at index 0.
        var issues = Enumerable.Range(0, 80).Select(t => Draws.Issue("20991210", t, new[] { 21, 23, 24, 26, 27, 28, cycle[t % 15] }))
            .Reverse().ToList();
        await FromMixedWeightsAsync(async _ =>
        {
            await EvolutionaryLearningService.Instance.TrainAsync(issues);
            Assert.Equal("稳健 (Steady)", EvolutionaryLearningService.Instance.CurrentFocus);
        });
    }

    [Fact]
    public async Task SyncNow_uploads_the_audits_and_brings_back_the_sync_services_weights()
    {
        var config = ConfigService.Instance;
        // Both settings are persisted, so they are restored and saved again in finally.
        var (enabled, lastSync) = (config.EnableDataSync, config.LastSyncTime);
        config.EnableDataSync = true;
        int mark = server.Received.Count;
        try
        {
            await FromMixedWeightsAsync(async _ =>
            {
                var vm = await TestApp.OnMain(() => TestApp.Get<EvolutionViewModel>());
                await TestApp.OnMain(() => vm.SyncNowCommand.ExecuteAsync(null));

                // These are the weights the server's TrainingStore hands out for a null key, and
                // the view model must show exactly them.
                var served = server.Server.Services.GetRequiredService<TrainingStore>().Weights(null).Weights;
                Assert.Equal(Values(served), Values(vm.CurrentWeights));
                Assert.Equal("同步完成（上传成功，下载成功）", vm.SyncStatusText);
                // The shown time is the saved sync time, formatted to the minute.
                Assert.Equal(config.LastSyncTime.ToString("yyyy-MM-dd HH:mm"), vm.LastSyncTime);
                var paths = server.ReceivedSince(mark).Select(r => r.Split('?')[0]).ToList();
                Assert.Contains("/api/training/audit/batch", paths);
                Assert.Contains("/api/training/weights", paths);
                vm.Dispose();
            });
        }
        finally
        {
            (config.EnableDataSync, config.LastSyncTime) = (enabled, lastSync);
            await config.SaveConfigAsync();
        }
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task Learning_centre_refresh_scores_a_pending_prediction_against_the_served_draw()
    {
        var newest = (await StandInDraws.ServedAsync(1))[0];
        var issue = StandInDraws.IssueNumber("CBMO5HK", newest);
        var learner = AISmartLearningService.Instance;
        var vm = await TestApp.OnMain(() => TestApp.Get<SmartLearningViewModel>());
        var hits = vm.TotalHits;
        // Predicting the newest draw's special ball guarantees a hit once this issue is scored.
        learner.RecordPrediction(issue, new List<SourcePrediction>
        {
            new() { SourceName = "学习中心测试", RecommendedNumbers = new() { newest.Balls[6] } },
        });

        // A sync of the same draws within 8 s, or a learning loop already running, scores nothing; refresh again then.
        for (int i = 0; i < 40 && !vm.RecentAudits.Any(a => a.Issue == issue && a.HitLabel == 1); i++)
        {
            await TestApp.OnMain(() => vm.RefreshDataCommand.ExecuteAsync(null));
            await Task.Delay(500);
            // The empty main-thread call lets queued UI updates run before the loop condition is
            // checked.
            await TestApp.OnMain(() => { });
        }

        Assert.Contains(vm.RecentAudits, a => a.Issue == issue && a.HitLabel == 1);
        // Other pending predictions for the same draws may be scored in the same pass.
        var stats = learner.GetCurrentStatistics();
        // The view model's totals must match the learner's own statistics.
        Assert.Equal((stats.TotalPredictions, stats.TotalHits), (vm.TotalPredictions, vm.TotalHits));
        Assert.True(vm.TotalHits > hits);
        Assert.Contains(vm.SourceWeights, w => w.Source == "学习中心测试");
        // The status reports the 50 draws that were synced.
        Assert.Equal("已同步 50 期，学习记录已更新", vm.StatusMessage);
        vm.Dispose();
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task Evolution_lab_shows_the_sandbox_weights_of_the_learners_sources_and_the_training_report()
    {
        await FromMixedWeightsAsync(async _ =>
        {
            // Taken before the sandbox runs, so the shown weights are compared with the learner's
            // values at that point.
            var sources = AISmartLearningService.Instance.GetSourceWeights();
            var vm = await TestApp.OnMain(() => TestApp.Get<EvolutionLabViewModel>());
            await TestApp.OnMain(() => vm.RunSandboxCommand.ExecuteAsync(null));

            // The names before ": " must be exactly the learner's sources, in any order.
            Assert.Equal(sources.Keys.Order(), vm.OptimalWeights.Select(w => w.Split(": ")[0]).Order());
            // At most one entry may differ from its source's weight printed with two decimals,
            // such as "name: 0.50".
            Assert.True(vm.OptimalWeights.Count(w => w != $"{w.Split(": ")[0]}: {sources[w.Split(": ")[0]]:F2}") <= 1);
            Assert.StartsWith("沙盒演化完成：模拟命中率 ", vm.SandboxSummary);

            // Both values are taken before training, so the checks below see one new iteration and
            // a changed report.
            var (iterations, health) = (EvolutionaryLearningService.Instance.IterationCount, vm.HealthReport);
            await TestApp.OnMain(() => vm.TrainCommand.ExecuteAsync(null));
            Assert.Equal(iterations + 1, vm.IterationCount);
            Assert.NotEqual(health, vm.HealthReport);
            Assert.Contains($"迭代次数: {iterations + 1}", vm.HealthReport);
            // The status matches the synthesis log line format, ending with the focus chosen by
            // this training.
            Assert.Equal($"✨ KCG 合成完成 | 倾向: {vm.CurrentFocus}", vm.EvolutionStatus);
            vm.Dispose();
        });
        server.AssertOnlyLoopback();
    }
}
