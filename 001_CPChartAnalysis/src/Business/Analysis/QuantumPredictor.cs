/*
 * Extends a path by one step: the first matched number of each node forms a sequence, whose steps
 * give a mean step, a last step and a spread, and these score a few candidate numbers. Scores are
 * boosted by how often each candidate appeared recently, then normalised into probabilities and
 * sorted, with the confidence also scaled by path length.
 */
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Analysis;

/// <summary>
/// 量子预测器：把一条已发现的路径向前推演一期，给出下一球的候选号码
/// </summary>
public class QuantumPredictor
{
    private const int RecentWindow = 30;

    /// <summary>
    /// 按路径的步长规律推演下一期：等差延伸、末步重复、原号回补，再以近期出现频率微调，按概率排序
    /// </summary>
    public QuantumPredictionResult PredictNextBalls(QuantumPath path, List<RoadmapIssue> allIssues)
    {
        var result = new QuantumPredictionResult();
        var values = path?.Nodes?.Where(n => n.MatchedNumbers.Count > 0).Select(n => n.MatchedNumbers[0]).ToList() ?? new List<int>();
        if (values.Count < 2) return result;

        var diffs = values.Zip(values.Skip(1), (a, b) => b - a).ToList();
        var average = diffs.Average();
        var meanDiff = (int)Math.Round(average);
        var lastDiff = diffs[^1];
        // Population standard deviation of the steps. Steps 3,3 give a spread of 0 and a
        // consistency of 1, and a spread of 1 gives 0.5.
        var spread = Math.Sqrt(diffs.Average(d => Math.Pow(d - average, 2)));
        var consistency = 1.0 / (1.0 + spread);
        var last = values[^1];

        var scores = new Dictionary<int, (double score, string reason)>();
        void Add(int number, double score, string reason)
        {
            // Wrapping comes first, so equal numbers reached by different rules add up and keep
            // the first reason. Wrap turns 50 into 1 and 0 into 49.
            number = Wrap(number);
            if (scores.TryGetValue(number, out var old)) scores[number] = (old.score + score, old.reason);
            else scores[number] = (score, reason);
        }

        // For the values 10,13,16, number 19 scores 2.0, numbers 18 and 20 score 0.3 each, and the
        // repeat 16 scores 0.
        Add(last + meanDiff, 1.0 + consistency, $"等差延伸 {last:D2}{(meanDiff >= 0 ? "+" : "")}{meanDiff}");
        if (lastDiff != meanDiff) Add(last + lastDiff, 0.6 + 0.5 * consistency, $"末步延续 {last:D2}{(lastDiff >= 0 ? "+" : "")}{lastDiff}");
        Add(last + meanDiff + 1, 0.3 * consistency, $"等差邻号 {Wrap(last + meanDiff):D2}+1");
        Add(last + meanDiff - 1, 0.3 * consistency, $"等差邻号 {Wrap(last + meanDiff):D2}-1");
        Add(last, 0.4 * (1 - consistency), $"重号回补 {last:D2}");

        // 近期出现频率微调：近 30 期出现越多，权重越高
        var recent = (allIssues ?? new List<RoadmapIssue>()).Skip(Math.Max(0, (allIssues?.Count ?? 0) - RecentWindow)).ToList();
        foreach (var number in scores.Keys.ToList())
        {
            var hits = recent.Count(i => i.SpecialCode == number || (i.RegularBalls?.Contains(number) ?? false));
            var (score, reason) = scores[number];
            // The multiplier runs from 1, for a number never seen, to 2, for a number in every
            // recent issue.
            scores[number] = (score * (1 + (recent.Count == 0 ? 0 : (double)hits / recent.Count)), reason);
        }

        var total = scores.Values.Sum(s => s.score);
        result.TopPredictions = scores
            .Select(kv => new QuantumNumberPrediction { Number = kv.Key, Probability = kv.Value.score / total, Reason = kv.Value.reason })
            .OrderByDescending(p => p.Probability)
            .ToList();
        // A 3-value path keeps 60% of the top probability, and a path of 5 or more values keeps
        // all of it.
        result.Confidence = result.TopPredictions[0].Probability * Math.Min(1.0, values.Count / 5.0);
        return result;
    }

    private static int Wrap(int number) => ((number - 1) % 49 + 49) % 49 + 1;
}
