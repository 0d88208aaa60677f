/*
 * Runs the one-click deduction for a lottery type. It resets the recommendation aggregator and the
 * judgment cache, then fetches recent draws, falling back to a short retry fetch when the batch
 * fetch throws or returns nothing. After that it hands the analysis to AIJudgmentService with
 * window values 20, 20 and 0. Progress and Start/Stop messages go out through
 * WeakReferenceMessenger so the UI can follow each stage. The fetched draws only decide whether
 * the run goes on; they are not passed to the judgment call. The service is a lazily created
 * singleton.
 */
using CP_ChartAnalysis.Business.Services.AI;
using CP_ChartAnalysis.Data.Models;
using CP_ChartAnalysis.Data.Services;
using CP_ChartAnalysis.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using CP_ChartAnalysis.Business.AppMessages;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 一键推演服务
    /// 核心指标: N=20, M=20, P=0
    /// </summary>
    public class DeductionService
    {
        private static readonly Lazy<DeductionService> _lazy = 
            new Lazy<DeductionService>(() => new DeductionService());
            
        private static readonly System.Threading.SemaphoreSlim _historyLock = new System.Threading.SemaphoreSlim(1, 1);
        
        public static DeductionService Instance => _lazy.Value;

        private DeductionService()
        {
        }

        /// <summary>
        /// 执行一键推演主流程 (现已使用核心 AI 服务)
        /// </summary>
        public async Task<(DeductionResult Result, AIJudgmentReport? Report)> PerformOneKeyDeductionAsync(string typeId, System.Threading.CancellationToken ct = default)
        {
            // [生命周期] 彻底清除历史推荐与状态，确保本次研判数据的全新性和排他性
            RecommendationAggregator.Instance.ClearRecommendations();
            // Clearing both before any fetch means a run that stops early still leaves no earlier
            // results behind.
            CP_ChartAnalysis.Business.Services.AI.AIJudgmentService.Instance.InvalidateJudgmentCache();

            // [UI Feedback] 广播开始
            WeakReferenceMessenger.Default.Send(new DeductionStartedMessage("Start"));
            WeakReferenceMessenger.Default.Send(new DeductionProgressMessage(0.05, "正在初始化推演引擎..."));

            // The result starts with only the type and time; the remaining fields are filled only
            // when a report comes back.
            var result = new DeductionResult
            {
                LotteryType = typeId,
                DeductionTime = DateTime.Now
            };

            // [链路修复] 处理批量连接失败的情况
            List<CP_ChartAnalysis.Data.Models.LotteryIssue>? recentIssues = null;
            var isFallbackMode = false;
            
            try
            {
                // 1. 强制实时数据抓取
                WeakReferenceMessenger.Default.Send(new DeductionProgressMessage(0.15, "正在抓取最新开奖数据..."));
                // Asks for the latest 50 draws. A cancelled token returns the bare result with no
                // report.
                recentIssues = await MobileLotteryApiClient.Instance.FetchRecentAsync(typeId, 50, ct);
                
                if (ct.IsCancellationRequested) return (result, null);

                if (recentIssues == null || !recentIssues.Any())
                {
                    // An empty batch is turned into an exception so it takes the same fallback
                    // path as a failed connection.
                    throw new Exception("批量连接失败");
                }
            }
            catch (Exception)
            {
                // [链路修复] 采用降级模式: 如果批量抓取失败，尝试直接抓取最近的 1 期核心数据
                isFallbackMode = true;
            }

            if (isFallbackMode)
            {
                // 执行降级重试逻辑
                var retryCount = 0;
                // At most two further attempts, each asking for a single draw. The loop stops
                // early once data arrives, but the 800 ms pause still runs after every attempt.
                while (retryCount < 2 && (recentIssues == null || !recentIssues.Any()))
                {
                    retryCount++;
                    WeakReferenceMessenger.Default.Send(new DeductionProgressMessage(0.35, $"正在抓取最近数据 [重试:{retryCount}]..."));
                    recentIssues = await MobileLotteryApiClient.Instance.FetchRecentCoreAsync(typeId, 1, ct);
                    
                    if (ct.IsCancellationRequested) return (result, null);
                    await Task.Delay(800, ct);
                }
            }

            // With no data after the fallback, a Stop message is sent so the UI leaves its running
            // state, and the report is null.
            if (recentIssues == null || !recentIssues.Any())
            {
                // 数据仍不可用，结束推演
                WeakReferenceMessenger.Default.Send(new DeductionProgressMessage(0.2, "核心组件启动失败，正在尝试恢复..."));
                WeakReferenceMessenger.Default.Send(new DeductionStartedMessage("Stop"));
                return (result, null);
            }

            // 2. 执行高级推演服务 (AIJudgmentService)
            WeakReferenceMessenger.Default.Send(new DeductionProgressMessage(0.65, "正在执行核心推演与卷积分析..."));
            await Task.Delay(500, ct);

            // 3. 执行 AI 推演逻辑 (N=20 窗口)
            WeakReferenceMessenger.Default.Send(new DeductionProgressMessage(0.85, "正在同步专家意见与权重..."));
            // The arguments 20, 20 and 0 match the N, M and P values named in the class summary.
            var report = await AIJudgmentService.Instance.PerformAdvancedJudgmentAsync(typeId, 20, 20, 0, ct);

            // 4. 封装报告结果并广播生命周期结束
            if (report != null)
            {
                result.IssueNumber = report.TargetIssue;
                // Each list is joined with commas; a null list becomes an empty string, so these
                // fields are never null when a report exists.
                result.TeXiao = string.Join(",", report.Zodiac9 ?? new List<string>());
                result.Pingxiao = string.Join(",", report.Pingxiao ?? new List<string>());
                result.Pingwei = string.Join(",", report.Pingwei ?? new List<string>());
                result.Tema = string.Join(",", report.MainRecommendedCodes ?? new List<int>());
                result.Recommendation = report.LLMOpinion;
                result.AnalysisReport = report.ThoughtTrace;
                result.ExcludedTeXiaoCsv = string.Join(",", report.TeXiaoExcluded ?? new List<string>());
            }

            WeakReferenceMessenger.Default.Send(new DeductionProgressMessage(1.0, "研判已完成。"));
            // Stop follows the 100% progress message whether or not a report was produced.
            WeakReferenceMessenger.Default.Send(new DeductionStartedMessage("Stop"));

            return (result, report);
        }
    }
}
