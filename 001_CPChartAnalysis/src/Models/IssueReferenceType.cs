using System.Text.Json.Serialization;

namespace CP_ChartAnalysis.Models
{
    /// <summary>
    /// 期号引用类型
    /// </summary>
    public enum IssueReferenceType
    {
        /// <summary>
        /// 无引用（使用默认位置）
        /// </summary>
        None = 0,
        
        /// <summary>
        /// 当前图表期号
        /// </summary>
        Current = 1,
        
        /// <summary>
        /// 前一期
        /// </summary>
        Previous = 2,
        
        /// <summary>
        /// 下一期
        /// </summary>
        Next = 3,
        
        /// <summary>
        /// 特定期号（需要指定期号编号）
        /// </summary>
        Specific = 4
    }
}
