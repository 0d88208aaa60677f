/*
 * LLM error and routing enums, plus two contracts. One is a bridge that returns a single context
 * string for prompts. The other is a learner that reports source weights, assesses pending
 * predictions against recent issues into an AssessmentReport, and can roll back to its last stable
 * state.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem;

namespace CP_ChartAnalysis.Business.Services.AI
{
    /// <summary>LLM 调用失败的类别；成功时为 None</summary>
    public enum LLMErrorType { None = 0, NoConfig, AuthFailed, NetworkError, Upstream5xx, Other }

    /// <summary>混合路由的目标</summary>
    public enum LLMRouteTarget { InternalEngine, ExternalLLM }

    /// <summary>
    /// 宿主应用挂载的 AI 上下文桥：为 LLM 提示词提供应用当前的统一上下文
    /// </summary>
    public interface IAIContextBridge
    {
        Task<string> GetUnifiedContextAsync();
    }

    /// <summary>
    /// 智慧学习者：来源权重、待评估预测的评估与回滚
    /// </summary>
    public interface ISmartLearner
    {
        Dictionary<string, double> GetSourceWeights();
        Task<AssessmentReport> EvaluatePendingAsync(List<LotteryIssue> recentIssues);
        Task<bool> RollbackToLastStableAsync();
    }
}
