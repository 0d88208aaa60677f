/*
 * Plain data holders for tracking predictions. AccuracyRecord pairs one model's predicted numbers
 * for an issue with the actual numbers and a score. LearningHistory holds per-model weights and
 * accuracies at one moment.
 */
using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Models
{
    public class AccuracyRecord
    {
        public string ModelName { get; set; } = string.Empty;
        public string IssueNumber { get; set; } = string.Empty;
        public List<int> Predicted { get; set; } = new();
        /// <summary>
        /// This has no initializer, so a new record holds null here while Predicted starts as an
        /// empty list; check for null before reading it.
        /// </summary>
        public List<int>? Actual { get; set; }
        public double Accuracy { get; set; }
        public int CorrectCount { get; set; }
        /// <summary>
        /// PredictedAt and VerifiedAt each read the local clock when the object is built, so both
        /// hold construction time until they are assigned.
        /// </summary>
        public DateTime PredictedAt { get; set; } = DateTime.Now;
        public DateTime VerifiedAt { get; set; } = DateTime.Now;
    }

    public class LearningHistory
    {
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public Dictionary<string, double> ModelWeights { get; set; } = new();
        public Dictionary<string, double> ModelAccuracies { get; set; } = new();
        public int TotalPredictions { get; set; }
        public double OverallAccuracy { get; set; }
    }
}
