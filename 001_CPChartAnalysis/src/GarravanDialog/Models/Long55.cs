/*
 * A fixed block of 55 ints behind an indexer, marshaled inline as a 55-element array.
 * default(Long55) and array elements skip the constructor and leave m_nfield null; new Long55()
 * and Create both allocate it.
 */
namespace CP_ChartAnalysis.GarravanDialog.Models
{
    /// <summary>
    /// 55位期数组数据结构
    /// </summary>
    public struct Long55
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 55)]
        public int[] m_nfield;

        public Long55()
        {
            m_nfield = new int[55];
        }

        /// <summary>
        /// 索引器
        /// </summary>
        public int this[int index]
        {
            get { return m_nfield[index]; }
            set { m_nfield[index] = value; }
        }

        /// <summary>
        /// 创建新实例
        /// </summary>
        public static Long55 Create()
        {
            return new Long55 { m_nfield = new int[55] };
        }
    }
}
