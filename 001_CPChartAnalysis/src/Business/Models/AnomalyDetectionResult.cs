/*
 * Data carriers for anomaly findings. AnomalyDetectionResult is a scored result for one issue and
 * its numbers. PatternDeviation records how an actual sequence differs from an expected
 * SequencePattern. Alert is a general notice with a level, severity, read flag and an optional
 * attached object.
 */
using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 异常检测结果（版本1 - 旧版）
    /// </summary>
    public class AnomalyDetectionResult
    {
        public double AnomalyScore { get; set; }
        public AnomalySeverity Severity { get; set; }
        public string IssueNumber { get; set; } = string.Empty;
        public List<int> Numbers { get; set; } = new();
        public string AnomalyType { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// This reads the local clock when the object is built, so it holds construction time, not
        /// detection time, unless it is reassigned.
        /// </summary>
        public DateTime DetectedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 模式偏差
    /// </summary>
    public class PatternDeviation
    {
        public double DeviationScore { get; set; }
        /// <summary>
        /// Starts as a new SequencePattern rather than null.
        /// </summary>
        public SequencePattern ExpectedPattern { get; set; } = new();
        public List<int> ActualSequence { get; set; } = new();
        public string DeviationType { get; set; } = string.Empty; // "突变", "回归", "震荡"
        public string Impact { get; set; } = string.Empty; // "高", "中", "低"
        public DateTime DetectedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 警报对象
    /// </summary>
    public class Alert
    {
        /// <summary>
        /// Each instance gets a new GUID string, so every Alert has a distinct Id unless the value
        /// is overwritten.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// CreatedAt and Timestamp each read the clock separately during construction, so they can
        /// differ by a few ticks.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public AlertLevel Level { get; set; }
        public string Category { get; set; } = string.Empty;
        public bool IsRead { get; set; } = false;
        public AlertSeverity Severity { get; set; }
        /// <summary>
        /// An untyped payload: consumers must cast it back to whatever type the producer stored.
        /// </summary>
        public object? Data { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string Type { get; set; } = string.Empty;
    }
}
