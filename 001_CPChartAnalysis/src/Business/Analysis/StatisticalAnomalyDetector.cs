/*
 * Flags unusual recent lottery issues in three ways: a number sum far from the historical mean, a
 * long run of consecutive numbers within one draw, and many numbers repeated from the previous
 * draw. DetectAnomalies runs the three checks in that order over the last ten issues, joins their
 * hits and sorts them by AnomalyScore, highest first. The z-score threshold given to the
 * constructor is the only shared state; the sum check and IsOutlier use it, while the other two
 * checks use fixed counts.
 */
using CP_ChartAnalysis.Business.Extensions;
using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Analysis;

public class StatisticalAnomalyDetector
{
    /// <summary>
    /// Compared with the absolute z-score, so the default 3.0 flags values more than three standard
    /// deviations above or below the mean.
    /// </summary>
    private readonly double _threshold;

    public StatisticalAnomalyDetector(double threshold = 3.0)
    {
        _threshold = threshold;
    }

    /// <summary>
    /// 检测异常
    /// </summary>
    public List<AnomalyDetectionResult> DetectAnomalies(List<LotteryIssue> history)
    {
        var anomalies = new List<AnomalyDetectionResult>();

        try
        {
            // Null or fewer than ten issues yields an empty list, so each check below sees a full
            // ten-issue window.
            if (history == null || history.Count < 10)
                return anomalies;

            // 1. 检测号码和异常
            anomalies.AddRange(DetectSumAnomalies(history));

            // 2. 检测连号异常
            anomalies.AddRange(DetectConsecutiveAnomalies(history));

            // 3. 检测重复号异常
            anomalies.AddRange(DetectDuplicateAnomalies(history));

            LogHelper.LogInfo($"【异常检测】- 发现 {anomalies.Count} 个异常");
        }
        catch (Exception ex)
        {
            // Hits from checks that finished before the exception are already in the list and are
            // still returned, sorted.
            LogHelper.LogException(ex, "【异常检测】- 异常检测失败");
        }

        // Scores mix units, z-scores for sums and plain counts for the other two types, so a
        // 5-duplicate hit ranks above a sum hit with z-score 4.2.
        return anomalies.OrderByDescending(a => a.AnomalyScore).ToList();
    }

    /// <summary>
    /// 检测号码和异常
    /// </summary>
    private List<AnomalyDetectionResult> DetectSumAnomalies(List<LotteryIssue> history)
    {
        var anomalies = new List<AnomalyDetectionResult>();
        var sums = new List<int>();

        // 计算历史和值
        foreach (var issue in history)
        {
            // Issues with no parsed numbers are left out of the baseline.
            var numbers = issue.GetParsedNumbers();
            if (numbers.Count > 0)
            {
                sums.Add(numbers.Sum());
            }
        }

        if (sums.Count == 0)
            return anomalies;

        var mean = sums.Average();
        // Mean and population standard deviation cover the whole history, including the ten issues
        // tested below.
        var stdDev = CalculateStandardDeviation(sums.Select(s => (double)s).ToList());

        // 检查最近10期
        for (int i = Math.Max(0, history.Count - 10); i < history.Count; i++)
        {
            var issue = history[i];
            var numbers = issue.GetParsedNumbers();

            if (numbers.Count == 0) continue;

            var sum = numbers.Sum();
            // E.g. mean 150 and stdDev 10 with sum 185 gives z = 3.5, above the default 3.0, so a
            // High anomaly is added; above 4 it would be Critical.
            var zScore = Math.Abs(CalculateZScore(sum, mean, stdDev));

            if (zScore > _threshold)
            {
                anomalies.Add(new AnomalyDetectionResult
                {
                    IssueNumber = issue.IssueNumber,
                    Numbers = numbers,
                    AnomalyScore = zScore,
                    AnomalyType = "号码和异常",
                    Description = $"号码和 {sum} 偏离均值 {mean:F1}，Z-Score: {zScore:F2}",
                    Severity = zScore > 4 ? AnomalySeverity.Critical : AnomalySeverity.High
                });
            }
        }

        return anomalies;
    }

    /// <summary>
    /// 检测连号异常
    /// </summary>
    private List<AnomalyDetectionResult> DetectConsecutiveAnomalies(List<LotteryIssue> history)
    {
        var anomalies = new List<AnomalyDetectionResult>();

        for (int i = Math.Max(0, history.Count - 10); i < history.Count; i++)
        {
            var issue = history[i];
            // Sorting puts consecutive values side by side; a repeated value breaks the run
            // because it is not the previous value + 1.
            var numbers = issue.GetParsedNumbers().OrderBy(n => n).ToList();

            if (numbers.Count == 0) continue;

            int maxConsecutive = 1;
            int currentConsecutive = 1;

            for (int j = 1; j < numbers.Count; j++)
            {
                if (numbers[j] == numbers[j - 1] + 1)
                {
                    currentConsecutive++;
                    maxConsecutive = Math.Max(maxConsecutive, currentConsecutive);
                }
                else
                {
                    currentConsecutive = 1;
                }
            }

            // E.g. 3, 4, 5, 6, 20 gives maxConsecutive 4 and a Medium anomaly; runs of 5 or more
            // are High.
            if (maxConsecutive >= 4) // 4连号以上异常
            {
                anomalies.Add(new AnomalyDetectionResult
                {
                    IssueNumber = issue.IssueNumber,
                    Numbers = numbers,
                    AnomalyScore = maxConsecutive,
                    AnomalyType = "连号异常",
                    Description = $"出现 {maxConsecutive} 个连号",
                    Severity = maxConsecutive >= 5 ? AnomalySeverity.High : AnomalySeverity.Medium
                });
            }
        }

        return anomalies;
    }

    /// <summary>
    /// 检测重复号异常
    /// </summary>
    private List<AnomalyDetectionResult> DetectDuplicateAnomalies(List<LotteryIssue> history)
    {
        var anomalies = new List<AnomalyDetectionResult>();

        if (history.Count < 2)
            return anomalies;

        // Starting at index 1 or later keeps history[i - 1] valid; each of the last ten issues is
        // compared with the one just before it.
        for (int i = Math.Max(1, history.Count - 10); i < history.Count; i++)
        {
            var currentNumbers = history[i].GetParsedNumbers();
            var previousNumbers = history[i - 1].GetParsedNumbers();

            if (currentNumbers.Count == 0 || previousNumbers.Count == 0)
                continue;

            // Intersect works on distinct values, so a number appearing twice in one draw counts
            // once.
            var duplicates = currentNumbers.Intersect(previousNumbers).Count();

            if (duplicates >= 5) // 5个以上重复号异常
            {
                anomalies.Add(new AnomalyDetectionResult
                {
                    IssueNumber = history[i].IssueNumber,
                    Numbers = currentNumbers,
                    AnomalyScore = duplicates,
                    AnomalyType = "重复号异常",
                    Description = $"与上期重复 {duplicates} 个号码",
                    Severity = duplicates >= 6 ? AnomalySeverity.High : AnomalySeverity.Medium
                });
            }
        }

        return anomalies;
    }

    /// <summary>
    /// 计算 Z-Score
    /// </summary>
    public double CalculateZScore(double value, double mean, double stdDev)
    {
        // A zero spread, such as a history where every sum is equal, gives z-score 0, so nothing
        // is flagged.
        if (stdDev == 0)
            return 0;

        return (value - mean) / stdDev;
    }

    /// <summary>
    /// 检测是否为异常值
    /// </summary>
    public bool IsOutlier(int value, List<int> distribution)
    {
        // An empty distribution is never an outlier; otherwise value is tested against that
        // distribution's own mean and spread with the same threshold as the sum check.
        if (distribution.Count == 0)
            return false;

        var mean = distribution.Average();
        var stdDev = CalculateStandardDeviation(distribution.Select(d => (double)d).ToList());
        var zScore = Math.Abs(CalculateZScore(value, mean, stdDev));

        return zScore > _threshold;
    }

    /// <summary>
    /// 计算标准差
    /// </summary>
    private double CalculateStandardDeviation(List<double> values)
    {
        if (values.Count == 0)
            return 0;

        var avg = values.Average();
        var sumOfSquares = values.Sum(val => (val - avg) * (val - avg));
        // Divides by the count, not count - 1: 2, 4, 4, 4, 5, 5, 7, 9 has mean 5 and squared
        // deviations summing to 32, and 32 / 8 = 4 gives a deviation of 2.
        return Math.Sqrt(sumOfSquares / values.Count);
    }
}
