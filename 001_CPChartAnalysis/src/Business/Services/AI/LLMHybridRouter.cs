/*
 * Chooses whether a chat request goes to the internal engine or to an external LLM. A configured
 * LLMHybridMode of 1 or 2 forces the target. Otherwise listed task types decide, then the combined
 * length of message and context is checked against LLMComplexityThreshold, and every remaining
 * case goes to the internal engine. The answer is wrapped in an already completed task, so
 * awaiting it does no asynchronous work.
 */
using System;
using System.Threading.Tasks;

namespace CP_ChartAnalysis.Business.Services.AI
{
    public class LLMHybridRouter
    {
        public static Task<LLMRouteTarget> DetermineRouteAsync(string userMessage, string systemContext, string taskType)
        {
            var config = ConfigService.Instance;
            
            if (config.LLMHybridMode == 1) return Task.FromResult(LLMRouteTarget.InternalEngine);
            if (config.LLMHybridMode == 2) return Task.FromResult(LLMRouteTarget.ExternalLLM);

            // Task types are matched ignoring case, so "Chat" counts as "chat".
            if (taskType.Equals("extraction", StringComparison.OrdinalIgnoreCase) || 
                taskType.Equals("formatting", StringComparison.OrdinalIgnoreCase) ||
                taskType.Equals("fast_stats", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(LLMRouteTarget.InternalEngine);
            }

            if (taskType.Equals("deep_analysis", StringComparison.OrdinalIgnoreCase) ||
                taskType.Equals("strategy", StringComparison.OrdinalIgnoreCase) ||
                taskType.Equals("chat", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(LLMRouteTarget.ExternalLLM);
            }

            // A null context counts as zero length. For example, a 300-character message goes
            // external only when 300 exceeds the threshold; a length exactly equal to the
            // threshold stays internal.
            int length = userMessage.Length + (systemContext?.Length ?? 0);
            if (length > config.LLMComplexityThreshold) return Task.FromResult(LLMRouteTarget.ExternalLLM);

            if (string.IsNullOrEmpty(config.LLMApiKey))
            {
                return config.LLMProvider == "Ollama" 
                    ? Task.FromResult(LLMRouteTarget.InternalEngine) 
                    : Task.FromResult(LLMRouteTarget.InternalEngine);
            }

            return Task.FromResult(LLMRouteTarget.InternalEngine);
        }
    }
}
