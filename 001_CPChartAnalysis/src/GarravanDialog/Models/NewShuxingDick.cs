namespace CP_ChartAnalysis.GarravanDialog.Models
{
    /// <summary>
    /// 属性字典结构
    /// </summary>
    public class NewShuxingDick
    {
        /// <summary>
        /// 属性总和/数量
        /// </summary>
        public int m_nTotal;

        /// <summary>
        /// 干支编号
        /// </summary>
        public int m_nGanzhi;

        /// <summary>
        /// 名称
        /// </summary>
        public string m_sName;

        /// <summary>
        /// 类型
        /// </summary>
        public int m_nType;

        /// <summary>
        /// Only the name is initialised; the ints start at 0.
        /// </summary>
        public NewShuxingDick()
        {
            m_sName = "";
        }
    }
}
