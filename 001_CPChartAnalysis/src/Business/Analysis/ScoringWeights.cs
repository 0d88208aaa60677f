/*
 * Holds a set of tunable weights with three presets and an in-place blend step. Default uses the
 * property initialisers, while Aggressive and Conservative override only the first eight weights
 * and keep the initial values for the rest. EvolveTowards moves this instance part of the way
 * toward another set, and ToString names the current mix from fixed thresholds on four of the
 * weights.
 */
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Analysis
{
    public class ScoringWeights
    {
        public double PatternWeight { get; set; } = 0.25;
        public double TemporalWeight { get; set; } = 0.20;
        public double SpatialWeight { get; set; } = 0.15;
        public double FrequencyWeight { get; set; } = 0.15;
        public double EntropyWeight { get; set; } = 0.10;
        public double TrendWeight { get; set; } = 0.10;
        public double ArithmeticWeight { get; set; } = 0.15;
        public double LogicWebWeight { get; set; } = 0.20;
        public double ContinuityWeight { get; set; } = 0.10;
        public double MomentumWeight { get; set; } = 0.10;
        public double ZodiacWeight { get; set; } = 0.15;
        public double HitRateWeight { get; set; } = 0.10;
        public double ConsecutiveHitWeight { get; set; } = 2.0;

        /// <summary>
        /// Each of these static properties builds a new instance on every read, so calling
        /// EvolveTowards on the result never changes a preset.
        /// </summary>
        public static ScoringWeights Default => new ScoringWeights();
        
        public static ScoringWeights Aggressive => new ScoringWeights
        {
            PatternWeight = 0.20,
            TemporalWeight = 0.15,
            SpatialWeight = 0.10,
            FrequencyWeight = 0.10,
            EntropyWeight = 0.05,
            TrendWeight = 0.25,
            ArithmeticWeight = 0.15,
            LogicWebWeight = 0.30
        };

        public static ScoringWeights Conservative => new ScoringWeights
        {
            PatternWeight = 0.30,
            TemporalWeight = 0.25,
            SpatialWeight = 0.20,
            FrequencyWeight = 0.15,
            EntropyWeight = 0.10,
            TrendWeight = 0.05,
            ArithmeticWeight = 0.25,
            LogicWebWeight = 0.10
        };

        /// <summary>
        /// Interpolates eleven of the weights in place, leaving HitRateWeight and
        /// ConsecutiveHitWeight unchanged. A ratio of 0 keeps the current values and 1 copies the
        /// target: TrendWeight 0.10 moved toward Aggressive's 0.25 with ratio 0.2 becomes 0.10 +
        /// 0.15 × 0.2 = 0.13. The ratio is not clamped, so values outside 0..1 extrapolate.
        /// </summary>
        public void EvolveTowards(ScoringWeights target, double ratio)
        {
            PatternWeight = Lerp(PatternWeight, target.PatternWeight, ratio);
            TemporalWeight = Lerp(TemporalWeight, target.TemporalWeight, ratio);
            SpatialWeight = Lerp(SpatialWeight, target.SpatialWeight, ratio);
            FrequencyWeight = Lerp(FrequencyWeight, target.FrequencyWeight, ratio);
            EntropyWeight = Lerp(EntropyWeight, target.EntropyWeight, ratio);
            TrendWeight = Lerp(TrendWeight, target.TrendWeight, ratio);
            ArithmeticWeight = Lerp(ArithmeticWeight, target.ArithmeticWeight, ratio);
            LogicWebWeight = Lerp(LogicWebWeight, target.LogicWebWeight, ratio);
            ContinuityWeight = Lerp(ContinuityWeight, target.ContinuityWeight, ratio);
            MomentumWeight = Lerp(MomentumWeight, target.MomentumWeight, ratio);
            ZodiacWeight = Lerp(ZodiacWeight, target.ZodiacWeight, ratio);
        }

        private double Lerp(double a, double b, double t) => a + (b - a) * t;

        public override string ToString()
        {
            // The checks run in order: the Aggressive preset passes the first test (0.25 and
            // 0.30), Conservative passes the second (0.25 and 0.30), and Default passes neither,
            // so it reads as balanced.
            if (TrendWeight > 0.15 && LogicWebWeight > 0.25) return "激进型 (Trends)";
            if (ArithmeticWeight > 0.20 && PatternWeight > 0.25) return "稳健型 (Conservative)";
            return "平衡型 (Balanced)";
        }
    }
}
