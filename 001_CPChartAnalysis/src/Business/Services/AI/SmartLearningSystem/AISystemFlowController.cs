/*
 * Runs one learning cycle whenever new draw results arrive. It scores pending predictions, trains
 * the deep learning model on the same issues, then either rolls back on an anomaly or evolves
 * weights, takes a snapshot and syncs. The steps run in that order, and each one waits for the one
 * before it. A cycle that arrives while another is running is dropped, not queued.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem;
using CP_ChartAnalysis.Data.Models;

namespace CP_ChartAnalysis.Business.Services.AI.SmartLearningSystem
{
    /// <summary>
    /// AI中控流程管理器：负责执行“预测-评估-进化-入库”的全链路循环
    /// </summary>
    public class AISystemFlowController
    {
        private static readonly Lazy<AISystemFlowController> _lazy = new(() => new AISystemFlowController());
        public static AISystemFlowController Instance => _lazy.Value;

        private readonly ISmartLearner _learner;
        private readonly IAutoEvolver _evolver;
        private readonly IDataSynchronizer _synchronizer;

        /// <summary>
        /// Set for the whole cycle and cleared in finally, so a failed cycle does not block the
        /// next one.
        /// </summary>
        private bool _isProcessing;

        private AISystemFlowController()
        {
            _learner = AISmartLearningService.Instance ?? throw new Exception("Learner not implemented");
            _evolver = AIAutoEvolutionService.Instance ?? throw new Exception("Evolver not implemented");
            // The three collaborators are bound to their singletons once, when this controller is
            // first used.
            _synchronizer = DataSyncService.Instance ?? throw new Exception("Synchronizer not implemented");
        }

        /// <summary>
        /// 新开奖数据抵达时的全链路处理入口 (事件驱动)
        /// </summary>
        public async Task ProcessResultArrivalAsync(List<LotteryIssue> recentIssues)
        {
            // A call made while a cycle is running returns at once, and its issues are not
            // processed.
            if (_isProcessing) return;
            _isProcessing = true;

            try
            {
                LogHelper.LogInfo("[SystemFlow] 🚀 检测到新数据到达，启动全链路迭代流程...");

                // 第一步：评估预测 (Automatic Correction) + 🚀 异常检测 (Anomaly Guardian)
                var report = await _learner.EvaluatePendingAsync(recentIssues);
                LogHelper.LogInfo($"[SystemFlow] 步骤1: 评估完成。命中率: {report.AverageHitRate:F2}%, 深度评分: {report.AnalysisDepthScore:F2}");

                // 神经网络在线训练：用本次同步到的开奖数据
                await DeepLearningService.Instance.TrainAsync(recentIssues);

                if (report.IsAnomalyDetected)
                {
                    LogHelper.LogWarning($"[SystemFlow] 🚨 触发异常防护: {report.AnomalyDescription}");
                    // The run ends here whether or not the rollback succeeds; evolution
                    // and sync are skipped while an anomaly is present.
                    if (await _learner.RollbackToLastStableAsync())
                    {
                        LogHelper.LogInfo("[SystemFlow] ✅ 成功恢复历史稳定权重，跳过本次进化以保安全。");
                        return; // 发现异常，直接跳出后续进化和同步流程
                    }
                    LogHelper.LogWarning("[SystemFlow] ⚠️ 恢复历史稳定权重失败，跳过本次进化与同步。");
                    return;
                }

                // 第二步：进化分析 (Weight & Strategy Generation)
                string evolveReason = report.AverageHitRate < 60 ? "PerformanceDrop" : "RegularIteration";
                // The report's hit rate is 0 when nothing was evaluated, so that case also gives
                // "PerformanceDrop". A rate of 55 gives "PerformanceDrop", and 72 gives
                // "RegularIteration".
                var result = await _evolver.EvolveAsync(evolveReason);
                
                if (result.Success)
                {
                    LogHelper.LogInfo($"[SystemFlow] 步骤2: 进化成功。提炼知识: {result.VersionTag}");
                    
                    // 进化成功后，自动产生一个新的保护快照
                    AITrainingSnapshotManager.Instance.CreateSnapshot(
                        AISmartLearningService.Instance.GetLearningData(), "Evolution_" + evolveReason);
                }

                // 第三步：同步云端 (Cloud Synchronization)
                LogHelper.LogInfo("[SystemFlow] 步骤3: 启动云端训练成果同步...");
                // Sync runs whether or not evolution succeeded; only an anomaly skips it.
                var syncRes = await _synchronizer.SyncTrainingDataAsync();
                if (syncRes.WasSuccessful)
                {
                    LogHelper.LogInfo("[SystemFlow] ✅ 全链路处理完成，系统已处于最新研判状态。");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the exception does not reach the caller.
                LogHelper.LogError($"[SystemFlow] 全链路处理异常: {ex.Message}");
            }
            finally
            {
                _isProcessing = false;
            }
        }
    }

    /// <summary>
    /// 预测评估报告
    /// </summary>
    public class AssessmentReport
    {
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public int EvaluatedPeriods { get; set; }
        public double AverageHitRate { get; set; }
        public double AnalysisDepthScore { get; set; }
        public double PerformanceScore { get; set; }
        
        // 🚀 异常检测与安全防护
        public bool IsAnomalyDetected { get; set; }
        public string? AnomalyDescription { get; set; }
    }

    /// <summary>
    /// 自动进化结果
    /// </summary>
    public class EvolutionResult
    {
        public bool Success { get; set; }
        public string? ExtractedSkills { get; set; }
        public Dictionary<string, double>? WeightAdjustments { get; set; }
        public string? VersionTag { get; set; }
        public string? Message { get; set; }
    }
}
