/*
 * Chooses a cell's background and text colours from its value, checking predicted signs first and
 * then the zodiac service's consecutive and frequency tests. A pair of Color.Empty tells the
 * caller to keep its own default styling.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Business.Interfaces;

namespace CP_ChartAnalysis.Business.Services
{
    public class ChartStyleService : IChartStyleService
    {
        /// <summary>
        /// Instance is built with no zodiac service, so cells styled through it are coloured only
        /// by the predicted-sign rule; the consecutive and frequency branches need a service passed
        /// to the constructor.
        /// </summary>
        private static readonly Lazy<ChartStyleService> _instance = 
            new Lazy<ChartStyleService>(() => new ChartStyleService(null!));

        private readonly IZodiacAnalysisService _zodiacService;

        public static ChartStyleService Instance => _instance.Value;

        public ChartStyleService(IZodiacAnalysisService zodiacService = null!)
        {
            _zodiacService = zodiacService!;
        }

        public (Color backColor, Color foreColor) GetCellStyle(string value, int rowIndex, List<string>? predictedZodiacs)
        {
            // 默认样式
            Color backColor = Color.White;
            Color foreColor = Color.Black;
            // The first matching rule wins. Example: a predicted sign with frequency 25 gets
            // LimeGreen, not Red, and frequencies from 10 to 20 inclusive match neither threshold.
            bool isDefault = true;

            if (string.IsNullOrEmpty(value))
            {
                return (Color.Empty, Color.Empty); // 返回空表示使用默认
            }

            // 1. 预测生肖高亮 (Top Priority)
            if (predictedZodiacs != null && predictedZodiacs.Contains(value))
            {
                backColor = Color.LimeGreen;
                foreColor = Color.White;
                isDefault = false;
            }
            // 2. 连续生肖高亮
            else if (_zodiacService != null && _zodiacService.IsZodiacConsecutive(value, rowIndex))
            {
                backColor = Color.Yellow;
                foreColor = Color.Black;
                isDefault = false;
            }
            // 3. 热阈值 (Frequency > 20)
            else if (_zodiacService != null && _zodiacService.GetZodiacFrequency(value) > 20)
            {
                backColor = Color.Red;
                foreColor = Color.White;
                isDefault = false;
            }
            // 4. 冷阈值 (Frequency < 10)
            else if (_zodiacService != null && _zodiacService.GetZodiacFrequency(value) < 10)
            {
                backColor = Color.DodgerBlue;
                foreColor = Color.White;
                isDefault = false;
            }

            // The White and Black starting values are never returned; values that match no rule
            // get Color.Empty.
            if (isDefault)
            {
                return (Color.Empty, Color.Empty);
            }

            return (backColor, foreColor);
        }
    }
}
