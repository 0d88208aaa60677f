using System;

namespace CP_ChartAnalysis.GarravanDialog.Business
{
    /// <summary>
    /// 智能分析设置模型 - 可序列化
    /// </summary>
    [Serializable]
    public class MivavikSettings
    {
        /// <summary>
        /// 查档范围类型
        /// </summary>
        public string QueryRange { get; set; } = "9";

        /// <summary>
        /// 最小连准期数
        /// </summary>
        public int MinStreak { get; set; } = 5;

        /// <summary>
        /// 最低命中率
        /// </summary>
        public decimal MinHitRate { get; set; } = 55m;

        /// <summary>
        /// 严格过滤模式
        /// </summary>
        public bool StrictMode { get; set; } = true;

        /// <summary>
        /// 是否模式1
        /// </summary>
        public bool IsMode1 { get; set; } = true;

        /// <summary>
        /// 启用边界过滤器
        /// </summary>
        public bool EnableBoundaryFilter { get; set; } = true;

        /// <summary>
        /// 自定义过滤器
        /// </summary>
        public string CustomFilterA { get; set; } = "历史最多连错<3 历史最多连对>4 准确率>10";
        
        /// <summary>
        /// 自定义过滤器
        /// </summary>
        public string CustomFilterB { get; set; } = "历史最多连错<3";

        /// <summary>
        /// 查数据条数(期数选择)
        /// </summary>
        public int QueryCount { get; set; } = 1;

        /// <summary>
        /// 连续出现次数
        /// </summary>
        public int ContinuousCount { get; set; } = 3;

        /// <summary>
        /// 回溯期数
        /// </summary>
        public int BacktestPeriodCount { get; set; } = 18;

        /// <summary>
        /// 是否开启高级视觉特效
        /// </summary>
        public bool AdvancedVisualsEnabled { get; set; } = true;

        /// <summary>
        /// Calculation mode
        /// </summary>
        public int CalculationMode { get; set; } = 0;

        /// <summary>
        /// Formula association target
        /// </summary>
        public int FormulaTarget { get; set; } = 0;

        /// <summary>
        /// Card theme style
        /// </summary>
        public int CardTheme { get; set; } = 0;
    }
}
