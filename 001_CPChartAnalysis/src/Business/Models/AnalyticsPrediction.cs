/*
 * Holds one predicted number with its confidence, a text reason and its ball type.
 */
using System;

namespace CP_ChartAnalysis.Business.Models
{
    public class AnalyticsPrediction
    {
        public int Number { get; set; }
        public double Confidence { get; set; }
        public string Reason { get; set; } = string.Empty;
        public BallType Type { get; set; }
    }
}
