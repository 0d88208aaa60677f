using System;

namespace CP_ChartAnalysis.GarravanDialog.Models
{
    /// <summary>
    /// 组合公式条件结构
    /// </summary>
    public class ZuheGongshiTiaoxuan
    {
        /// <summary>
        /// 比较参数
        /// </summary>
        public short m_nCanshu { get; set; }

        /// <summary>
        /// 属性名称
        /// </summary>
        public string m_cNameShuxing { get; set; } = string.Empty;

        /// <summary>
        /// 条件类型
        /// </summary>
        public int m_nTiaoxuanType;

        /// <summary>
        /// 对比模式
        /// </summary>
        public int m_nDuibiMode;

        /// <summary>
        /// 具体数值
        /// </summary>
        public int m_nData;

        /// <summary>
        /// 保留字段
        /// </summary>
        public int m_nReserved;

        /// <summary>
        /// 条目数组
        /// </summary>
        public short[] m_nItem { get; set; }

        /// <summary>
        /// 筛选的具体类型
        /// </summary>
        public short m_nType { get; set; }

        /// <summary>
        /// 排序方式
        /// </summary>
        public sbyte m_nSort { get; set; }

        /// <summary>
        /// 集合计数
        /// </summary>
        public sbyte m_nCount { get; set; }

        /// <summary>
        /// Stays null unless assigned, so readers must handle null rather than an empty string.
        /// </summary>
        public String? PresetResult { get; set; }

        /// <summary>
        /// m_nItem always starts as 36 zeroed entries, so index reads in 0 to 35 never hit a null
        /// array; m_cNameShuxing is set again here alongside its initializer.
        /// </summary>
        public ZuheGongshiTiaoxuan()
        {
            // Fixed at 36 entries; the setter can replace it with an array of any length.
            m_nItem = new short[36];
            m_cNameShuxing = "";
            PresetResult = null;
        }
    }
}
