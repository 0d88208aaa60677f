namespace CP_ChartAnalysis.Business.Models.AI
{
    /// <summary>
    /// 模型评估指标日志 (脱敏化，仅保留统计值)
    /// </summary>
    public class AssessmentMetrics
    {
        /// <summary>
        /// 准确率 (0.0 - 1.0)
        /// </summary>
        public double Accuracy { get; set; }

        /// <summary>
        /// F1分数
        /// </summary>
        public double F1Score { get; set; }

        /// <summary>
        /// 推理延迟 (毫秒)
        /// </summary>
        public double AverageLatencyMs { get; set; }

        /// <summary>
        /// 运行峰值内存 (字节)
        /// </summary>
        public long PeakMemoryBytes { get; set; }

        /// <summary>
        /// 样本总量 (匿名化)
        /// </summary>
        public int SampleCount { get; set; }

        /// <summary>
        /// 是否检测到异常
        /// </summary>
        public bool IsAnomalyDetected { get; set; }

        /// <summary>
        /// 针对特码的预测命中率 (0.0 - 1.0)
        /// </summary>
        public double SpecialHitRate { get; set; }
        
        /// <summary>
        /// 分数向量间隔度平均值 (Depth Score 诊断)
        /// </summary>
        public double AverageDepthScore { get; set; }

        /// <summary>
        /// 异常检测原因描述
        /// </summary>
        public string AnomalyReason { get; set; } = string.Empty;
    }
}
