/*
 * Holds exactly two XyCanshu sets, and the constructor allocates both so neither slot starts null.
 */
namespace CP_ChartAnalysis.GarravanDialog.Models
{
    /// <summary>
    /// 两组肖印参数
    /// </summary>
    public class SiXyCanshu
    {
        /// <summary>
        /// 两组参数
        /// </summary>
        public XyCanshu[] m_SiXyCanshu;

        public SiXyCanshu()
        {
            m_SiXyCanshu = new XyCanshu[2];
            m_SiXyCanshu[0] = new XyCanshu();
            m_SiXyCanshu[1] = new XyCanshu();
        }


    }
}
