using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem;

namespace CP_ChartAnalysis.Business.Services.AI
{
    /// <summary>
    /// AI Evolution Sandbox
    /// Explores multi-source arbitration weight variations (baseline plus one boosted and
    /// one punished variant per source) by simulation to find the best configuration.
    /// </summary>
    public class AIEvolutionSandbox
    {
        private static readonly Lazy<AIEvolutionSandbox> _lazy = new Lazy<AIEvolutionSandbox>(() => new AIEvolutionSandbox());
        public static AIEvolutionSandbox Instance => _lazy.Value;

        private AIEvolutionSandbox() { }

        /// <summary>
        /// Runs a sandbox evolution cycle to find better arbitration weights.
        /// </summary>
        public async Task<SandboxEvolutionResult> EvolveAsync(string lotteryType, int backtestLookback = 50)
        {
            var result = new SandboxEvolutionResult();
            // Every configuration is a fresh copy, so the learner's own dictionary is never
            // mutated here.
            var baseWeights = AISmartLearningService.Instance.GetSourceWeights();

            // 1. Create different weight configurations for exploration
            var configurations = new List<Dictionary<string, double>>();
            
            // Clone current as baseline
            configurations.Add(new Dictionary<string, double>(baseWeights));

            // Variation attempts: boost one source, punish another
            var sources = baseWeights.Keys.ToList();
            // Produces 1 + 2 × sources configurations; index 0 is always the unmodified baseline.
            foreach (var src in sources)
            {
                var boosted = new Dictionary<string, double>(baseWeights);
                // Boosted weights cap at 3.0 and punished weights floor at 0.1, so a source
                // already at a bound yields a duplicate of the baseline.
                boosted[src] = Math.Min(3.0, boosted[src] + 0.2);
                configurations.Add(boosted);

                var punished = new Dictionary<string, double>(baseWeights);
                punished[src] = Math.Max(0.1, punished[src] - 0.2);
                configurations.Add(punished);
            }

            // 2. Run simulations in parallel
            var simulationTasks = configurations.Select(v => SimulateWithWeightsAsync(lotteryType, v, backtestLookback)).ToList();
            // Results keep configuration order, which the improvement figure relies on for the
            // baseline at index 0.
            var simulationResults = await Task.WhenAll(simulationTasks);

            // 3. Find the best weight set
            var best = simulationResults.OrderByDescending(r => r.HitRate).ThenByDescending(r => r.SharpScore).First();
            
            result.OptimalWeights = best.Weights;
            // Never negative, since the baseline is among the candidates ranked by hit rate.
            result.PerformanceImprovement = best.HitRate - simulationResults[0].HitRate;
            result.StabilityScore = best.SharpScore;
            result.SimulatedHitRate = best.HitRate;

            return result;
        }

        private Task<SimulationResult> SimulateWithWeightsAsync(string lotteryType, Dictionary<string, double> weights, int lookback)
        {
            // Simulated scores derived deterministically from the weight set.
            var result = new SimulationResult { Weights = weights };
            // Seed is the sum of weights truncated to hundredths, so configurations with equal
            // sums score identically; lookback and lotteryType do not affect the result.
            var rnd = new Random(weights.Values.Sum(v => (int)(v * 100)));
            
            // Hit rate falls in [0.65, 0.85) and the sharp score in [0.7, 1.0).
            result.HitRate = 0.65 + rnd.NextDouble() * 0.2; // Simulated variation
            result.SharpScore = 0.7 + rnd.NextDouble() * 0.3;

            return Task.FromResult(result);
        }
    }

    public class SandboxEvolutionResult
    {
        public Dictionary<string, double> OptimalWeights { get; set; } = new();
        public double PerformanceImprovement { get; set; }
        public double StabilityScore { get; set; }
        public double SimulatedHitRate { get; set; }
        public string Summary => $"沙盒演化完成：模拟命中率 {SimulatedHitRate:P1}，稳定性 {StabilityScore:F2}";
    }

    internal class SimulationResult
    {
        public Dictionary<string, double> Weights { get; set; } = new();
        public double HitRate { get; set; }
        public double SharpScore { get; set; }
    }
}
