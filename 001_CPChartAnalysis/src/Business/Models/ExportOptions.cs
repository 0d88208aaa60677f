using System;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 导出选项
    /// </summary>
    public class ExportOptions
    {
        /// <summary>
        /// 导出标题
        /// </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// 彩种类型
        /// </summary>
        public string LotteryType { get; set; } = string.Empty;

        /// <summary>
        /// 开始期号
        /// </summary>
        public string StartIssue { get; set; } = string.Empty;

        /// <summary>
        /// 结束期号
        /// </summary>
        public string EndIssue { get; set; } = string.Empty;

        /// <summary>
        /// 开始日期
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// 结束日期
        /// </summary>
        public DateTime EndDate { get; set; }

        /// <summary>
        /// 最大行数限制
        /// </summary>
        public int MaxRows { get; set; }

        /// <summary>
        /// 包含表头
        /// </summary>
        public bool IncludeHeaders { get; set; } = true;

        /// <summary>
        /// 包含生肖
        /// </summary>
        public bool IncludeZodiac { get; set; } = true;
    }
}
