using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CP_ChartAnalysis.Models
{
    /// <summary>
    /// 生肖信息模型
    /// </summary>
    public class ZodiacInfo
    {
        /// <summary>
        /// 生肖ID (1-12)
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 生肖名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Emoji图标
        /// </summary>
        public string Emoji { get; set; } = string.Empty;

        /// <summary>
        /// 该生肖对应的号码列表
        /// </summary>
        public List<int> Numbers { get; set; }

        /// <summary>
        /// Numbers starts as an empty list, so callers can add to it without a null check unless it
        /// is reassigned to null.
        /// </summary>
        public ZodiacInfo()
        {
            Numbers = new List<int>();
        }
    }

    /// <summary>
    /// 波色信息模型
    /// </summary>
    public class ColorInfo
    {
        /// <summary>
        /// 波色ID (1-3)
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 波色名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 该波色对应的号码列表
        /// </summary>
        public List<int> Numbers { get; set; }

        /// <summary>
        /// Numbers starts as an empty list here too, for the same reason.
        /// </summary>
        public ColorInfo()
        {
            Numbers = new List<int>();
        }
    }

    /// <summary>
    /// 五行信息模型
    /// </summary>
    public class WuxingInfo
    {
        /// <summary>
        /// 五行ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 五行名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 该五行对应的号码列表
        /// </summary>
        public List<int> Numbers { get; set; }

        /// <summary>
        /// This follows the same rule as the other lookup models: Numbers is never null after
        /// construction.
        /// </summary>
        public WuxingInfo()
        {
            Numbers = new List<int>();
        }
    }
}
