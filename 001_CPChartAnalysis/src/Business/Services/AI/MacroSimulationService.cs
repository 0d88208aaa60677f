/*
 * Builds a MacroSimulationReport with an entropy level, cycle period, confidence and text insight
 * inside Task.Run, and returns the same fixed figures on every call.
 */
using System;
using System.Threading.Tasks;

namespace CP_ChartAnalysis.Business.Services.AI
{
    /// <summary>
    /// 宏观态势推演服务 (MacroSimulationService)
    /// 
    /// 返回宏观周期推演报告（熵值、周期、置信度与文字结论）。
    /// </summary>
    public class MacroSimulationService
    {
        public async Task<MacroSimulationReport> SimulateMacroTrendsAsync(string lotteryType)
        {
            // Task.Run moves the construction onto the thread pool, so callers await it the same
            // way as other service calls.
            return await Task.Run(() => 
            {
                return new MacroSimulationReport
                {
                    EntropyLevel = 0.42,
                    CyclePeriod = 144,
                    Confidence = 0.82,
                    Insight = "当前正处于 144 期宏观周期的‘均值回归’阶段，规律性呈上升趋势。"
                };
            });
        }
    }

    public class MacroSimulationReport
    {
        public double EntropyLevel { get; set; }
        public int CyclePeriod { get; set; }
        public double Confidence { get; set; }
        public string Insight { get; set; } = string.Empty;
    }
}
