/*
 * One record of two leading ints, two 6-byte arrays marshaled inline, several byte fields, another
 * int and a string. The parameterless constructor allocates both arrays and sets the string to
 * empty, so no reference field is null. default(Tx50Data) skips that constructor and leaves them
 * null.
 */
namespace CP_ChartAnalysis.GarravanDialog.Models
{
    /// <summary>
    /// 开奖记录数据结构
    /// </summary>
    public struct Tx50Data
    {
        public int m_nDate;
        public int m_nTimes;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] m_nLuoQiuData;
        public byte m_nS1;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] m_nDaXiaoData;
        public byte m_nQiushuTotal;
        public byte m_nValid;
        public int m_nNongLiDate;
        public string m_nQihao;

        public Tx50Data()
        {
            m_nLuoQiuData = new byte[6];
            m_nDaXiaoData = new byte[6];
            m_nQihao = string.Empty;
            // 初始化其他值类型字段
            m_nDate = 0;
            m_nTimes = 0;
            m_nS1 = 0;
            m_nQiushuTotal = 0;
            m_nValid = 0;
            m_nNongLiDate = 0;
        }

        /// <summary>
        /// 创建新实例
        /// </summary>
        public static Tx50Data Create()
        {
            // The object initializer runs after the parameterless constructor, so Create gives the
            // same result as new Tx50Data().
            return new Tx50Data 
            { 
                m_nLuoQiuData = new byte[6], 
                m_nDaXiaoData = new byte[6],
                m_nQihao = string.Empty
            };
        }
    }
}
