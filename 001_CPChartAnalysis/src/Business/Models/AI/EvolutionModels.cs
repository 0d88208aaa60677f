using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Models.AI
{
    /// <summary>
    /// 脱敏化的训练审计包 (发送给服务器)
    /// </summary>
    public class TrainingAuditPackage
    {
        /// <summary>
        /// 包唯一标识 (UUID)
        /// </summary>
        public string PackageId { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// 设备指纹 (已极度脱敏)
        /// </summary>
        public string DeviceId { get; set; } = string.Empty;

        /// <summary>
        /// 系统平台 (Windows/MAUI)
        /// </summary>
        public string Platform { get; set; } = "MAUI";

        /// <summary>
        /// 生成时间 (UTC)
        /// </summary>
        public DateTime GeneratedUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// 模型版本标识
        /// </summary>
        public string ModelVersion { get; set; } = string.Empty;

        /// <summary>
        /// 特征Schema版本
        /// </summary>
        public string FeatureSchemaVersion { get; set; } = string.Empty;

        /// <summary>
        /// 匿名化的决策记录 (只发送关键结果和标签)
        /// </summary>
        public List<TrainingAuditItem> Audits { get; set; } = new();

        /// <summary>
        /// 脱敏后的统计指标 (用于反馈，不含原始数据)
        /// </summary>
        public AssessmentMetrics LocalMetrics { get; set; } = new();

        /// <summary>
        /// 传输数据签名 (防篡改)
        /// </summary>
        public string Signature { get; set; } = string.Empty;
    }

    /// <summary>
    /// 服务器返回的权重配置响应
    /// </summary>
    public class WeightsResponse
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 服务端更新时间
        /// </summary>
        public DateTime UpdatedUtc { get; set; }

        /// <summary>
        /// 全局权重覆盖
        /// </summary>
        public Dictionary<string, double>? GlobalWeights { get; set; }

        /// <summary>
        /// 响应消息
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// 权重数据 (使用 ScoringWeights 类型以适配现有逻辑)
        /// </summary>
        public CP_ChartAnalysis.Business.Analysis.ScoringWeights Weights { get; set; } = new();

        /// <summary>
        /// 权重版本
        /// </summary>
        public string WeightsVersion { get; set; } = string.Empty;
    }
}
