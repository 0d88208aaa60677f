/*
 * Tracks which stage an analysis project is in, through one shared instance. StartPhase records
 * the lottery type, issue number and start time, sets the current phase and raises PhaseChanged.
 * AdvanceNext moves through a fixed sequence of stages, and CompletePhase raises PhaseCompleted
 * without changing the current phase.
 */
using System;
using System.Collections.Concurrent;

namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 项目阶段状态机 (Phase System)
    /// 负责监测当前项目处于哪个宏观阶段（数据核查、核心分析等）
    /// </summary>
    public class PhaseManager
    {
        // 单例
        private static readonly Lazy<PhaseManager> _instance = new Lazy<PhaseManager>(() => new PhaseManager());
        /// <summary>
        /// Built lazily on first access; the constructor is private, so every caller shares this
        /// one phase and context.
        /// </summary>
        public static PhaseManager Instance => _instance.Value;

        // 当前阶段
        public PhaseType CurrentPhase { get; private set; } = PhaseType.Idle;

        // 当前上下文
        private PhaseContext _context;

        // 阶段变更事件
        public event EventHandler<PhaseType> PhaseChanged;

        // 阶段完成事件 (当明确声明本阶段结束)
        public event EventHandler<PhaseType> PhaseCompleted;

        private PhaseManager()
        {
            _context = new PhaseContext();
        }

        /// <summary>
        /// 进入新阶段
        /// </summary>
        public void StartPhase(PhaseType phase, string lotteryType = null, string issueNumber = null)
        {
            // A null argument keeps the earlier value, but the start time is reset on every call,
            // re-entry included.
            if (lotteryType != null) _context.LotteryType = lotteryType;
            if (issueNumber != null) _context.IssueNumber = issueNumber;
            _context.StartTime = DateTime.Now;

            // Re-entering the same phase only logs it; Idle to Idle takes the switching branch
            // instead. PhaseChanged is raised in both cases.
            if (CurrentPhase == phase && phase != PhaseType.Idle)
            {
                LogHelper.LogInfo($"[PhaseSystem] Re-entering Phase: {phase}");
            }
            else
            {
                LogHelper.LogInfo($"[PhaseSystem] Switching Phase: {CurrentPhase} -> {phase}");
                CurrentPhase = phase;
            }
            
            // An exception from a handler is logged rather than thrown to the caller; handlers
            // after the failing one are not run.
            try 
            {
                PhaseChanged?.Invoke(this, phase);
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[PhaseSystem] Error in PhaseChanged event: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 标记阶段完成
        /// </summary>
        public void CompletePhase(PhaseType phase)
        {
            LogHelper.LogInfo($"[PhaseSystem] Phase Completed: {phase}");
            // Unlike PhaseChanged, a handler exception here reaches the caller.
            PhaseCompleted?.Invoke(this, phase);
        }
        
        /// <summary>
        /// 跳转到下一阶段
        /// </summary>
        public void AdvanceNext()
        {
            // The order is DataCheck, DataUpdate, CoreAnalysis, Extensions, Reporting,
            // Visualization, then Idle. From Idle this does nothing, so a new cycle must be begun
            // with StartPhase.
            switch (CurrentPhase)
            {
                case PhaseType.DataCheck:
                    StartPhase(PhaseType.DataUpdate);
                    break;
                case PhaseType.DataUpdate:
                    StartPhase(PhaseType.CoreAnalysis);
                    break;
                case PhaseType.CoreAnalysis:
                    StartPhase(PhaseType.Extensions);
                    break;
                case PhaseType.Extensions:
                    StartPhase(PhaseType.Reporting);
                    break;
                case PhaseType.Reporting:
                    StartPhase(PhaseType.Visualization);
                    break;
                case PhaseType.Visualization:
                    StartPhase(PhaseType.Idle);
                    break;
                default:
                    break;
            }
        }
    }
}
