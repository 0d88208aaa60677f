namespace CP_ChartAnalysis.GarravanDialog.Models
{
    /// <summary>
    /// 肖印参数结构
    /// </summary>
    public class XyCanshu
    {
        /// <summary>
        /// 肖印参数，共 4000 项
        /// </summary>
        public short[] m_XyCanshu;

        /// <summary>
        /// Always 4000 zeroed entries.
        /// </summary>
        public XyCanshu()
        {
            m_XyCanshu = new short[4000];
        }
    }
}
