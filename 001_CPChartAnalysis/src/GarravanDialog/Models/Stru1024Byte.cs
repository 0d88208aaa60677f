/*
 * A 1024-byte buffer wrapped in a struct and marshaled inline as a fixed array.
 * default(Stru1024Byte) leaves m_bCanshu null; new Stru1024Byte() and Create allocate it.
 */
namespace CP_ChartAnalysis.GarravanDialog.Models
{
    /// <summary>
    /// 1024字节缓冲区结构
    /// </summary>
    public struct Stru1024Byte
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 1024)]
        public byte[] m_bCanshu;

        public Stru1024Byte()
        {
            m_bCanshu = new byte[1024];
        }

        /// <summary>
        /// 创建新实例
        /// </summary>
        public static Stru1024Byte Create()
        {
            return new Stru1024Byte { m_bCanshu = new byte[1024] };
        }
    }
}
