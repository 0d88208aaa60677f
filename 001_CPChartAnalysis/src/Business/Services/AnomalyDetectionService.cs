/*
 * Flags zodiacs that appear unusually often or rarely in the most recent periods. It counts, for
 * each of 12 bit positions in each period's zodiac mask, how many of the first N periods set that
 * bit, then scores each count against the mean and population standard deviation of all 12 counts.
 * Scores above 1.96 are marked Hot and below -1.96 Cold, and the list is returned with the highest
 * scores first.
 */
using CP_ChartAnalysis.Business.Enums;
using CP_ChartAnalysis.Business.Interfaces;
using CP_ChartAnalysis.Business.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 异常检测服务实现
    /// </summary>
    public class AnomalyDetectionService : IAnomalyDetectionService
    {
        private readonly IZodiacDataProvider _dataProvider;
        private readonly IZodiacAnalysisService _analysisService;

        public AnomalyDetectionService(
            IZodiacDataProvider dataProvider,
            IZodiacAnalysisService analysisService)
        {
            _dataProvider = dataProvider;
            _analysisService = analysisService;
        }

        /// <summary>
        /// A window of zero or less skips the counting loop, leaving all counts at 0, a standard
        /// deviation of 0, and every zodiac Normal.
        /// </summary>
        public List<AnomalyResult> DetectAnomalies(int periodWindow = 30)
        {
            if (!_dataProvider.IsDataAvailable())
            {
                return new List<AnomalyResult>();
            }

            var totalPeriods = _dataProvider.GetRowCount();
            if (totalPeriods == 0)
            {
                return new List<AnomalyResult>();
            }

            // 使用滑动窗口统计频率
            var actualWindow = Math.Min(periodWindow, totalPeriods);
            var frequencyCount = new int[12];

            for (int i = 0; i < actualWindow; i++)
            {
                var zodiacMask = _analysisService.GetPeriodZodiacMask(i);
                for (int z = 0; z < 12; z++)
                {
                    // Bit z of the mask lines up with index z of the name array below.
                    if (((ushort)zodiacMask & (1 << z)) != 0)
                    {
                        frequencyCount[z]++;
                    }
                }
            }

            // 计算Z-Score
            var avgFreq = frequencyCount.Sum() / 12.0;
            var variance = 0.0;
            for (int z = 0; z < 12; z++)
            {
                variance += Math.Pow(frequencyCount[z] - avgFreq, 2);
            }
            // Divides by 12, not 11, so this is the population standard deviation of the 12
            // counts.
            var stdDev = Math.Sqrt(variance / 12);

            var zodiacs = new[] {"鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪"};
            var results = new List<AnomalyResult>();

            for (int z = 0; z < 12; z++)
            {
                // Equal counts give a standard deviation of 0, and every score is set to 0 rather
                // than dividing by zero. Example: counts summing to 84 give a mean of 7; with a
                // standard deviation of 3, a count of 13 scores 2.0 and becomes Hot.
                var zScore = stdDev == 0 ? 0 : (frequencyCount[z] - avgFreq) / stdDev;
                var status = AnomalyStatus.Normal;
                
                if (zScore > 1.96)
                    status = AnomalyStatus.Hot;
                else if (zScore < -1.96)
                    status = AnomalyStatus.Cold;

                results.Add(new AnomalyResult
                {
                    Zodiac = zodiacs[z],
                    Frequency = frequencyCount[z],
                    ZScore = zScore,
                    Status = status
                });
            }

            // Sorting by score puts Hot zodiacs first and Cold ones last.
            return results.OrderByDescending(r => r.ZScore).ToList();
        }
    }
}
