/*
 * Holds one prediction's audit record for an issue, with its features, top-N picks and scores
 * stored as JSON text alongside the model and schema versions.
 */
using System;

namespace CP_ChartAnalysis.Data.Models;

public class PredictionAudit
{
    public long Id { get; set; }
    public string Issue { get; set; } = string.Empty;
    public string LotteryType { get; set; } = string.Empty;
    public string FeatureJson { get; set; } = "{}";
    public string TopNJson { get; set; } = "[]";
    public string ScoreJson { get; set; } = "[]";
    public string ModelVersion { get; set; } = string.Empty;
    public string FeatureSchemaVersion { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Null unless an outcome label is assigned.
    /// </summary>
    public int? HitLabel { get; set; }
}
