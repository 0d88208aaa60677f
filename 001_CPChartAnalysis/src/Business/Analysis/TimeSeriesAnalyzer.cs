/*
 * Provides stateless numeric helpers over integer series. They compute a moving average, classify
 * the trend from the least-squares slope and the coefficient of variation, find a repeating cycle
 * through autocorrelation, flag values beyond three standard deviations, and extrapolate one step
 * along the fitted line. The private slope, intercept, deviation and autocorrelation routines are
 * shared by the public methods, and all of them index x as 0..n-1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Business.Analysis
{
    /// <summary>
    /// 时间序列分析器
    /// </summary>
    public class TimeSeriesAnalyzer
    {
        /// <summary>
        /// 计算移动平均
        /// </summary>
        public double[] CalculateMovingAverage(int[] data, int window)
        {
            if (data == null || data.Length < window)
                return new double[0];

            // There is one average per full window. For example, 5 values with window 3 give 3
            // results: the means of items 0-2, 1-3 and 2-4.
            double[] result = new double[data.Length - window + 1];

            for (int i = 0; i <= data.Length - window; i++)
            {
                double sum = 0;
                for (int j = 0; j < window; j++)
                {
                    sum += data[i + j];
                }
                result[i] = sum / window;
            }

            return result;
        }

        /// <summary>
        /// 检测趋势
        /// </summary>
        public TrendType DetectTrend(int[] recentData)
        {
            if (recentData == null || recentData.Length < 3)
                return TrendType.Stable;

            double slope = CalculateSlope(recentData);
            double volatility = CalculateVolatility(recentData);

            // Volatility is the population standard deviation divided by the mean, and it is
            // checked first, so a very noisy series counts as Volatile whatever its slope. For
            // example, [1,3,1,3] has a mean of 2 and a deviation of 1, so its ratio of 0.5 is not
            // volatile.
            if (volatility > 0.5)
                return TrendType.Volatile;
            if (slope > 0.1)
                return TrendType.Rising;
            if (slope < -0.1)
                return TrendType.Falling;
            return TrendType.Stable;
        }

        /// <summary>
        /// 检测周期性
        /// </summary>
        public int? DetectCycle(int[] historicalData)
        {
            if (historicalData == null || historicalData.Length < 10)
                return null;

            var cycles = new Dictionary<int, double>();
            
            // 测试不同周期长度（1-20）
            for (int cycle = 1; cycle <= Math.Min(20, historicalData.Length / 2); cycle++)
            {
                double correlation = CalculateAutocorrelation(historicalData, cycle);
                cycles[cycle] = correlation;
            }

            // 找到最高相关性的周期
            var bestCycle = cycles.Where(kv => kv.Value > 0.5)
                                  .OrderByDescending(kv => kv.Value)
                                  .FirstOrDefault();

            return bestCycle.Key > 0 ? bestCycle.Key : null;
        }

        /// <summary>
        /// 异常检测
        /// </summary>
        public bool IsAnomaly(int value, int[] historicalData)
        {
            if (historicalData == null || historicalData.Length < 5)
                return false;

            double mean = historicalData.Average();
            // Uses the population standard deviation, which divides by n, to test whether the
            // value lies more than three deviations from the mean.
            double stdDev = CalculateStandardDeviation(historicalData);
            
            // 3-Sigma规则
            return Math.Abs((value - mean) / stdDev) > 3;
        }

        /// <summary>
        /// 简单线性预测
        /// </summary>
        public double PredictNext(int[] recentData)
        {
            if (recentData == null || recentData.Length < 2)
                return 0;

            double slope = CalculateSlope(recentData);
            double intercept = CalculateIntercept(recentData, slope);
            
            // The next x is Length, one past the last index. For example, [2,4,6] has slope 2,
            // mean x 1, mean y 4 and intercept 2, so the prediction is 2*3+2 = 8.
            return slope * recentData.Length + intercept;
        }

        private double CalculateSlope(int[] values)
        {
            if (values.Length < 2)
                return 0;

            int n = values.Length;
            double sumX = 0, sumY = 0, sumXY = 0, sumX2 = 0;

            for (int i = 0; i < n; i++)
            {
                sumX += i;
                sumY += values[i];
                sumXY += i * values[i];
                sumX2 += i * i;
            }

            return (n * sumXY - sumX * sumY) / (n * sumX2 - sumX * sumX);
        }

        private double CalculateIntercept(int[] values, double slope)
        {
            // The mean of the indices 0..n-1, which matches the x values used in CalculateSlope.
            double meanX = (values.Length - 1) / 2.0;
            double meanY = values.Average();
            return meanY - slope * meanX;
        }

        private double CalculateVolatility(int[] values)
        {
            if (values.Length < 2)
                return 0;

            double mean = values.Average();
            double sumSquaredDiff = values.Select(v => Math.Pow(v - mean, 2)).Average();
            return Math.Sqrt(sumSquaredDiff) / mean;
        }

        private double CalculateStandardDeviation(int[] values)
        {
            double mean = values.Average();
            double sumSquaredDiff = values.Select(v => Math.Pow(v - mean, 2)).Average();
            return Math.Sqrt(sumSquaredDiff);
        }

        /// <summary>
        /// Autocorrelation at the given lag. The numerator pairs each item with the one lag steps
        /// later, the denominator covers the whole series, and both are centred on the full-series
        /// mean.
        /// </summary>
        private double CalculateAutocorrelation(int[] data, int lag)
        {
            int n = data.Length - lag;
            if (n <= 0)
                return 0;

            double mean = data.Average();
            double numerator = 0;
            double denominator = 0;

            for (int i = 0; i < n; i++)
            {
                numerator += (data[i] - mean) * (data[i + lag] - mean);
            }

            for (int i = 0; i < data.Length; i++)
            {
                denominator += Math.Pow(data[i] - mean, 2);
            }

            return numerator / denominator;
        }

        /// <summary>
        /// Nested in the analyzer, so outside code refers to it as TimeSeriesAnalyzer.TrendType.
        /// </summary>
        public enum TrendType
        {
            Rising,
            Falling,
            Stable,
            Volatile
        }
    }
}
