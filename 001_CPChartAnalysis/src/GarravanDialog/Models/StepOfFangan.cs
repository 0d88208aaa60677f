/*
 * A mutable record for one step. It holds groups of byte flags and int widths for two field sets,
 * ushort position fields, and the m_pParent, m_pParentTrue, m_pLChild and m_pRChild references
 * that link steps together. The class creates no links itself, so whatever builds the steps must
 * connect them. A new step starts with m_bValidStep at 0 and every other field at its type
 * default.
 */
namespace CP_ChartAnalysis.GarravanDialog.Models
{
    /// <summary>
    /// 组合公式单步
    /// </summary>
    public class StepOfFangan
    {
        /// <summary>
        /// 取码单字段
        /// </summary>
        public byte m_bQuZhuiduo;
        public int m_nQuZhuiduoWeishu;
        public byte m_bQuZhuishao;
        public int m_nQuZhuishaoWeishu;
        public byte m_bQuZhongjian;
        public int m_nQuZhongjianWeishuStart;
        public int m_nQuZhongjianWeishuEnd;

        /// <summary>
        /// 赦码单字段
        /// </summary>
        public byte m_bSheZhuiduo;
        public int m_nSheZhuiduoWeishu;
        public byte m_bSheZhuishao;
        public int m_nSheZhuishaoWeishu;
        public byte m_bSheZhongjian;
        public int m_nSheZhongjianWeishuStart;
        public int m_nSheZhongjianWeishuEnd;

        /// <summary>
        /// 公式相关字段
        /// </summary>
        public StepOfFangan? m_pParent { get; set; }
        public StepOfFangan? m_pParentTrue { get; set; }
        public StepOfFangan? m_pLChild { get; set; }
        public StepOfFangan? m_pRChild { get; set; }
        public byte m_bValidStep { get; set; }
        public byte m_bWindow { get; set; }
        public ushort m_iWorkType { get; set; }
        public int m_nWorkHelp1 { get; set; }
        public int m_nWorkHelp2 { get; set; }
        public byte m_bResultMake { get; set; }
        public int m_nResultSaveTo { get; set; }

        /// <summary>
        /// 位置字段
        /// </summary>
        public ushort m_iPosXySetValue;
        /// <summary>
        /// These positions are ushort, so each is limited to 0–65535.
        /// </summary>
        public ushort m_iPosPathfile;
        public ushort m_iPosCanshu;
        public ushort m_iDataSpace;
        public byte m_bHasXiangxiCanshu { get; set; }

        public StepOfFangan()
        {
            m_bValidStep = 0;
        }
    }
}
