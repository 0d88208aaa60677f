using System.Text.Json.Serialization;

namespace CP_ChartAnalysis.Models
{
    /// <summary>
    /// 大模型提供者枚举
    /// </summary>
    public enum LLMProvider
    {
        /// <summary>
        /// DeepSeek API
        /// </summary>
        DeepSeek,
        
        /// <summary>
        /// OpenAI API
        /// </summary>
        OpenAI,
        
        /// <summary>
        /// 阿里云通义千问
        /// </summary>
        Tongyi,
        
        /// <summary>
        /// 月之暗面 Kimi
        /// </summary>
        Moonshot,
        
        /// <summary>
        /// 智谱 GLM
        /// </summary>
        Zhipu,
        
        /// <summary>
        /// Ollama 本地部署
        /// </summary>
        Ollama
    }

    /// <summary>
    /// 大模型类型
    /// </summary>
    public enum LLMModelType
    {
        /// <summary>
        /// 本地模型
        /// </summary>
        Local,
        
        /// <summary>
        /// API 模型
        /// </summary>
        API
    }

    /// <summary>
    /// 生成方案来源类型
    /// </summary>
    public enum LLMTemaSourceType
    {
        /// <summary>
        /// 模式统计（遗漏+冷号）
        /// </summary>
        PatternStatistics,
        
        /// <summary>
        /// 频率统计前10个策略
        /// </summary>
        FreqHotTop10,
        
        /// <summary>
        /// 历史开奖重复
        /// </summary>
        HistoryMatch,
        
        /// <summary>
        /// 高级分析
        /// </summary>
        AdvancedAnalysis,
        
        /// <summary>
        /// V6.1生成器（1-4星经典追号）
        /// </summary>
        V61PingTema
    }
}
