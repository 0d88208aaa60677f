/*
 * Two fixed-field structs for formulas: running hit and miss counters for one formula combination,
 * and a packed record that matches the binary formula layout.
 */
using System.Runtime.InteropServices;

namespace CP_ChartAnalysis.GarravanDialog.Models
{
    /// <summary>
    /// 公式组合统计：命中/错误总数、最大与当前连对连错、正确率
    /// </summary>
    public struct GongshiZuheData
    {
        public short m_sXuhao;
        public short m_sTotalRight;
        public short m_sTotalError;
        public short m_sMaxLianRight;
        public short m_sMaxLianError;
        public short m_sPosLianRight;
        public short m_sPosLianError;
        public short m_sCurLianRight;
        public short m_sCurLianError;
        public short m_sPercentRight;
    }

    /// <summary>
    /// .xyk 二进制公式记录（紧凑排列）：类型、参数、排序、项数、36 个属性项
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct GongShiT
    {
        public short m_nType;
        public short m_nNumber;
        public sbyte m_nSort;
        public sbyte m_nCount;
        /// <summary>
        /// Marshalled inline as 36 shorts. With Pack = 1 the record is 2+2+1+1+72 = 78 bytes, with
        /// no padding before this array.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public short[] m_nItem;
    }
}
