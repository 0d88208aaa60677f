/*
 * Answers a chat message by sending it, together with a fixed analysis context string, to
 * LLMService in "chat" mode. When the model reports failure, a keyword-based local reply is
 * returned instead; when an exception is thrown, a fixed fallback message is returned.
 */
using System;
using System.Threading.Tasks;
using System.Text.Json;
using System.Linq;
using CP_ChartAnalysis.Models;
using CP_ChartAnalysis.Business.Services.AI;


namespace CP_ChartAnalysis.Business.Services
{
    /// <summary>
    /// 甲乙进化版 AIChatService
    /// </summary>
    public class AIChatService
    {
        private static readonly Lazy<AIChatService> _lazy = new Lazy<AIChatService>(() => new AIChatService());
        public static AIChatService Instance => _lazy.Value;

        private AIChatService() { }

        /// <summary>
        /// 异步获取响应：调用 AI 对话，失败时使用本地兜底
        /// </summary>
        public async Task<string> GetResponseV2Async(string input, string userId = "default")
        {
            // Empty or whitespace-only input gets a fixed prompt and never reaches the model.
            if (string.IsNullOrWhiteSpace(input)) return "MIVAVIK AI 正在等您说话...";

            try
            {
                var llmService = LLMService.Instance;
                string analysisContext = "当前第2026065期分析结果显示：平肖推荐：龙、牛、虎。";
                // The same fixed context string goes with every request, whatever the input is.
                var aiResponse = await llmService.ChatAsync(input, analysisContext, "chat");

                if (aiResponse.Success)
                    return aiResponse.Content;

                // 本地兜底
                return GetLocalResponseStub(input);
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[AI Chat] 对话异常: {ex.Message}");
                return "🔮 能量波动中，请稍后再试。";
            }
        }

        /// <summary>
        /// 本地响应占位逻辑
        /// </summary>
        private string GetLocalResponseStub(string input)
        {
            // Checks run in this order, so input containing both 你好 and 分析 gets the greeting.
            if (input.Contains("你好")) return "你好！我是甲乙 AI 系统，随时为您分析数据。";
            if (input.Contains("分析")) return "当前分析焦点已定位到：平肖趋势扫描。";
            return "收到您的消息，AI 正在深度学习该领域的统计特征。";
        }
    }
}
