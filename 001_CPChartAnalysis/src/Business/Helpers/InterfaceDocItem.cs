namespace CP_ChartAnalysis.Business.Helpers
{
    /// <summary>
    /// 接口文档项 - 记录C#、Java两端接口对应信息
    /// </summary>
    public class InterfaceDocItem
    {
        /// <summary>C#方法名</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>接口功能描述</summary>
        public string Function { get; set; } = string.Empty;

        /// <summary>详细描述</summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>接口分类</summary>
        public string Category { get; set; } = string.Empty;
    }
}
