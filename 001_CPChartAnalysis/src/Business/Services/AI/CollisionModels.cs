/*
 * Holds the result of one pairwise platform comparison and a static slot where an IAIContextBridge
 * implementation can be registered.
 */
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Services.AI
{
    public class CollisionInsight
    {
        public string SourceA { get; set; } = string.Empty;
        public string SourceB { get; set; } = string.Empty;
        public double CorrelationPower { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// 正反馈协议钩子：允许 V2 开发者在不修改 Core 的情况下挂载 AI 思维模块
    /// </summary>
    public static class AIContextBridgeRegistry
    {
        /// <summary>
        /// Null until some code assigns it, so readers must check for null first.
        /// </summary>
        public static IAIContextBridge? Instance { get; set; }
    }
}
