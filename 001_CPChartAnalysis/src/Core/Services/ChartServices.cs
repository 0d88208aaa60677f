namespace CP_ChartAnalysis.Core.Services
{
    /// <summary>
    /// 功能开关服务（聚合历史模块持有其引用）
    /// </summary>
    public class FeatureGateService
    {
    }

    /// <summary>
    /// 复杂走势分析服务
    /// </summary>
    public class ComplexChartAnalysisService
    {
        /// <summary>大赔率项（平肖页的缓存元素）</summary>
        public class LargeOdd
        {
        }
    }
}
