/*
 * Contracts for the analysis engines. The Apriori and Markov services extend IAIPredictionEngine,
 * so each can vote through PredictAsync and also offers its own mining or zodiac call. The
 * remaining interfaces cover anomaly detection, countdown timing and chart cell colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Interfaces
{
    /// <summary>
    /// 集成投票中的一个预测引擎
    /// </summary>
    public interface IAIPredictionEngine
    {
        string EngineId { get; }
        /// <summary>
        /// topN defaults to 3, the same as in PredictNextZodiacs.
        /// </summary>
        Task<List<PredictionResult>> PredictAsync(int topN = 3);
    }

    public interface IAnomalyDetectionService
    {
        List<AnomalyResult> DetectAnomalies(int periodWindow = 30);
    }

    public interface IAprioriMiningService : IAIPredictionEngine
    {
        List<AprioriRule> MineTopRules(double minConfidence = 0.35, int topN = 5);
    }

    public interface IMarkovPredictionService : IAIPredictionEngine
    {
        List<PredictionResult> PredictNextZodiacs(int topN = 3);
    }

    public interface ITimerLogicService
    {
        (int countdownMinutes, int countdownSeconds, int waitedSeconds, bool isNormalTime) CalculateCountdown(DateTime now);
    }

    public interface IChartStyleService
    {
        (Color backColor, Color foreColor) GetCellStyle(string value, int rowIndex, List<string>? predictedZodiacs);
    }
}
