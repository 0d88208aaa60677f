// AI evolution and sync, the learning centre and the evolution lab, from the app's container on the
// stand-in's draws and its training-sync service.
using CP_ChartAnalysis.Business.Analysis;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using TalleNia.StubServers;
using TalleNia.ViewModels;
using TalleNia.ViewModels.AI;
using Xunit;

namespace TalleNia.Tests;

[Collection(StandInCollection.Name)]
public class EvolutionScreenTests(StandInServerFixture server)
{
    readonly IServiceProvider _app = TestApp.Services; // installs the dispatcher before OnMain

    static double[] Values(ScoringWeights w) =>
        typeof(ScoringWeights).GetProperties().Where(p => p.PropertyType == typeof(double)).Select(p => (double)p.GetValue(w)!).ToArray();

    static ScoringWeights Copy(ScoringWeights w) => JsonConvert.DeserializeObject<ScoringWeights>(JsonConvert.SerializeObject(w))!;

    /// <summary>Runs <paramref name="test"/> from weights half way between the default and the conservative profile, then puts the weights back.</summary>
    static async Task FromMixedWeightsAsync(Func<ScoringWeights, Task> test)
    {
        var service = EvolutionaryLearningService.Instance;
        var saved = Copy(service.CurrentWeights);
        var mixed = ScoringWeights.Default;
        mixed.EvolveTowards(ScoringWeights.Conservative, 0.5);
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
            int iterations = vm.Iterations;
            await TestApp.OnMain(() => vm.StartTrainingCommand.ExecuteAsync(null));

            var target = service.CurrentFocus switch
            {
                "稳健 (Steady)" => ScoringWeights.Conservative,
                "激进 (Aggressive)" => ScoringWeights.Aggressive,
                _ => ScoringWeights.Default,
            };
            before.EvolveTowards(target, vm.LearningRate);
            Assert.Equal(Values(before), Values(vm.CurrentWeights));
            Assert.Equal(iterations + 1, vm.Iterations);
            Assert.Equal($"{Math.Clamp(service.LastAverageFitness / 20.0, 0, 1):P0}", vm.GeneHealth);
            Assert.EndsWith($"✨ KCG 合成完成 | 倾向: {service.CurrentFocus}", vm.EvolutionLogs[0]);
            vm.Dispose();
        });
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task SyncNow_uploads_the_audits_and_brings_back_the_sync_services_weights()
    {
        var config = ConfigService.Instance;
        var (enabled, lastSync) = (config.EnableDataSync, config.LastSyncTime);
        config.EnableDataSync = true;
        int mark = server.Received.Count;
        try
        {
            await FromMixedWeightsAsync(async _ =>
            {
                var vm = await TestApp.OnMain(() => TestApp.Get<EvolutionViewModel>());
                await TestApp.OnMain(() => vm.SyncNowCommand.ExecuteAsync(null));

                var served = server.Server.Services.GetRequiredService<TrainingStore>().Weights(null).Weights;
                Assert.Equal(Values(served), Values(vm.CurrentWeights));
                Assert.Equal("同步完成（上传成功，下载成功）", vm.SyncStatusText);
                Assert.Equal(config.LastSyncTime.ToString("yyyy-MM-dd HH:mm"), vm.LastSyncTime);
                Assert.Equal(new[] { "/api/training/audit/batch", "/api/training/weights" },
                             server.ReceivedSince(mark).Select(r => r.Split('?')[0]).Where(p => p.StartsWith("/api/training/")));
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
        var newest = (await StatisticsScreenTests.ServedAsync(1))[0];
        var issue = StatisticsScreenTests.IssueNumber(newest);
        var learner = AISmartLearningService.Instance;
        var vm = await TestApp.OnMain(() => TestApp.Get<SmartLearningViewModel>());
        var (predictions, hits) = (vm.TotalPredictions, vm.TotalHits);
        learner.RecordPrediction(issue, new List<SourcePrediction>
        {
            new() { SourceName = "学习中心测试", RecommendedNumbers = new() { newest.Balls[6] } },
        });

        // A sync of the same draws within 8 s, or a learning loop already running, scores nothing; refresh again then.
        for (int i = 0; i < 40 && !vm.RecentAudits.Any(a => a.Issue == issue && a.HitLabel == 1); i++)
        {
            await TestApp.OnMain(() => vm.RefreshDataCommand.ExecuteAsync(null));
            await Task.Delay(500);
            await TestApp.OnMain(() => { });
        }

        Assert.Contains(vm.RecentAudits, a => a.Issue == issue && a.HitLabel == 1);
        Assert.Equal((predictions + 1, hits + 1), (vm.TotalPredictions, vm.TotalHits));
        Assert.Contains(vm.SourceWeights, w => w.Source == "学习中心测试");
        Assert.Equal("已同步 50 期，学习记录已更新", vm.StatusMessage);
        vm.Dispose();
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task Evolution_lab_shows_the_sandbox_weights_of_the_learners_sources_and_the_training_report()
    {
        await FromMixedWeightsAsync(async _ =>
        {
            var sources = AISmartLearningService.Instance.GetSourceWeights();
            var vm = await TestApp.OnMain(() => TestApp.Get<EvolutionLabViewModel>());
            await TestApp.OnMain(() => vm.RunSandboxCommand.ExecuteAsync(null));

            Assert.Equal(sources.Keys.Order(), vm.OptimalWeights.Select(w => w.Split(": ")[0]).Order());
            Assert.True(vm.OptimalWeights.Count(w => w != $"{w.Split(": ")[0]}: {sources[w.Split(": ")[0]]:F2}") <= 1);
            Assert.Equal($"沙盒演化完成：模拟命中率 {vm.SimulatedHitRate:P1}，稳定性 {vm.StabilityScore:F2}", vm.SandboxSummary);

            await TestApp.OnMain(() => vm.TrainCommand.ExecuteAsync(null));
            var service = EvolutionaryLearningService.Instance;
            Assert.Equal(service.IterationCount, vm.IterationCount);
            Assert.Equal($"基因健康度: {Math.Min(100, service.LastAverageFitness / 20.0 * 100):F0}% | 迭代次数: {service.IterationCount} | 适应度: {service.LastAverageFitness:F1}", vm.HealthReport);
            Assert.Equal($"✨ KCG 合成完成 | 倾向: {vm.CurrentFocus}", vm.EvolutionStatus);
            vm.Dispose();
        });
        server.AssertOnlyLoopback();
    }
}
