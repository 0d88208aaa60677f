// The learning services after a result arrives: the self-learning loop that every table sync starts
// (AISystemFlowController), the neural network it trains, and the learners no screen calls
// (AccuracyTracker with the weighted prediction model, LLMSelfLearningService with its optimizer,
// AdaptiveLearningService, LearningHistoryService), each on draws or results the test makes.
using System.Text.RegularExpressions;
using CP_ChartAnalysis.Business.Analysis;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Services.AI;
using CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using TalleNia.StubServers;
using Xunit;

namespace TalleNia.Tests;

/// <summary>
/// The tests use the learners' shared singletons and the server's training store. Each one restores
/// the configuration, files or history it changes before it ends.
/// </summary>
[Collection(StandInCollection.Name)]
public class LearningTests(StandInServerFixture server)
{
    /// <summary>Draw t has the balls 7t+1 … 7t+7 (mod 49), so its special number is (7t+6) mod 49 + 1; newest first.</summary>
    static List<LotteryIssue> Arrived(string series, int count) => Enumerable.Range(0, count)
        .Select(t => Draws.Issue(series, t, Enumerable.Range(0, 7).Select(k => (7 * t + k) % 49 + 1).ToArray()))
        .Reverse().ToList();

    /// <summary>
    /// Runs the loop on the arrived draws as a table sync does; a loop already running (another
    /// sync's) drops the call, so it is repeated until <paramref name="done"/>.
    /// </summary>
    static async Task ArriveAsync(List<LotteryIssue> issues, Func<bool> done)
    {
        // The loop makes up to 100 attempts with 200 ms between them, so it gives up after at
        // least 20 seconds.
        for (int i = 0; i < 100 && !done(); i++)
        {
            // The whole list is passed newest first, as built by Arrived.
            await AISystemFlowController.Instance.ProcessResultArrivalAsync(issues);
            if (!done()) await Task.Delay(200);
        }
        Assert.True(done(), "the learning loop did not run");
    }

    [Fact]
    public async Task A_result_scores_each_pending_prediction_once_and_uploads_its_audit_with_the_lottery_type()
    {
        var config = ConfigService.Instance;
        // Data sync is switched on so the audit upload happens. The previous flag and weights are
        // put back and saved in finally.
        var (sync, weights) = (config.EnableDataSync, config.AIWeights);
        config.EnableDataSync = true;
        int mark = server.Received.Count;
        try
        {
            var issues = Arrived("20991201", 10);
            var learner = AISmartLearningService.Instance;
            // The newest draw, 010, has the special number (7·9+6) mod 49 + 1 = 21.
            learner.RecordPrediction(issues[0].IssueNumber, new List<SourcePrediction>
            {
                new() { SourceName = "学习测试甲", RecommendedNumbers = new() { 21, 22 } },
                new() { SourceName = "学习测试乙", RecommendedNumbers = new() { 40, 41 } },
            });
            // The iteration just recorded is kept by reference, and its actual special code
            // changing from 0 signals that the loop scored it.
            var iteration = learner.GetLearningData().CurrentSession!.Iterations.Last();

            await ArriveAsync(issues, () => iteration.ActualSpecialCode != 0);

            var metrics = learner.GetLearningData().CurrentSession!.SourceMetrics;
            // 甲 recommends 21 and hits, for 1 of 1 and 100%; 乙 recommends 40 and 41 and misses.
            Assert.Equal((1, 1, 100.0), (metrics["学习测试甲"].TotalPredictions, metrics["学习测试甲"].TotalHits, metrics["学习测试甲"].HitRate));
            Assert.Equal((1, 0, 0.0), (metrics["学习测试乙"].TotalPredictions, metrics["学习测试乙"].TotalHits, metrics["学习测试乙"].HitRate));
            // One of the iteration's two sources hit, giving 50%.
            Assert.Equal((21, 1, 50.0), (iteration.ActualSpecialCode, iteration.HitCount, iteration.OverallHitRate));
            var stats = learner.GetCurrentStatistics();
            Assert.Equal(stats.SourceStatistics.Values.Sum(s => s.TotalHits), stats.TotalHits);

            Assert.Contains("/api/training/audit/batch", server.ReceivedSince(mark));
            // The server's stored global weights are keyed by lottery type, and none may fall back
            // to "?".
            var byLottery = server.Server.Services.GetRequiredService<TrainingStore>().Weights(null).GlobalWeights;
            Assert.Contains(GlobalDataManager.CurrentLotteryType, byLottery.Keys);
            Assert.DoesNotContain("?", byLottery.Keys);
        }
        finally
        {
            (config.EnableDataSync, config.AIWeights) = (sync, weights);
            await config.SaveConfigAsync();
        }
        server.AssertOnlyLoopback();
    }

    static string SmartLearningFile => Path.Combine(TestEnvironment.LocalAppData, "AI_SmartLearning", "LLMSelfLearningData.json");

    [Fact]
    public async Task A_learning_store_that_fails_to_load_at_start_is_not_overwritten_by_the_next_save()
    {
        // A full save first gives a complete file. It is kept in memory so the finally block can
        // restore it.
        await AISmartLearningService.Instance.SaveLearningDataAsync(true);
        var saved = File.ReadAllText(SmartLearningFile);
        // Cut in half, as a write that was interrupted leaves it.
        File.WriteAllText(SmartLearningFile, saved[..(saved.Length / 2)]);
        try
        {
            // The learning store as the next start loads it (a fresh AISmartLearningService).
            var next = (AISmartLearningService)Activator.CreateInstance(typeof(AISmartLearningService), nonPublic: true)!;
            next.RecordAndLearn("2099120701", new List<SourcePrediction> { new() { SourceName = "加载测试", RecommendedNumbers = new() { 7 } } }, 7, null);
            await next.SaveLearningDataAsync(true);

            // The new issue must be missing from the file, which means the unreadable content was
            // left in place.
            Assert.DoesNotContain("2099120701", File.ReadAllText(SmartLearningFile));
        }
        finally
        {
            File.WriteAllText(SmartLearningFile, saved);
        }
    }

    /// <summary>Recommended numbers that run <see cref="WhileRead"/> once, the next time something reads them through IEnumerable (as the JSON writer does), before it goes on.</summary>
    sealed class HeldNumbers : List<int>, System.Collections.IEnumerable
    {
        /// <summary>
        /// This callback runs once, during the next non-generic enumeration.
        /// </summary>
        public Action? WhileRead;

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            // Exchange clears the callback before calling it, so a second enumeration, or a racing
            // thread, cannot run it again.
            Interlocked.Exchange(ref WhileRead, null)?.Invoke();
            return GetEnumerator();
        }
    }

    [Fact]
    public async Task A_prediction_recorded_while_the_store_is_written_does_not_stop_the_save()
    {
        var learner = AISmartLearningService.Instance;
        // Code that enumerates the list as List<int> uses its own enumerator and does not trigger
        // the callback.
        var numbers = new HeldNumbers { 3, 4 };
        learner.RecordPrediction("2099120801", new List<SourcePrediction> { new() { SourceName = "保存测试", RecommendedNumbers = numbers } });
        // This save runs before the callback is set, so it writes normally.
        await learner.SaveLearningDataAsync(true);
        // The next save reaches these numbers while another prediction is recorded (given a second to finish).
        numbers.WhileRead = () => Task.Run(() => learner.RecordPrediction("2099120802",
            new List<SourcePrediction> { new() { SourceName = "保存测试", RecommendedNumbers = new() { 5 } } })).Wait(1000);

        // The concurrent record runs while this save is serialising the list.
        await learner.SaveLearningDataAsync(true);

        var saved = JsonConvert.DeserializeObject<LLMSelfLearningData>(File.ReadAllText(SmartLearningFile))!;
        // The file must carry the same LastUpdated as the service holds after both records.
        Assert.Equal(learner.GetLearningData().LastUpdated, saved.LastUpdated);
    }

    [Fact]
    public void The_assessment_gives_the_accuracy_as_a_fraction_of_the_hit_rate()
    {
        var learner = AISmartLearningService.Instance;
        // One source recommends 9 and the drawn special is 9, so the totals gain a hit.
        learner.RecordAndLearn("2099120901", new List<SourcePrediction> { new() { SourceName = "评估测试", RecommendedNumbers = new() { 9 } } }, 9, null);

        var stats = learner.GetCurrentStatistics();
        // The assessment's accuracy must equal total hits over total predictions, to nine places.
        Assert.Equal((double)stats.TotalHits / stats.TotalPredictions, learner.GetCurrentAssessment().Accuracy, 9);
    }

    [Fact]
    public async Task The_loop_trains_the_neural_network_the_internal_engine_quotes()
    {
        // Sixty arrived draws are enough for the loop to report the network ready.
        var issues = Arrived("20991202", 60);
        await ArriveAsync(issues, () => DeepLearningService.Instance.IsReady);

        // Each network output must lie between 1e-6 and 1.
        Assert.All(DeepLearningService.Instance.Predict(issues), p => Assert.InRange(p, 1e-6, 1.0));
        // The Guid makes every message distinct. The fast_stats task must be answered by the
        // internal engine.
        var r = await LLMService.Instance.ChatAsync("神经网络研判 " + Guid.NewGuid(), taskType: "fast_stats");
        Assert.Equal("InternalEngine", r.Provider);
        var line = r.Content.Split('\n').Single(l => l.Contains("高概率聚焦于"));
        // Percentages with one decimal in brackets, such as "(12.5%)", are collected from the
        // focus line.
        var percents = Regex.Matches(line, @"\((\d+\.\d)%\)").Select(m => double.Parse(m.Groups[1].Value)).ToList();
        Assert.Equal(5, percents.Count);
        Assert.All(percents, p => Assert.True(p > 0, line));
        server.AssertOnlyLoopback();
    }

    /// <summary>
    /// Runs <paramref name="body"/> on LLMSelfLearningService's store of a lottery type of its own,
    /// then switches back; each switch (and the first use) reloads the store.
    /// </summary>
    static async Task InOwnStoreAsync(string lotteryType, Func<LLMSelfLearningService, Task> body)
    {
        var svc = LLMSelfLearningService.Instance;
        var data = svc.GetAllLearningData();
        // A reload from first use may still swap the data object, so that swap is given up to 500
        // ms to finish.
        SpinWait.SpinUntil(() => !ReferenceEquals(svc.GetAllLearningData(), data), 500);
        data = svc.GetAllLearningData();
        svc.SetLotteryType(lotteryType);
        // A new data object after the switch shows the store for this lottery type was loaded.
        Assert.True(SpinWait.SpinUntil(() => !ReferenceEquals(svc.GetAllLearningData(), data), 5000));
        try { await body(svc); }
        finally
        {
            data = svc.GetAllLearningData();
            // Switching back to Valrelia reloads that store for the other tests.
            svc.SetLotteryType("Valrelia");
            SpinWait.SpinUntil(() => !ReferenceEquals(svc.GetAllLearningData(), data), 5000);
        }
    }

    [Fact]
    public Task LLM_self_learning_counts_the_sources_whose_numbers_hold_the_special_number_and_the_optimizer_rates_them_by_it() =>
        InOwnStoreAsync("优化测试彩种", async svc =>
        {
            // Ten draws: special 12 in the first eight (甲 hits), 40 in the ninth, 1 in the tenth (乙 hits).
            for (int i = 0; i < 10; i++)
            {
                var issue = $"20991206{i:D2}";
                // Every draw gets one prediction from each source, so ten draws give 20
                // predictions.
                await svc.RecordSourcePredictionAsync(issue, "a", "甲", new List<int> { 12, 30 }, 0.8);
                await svc.RecordSourcePredictionAsync(issue, "b", "乙", new List<int> { 1, 2 }, 0.5);
                // The special is 12 for i from 0 to 7, 40 for i = 8 and 1 for i = 9: 甲 hits 8
                // times and 乙 once, 9 hits in all.
                int special = i < 8 ? 12 : i == 8 ? 40 : 1;
                await svc.EvaluateAndUpdateAsync(issue, new List<int> { 3, 5, 7, 9, 11, 13, special }, special);
            }
            // Issue 2099120600 has special 12, so only 甲 hits.
            var first = svc.GetRecentLearningSessions().SelectMany(x => x.Iterations).Single(it => it.IssueNumber == "2099120600");
            Assert.Equal(1, first.HitCount);
            var p = first.Predictions.ToDictionary(x => x.SourceName);
            Assert.Equal(("12,30", true, 0.8), (string.Join(",", p["甲"].RecommendedNumbers), p["甲"].IsHit, p["甲"].Confidence));
            Assert.Equal(("1,2", false), (string.Join(",", p["乙"].RecommendedNumbers), p["乙"].IsHit));
            Assert.Equal((20, 9), (svc.GetStatistics().TotalPredictions, svc.GetStatistics().TotalHits));
            var optimizer = LLMModelOptimizerService.Instance;

            var recs = optimizer.GetSourceRecommendations().ToDictionary(r => r.SourceName);
            // An 80% hit rate rates 甲 as strongly recommended, and 10% rates 乙 as not recommended.
            Assert.Equal((10, 8, 80.0, "强烈推荐使用"), (recs["甲"].TotalPredictions, recs["甲"].TotalHits, recs["甲"].HitRate, recs["甲"].Recommendation));
            Assert.Equal((10, 1, 10.0, "不推荐使用"), (recs["乙"].TotalPredictions, recs["乙"].TotalHits, recs["乙"].HitRate, recs["乙"].Recommendation));
            // 0.8 hit rate × 1.2 (predicted this week) × 1.1 (ten predictions); 乙's 0.132 is raised to 0.5.
            Assert.Equal((1.056, 0.5), (Math.Round(recs["甲"].DynamicWeight, 3), recs["乙"].DynamicWeight));

            // Forcing makes the optimisation run now, and its change list must name both sources
            // with their hit rates.
            var result = await optimizer.PerformOptimizationAsync(force: true);
            Assert.True(result.Success, result.Message);
            Assert.Contains("甲: 命中率高(80.0%)，标记为高优先级源", result.Changes);
            Assert.Contains("乙: 命中率低(10.0%)，不推荐使用", result.Changes);
        });

    [Fact]
    public void The_accuracy_tracker_scores_predictions_when_their_draw_is_verified_and_the_accuracies_reweight_the_sources()
    {
        // After the draw 12 30 3 4 5 6 19: 序列 [7,12] hit 1 of 2, 频率 [12,30] 2 of 2, 时间序列 [40] none.
        var tracker = AccuracyTracker.Instance;
        var predicted = new Dictionary<string, List<int>> { ["序列模式预测"] = new() { 7, 12 }, ["频率模式预测"] = new() { 12, 30 }, ["时间序列预测"] = new() { 40 } };
        foreach (var (name, codes) in predicted) tracker.RecordPrediction(name, "CBMO5HK-20991205-001", codes);
        // The pending count is read first, because other tests may have left records in the shared
        // tracker.
        int pending = tracker.GetGlobalStats().PendingRecords;
        tracker.VerifyPrediction("CBMO5HK-20991205-001", new List<int> { 12, 30, 3, 4, 5, 6, 19 });
        var accuracies = predicted.Keys.ToDictionary(n => n, n => tracker.GetModelAccuracy(n));
        // The values follow the order the sources were inserted: 序列 0.5, 频率 1, 时间序列 0.
        Assert.Equal(new[] { 0.5, 1, 0 }, accuracies.Values);
        Assert.Equal(new List<double> { 0.5 }, tracker.GetAccuracyTrend("序列模式预测"));
        Assert.Equal(pending - 3, tracker.GetGlobalStats().PendingRecords);
        // The model has five sources; the two not named here keep no predictions.
        var model = new WeightedPredictionModel();
        foreach (var (name, codes) in predicted) model.GetSource(name).Predictions = codes;

        model.UpdateWeights(accuracies);

        // Accuracies floored at 0.1 over their sum 0.5 + 1 + 3 × 0.1 = 1.8.
        Assert.Equal(new[] { 0.2778, 0.5556, 0.0556, 0.0556, 0.0556 }, model.Sources.Select(s => Math.Round(s.Weight, 4)));
        // 12 has weight 0.2778 + 0.5556 from two sources, 30 has 0.5556, and 7 has 0.2778, which
        // gives the order 12, 30, 7.
        Assert.Equal(new List<int> { 12, 30, 7 }, model.GenerateWeightedPrediction(3));
        // 12 in two of five sources: 0.4 × 0.6 + mean accuracy 0.3 × 0.4.
        Assert.Equal(0.36, model.CalculateEnsembleConfidence(), 6);

        var adjuster = new WeightAdjuster();
        // After the Threshold strategy only the first two sources keep weight. Their 1:2 ratio is
        // kept and they sum to 1.
        adjuster.ApplyWeights(model, adjuster.AdjustWeights(model.Sources.ToDictionary(s => s.Name, s => s.Weight), accuracies, "Threshold"));
        Assert.Equal(new[] { 0.3333, 0.6667, 0, 0, 0 }, model.Sources.Select(s => Math.Round(s.Weight, 4)));
    }

    [Fact]
    public void Learning_history_gives_the_accuracy_trend_and_the_best_weights()
    {
        var history = LearningHistoryService.Instance;
        var before = Path.Combine(TestEnvironment.Root, "LearningHistory-before.json");
        // The current history is exported before clearing and imported back in finally.
        history.ExportToJson(before);
        history.ClearHistory();
        try
        {
            history.SaveHistory(new LearningHistory { Timestamp = new DateTime(2099, 1, 1), OverallAccuracy = 0.98, ModelWeights = new() { ["甲"] = 0.7, ["乙"] = 0.3 } });
            history.SaveHistory(new LearningHistory { Timestamp = new DateTime(2099, 1, 2), OverallAccuracy = 0.97, ModelWeights = new() { ["甲"] = 0.4, ["乙"] = 0.6 } });

            // The trend lists the last two accuracies in the order they were saved.
            Assert.Equal(new List<double> { 0.98, 0.97 }, history.GetAccuracyTrend(2));
            // The best weights come from the entry with the highest accuracy, 0.98.
            Assert.Equal(new Dictionary<string, double> { ["甲"] = 0.7, ["乙"] = 0.3 }, history.GetBestWeights());
        }
        finally
        {
            history.ClearHistory();
            history.ImportFromJson(before);
        }
    }

    [Fact]
    public void Adaptive_learning_starts_from_the_given_configuration_without_a_weights_file()
    {
        // Three periods whose top-scored zodiacs were drawn in two.
        var backtest = new CP_ChartAnalysis.Business.Models.BacktestResult { Accuracy = 2 / 3.0 };
        // The top zodiac scores 0.9. Every other zodiac scores 0.1 plus its index over 100, so no
        // two scores tie.
        foreach (var (top, drawn) in new[] { ("马", "马"), ("牛", "鼠"), ("龙", "龙") })
            backtest.PeriodResults.Add(new PeriodBacktestResult
            {
                ActualZodiacs = new() { drawn },
                FeatureScores = Draws.Zodiacs.ToDictionary(z => z, z => z == top ? 0.9 : 0.1 + Array.IndexOf(Draws.Zodiacs, z) / 100.0),
            });
        var config = new ZodiacFeatureConfig();

        var progress = AdaptiveLearningService.Instance.RunAdaptiveLearning(backtest, config);

        // The optimised weights, the weights the service reports and the saved file all equal the
        // weights the configuration started with.
        Assert.Equal(config.FeatureWeights, progress.OptimizedWeights);
        Assert.Equal(config.FeatureWeights, AdaptiveLearningService.Instance.GetOptimizedWeights());
        var saved = Path.Combine(TestEnvironment.LocalAppData, "Data", "AdaptiveLearning", "OptimizedWeights.json");
        Assert.Equal(config.FeatureWeights, JsonConvert.DeserializeObject<Dictionary<string, double>>(File.ReadAllText(saved)));
    }
}
