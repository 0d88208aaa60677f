/*
 * Sends chat requests to the internal engine, an OpenAI-compatible endpoint or Gemini, and returns
 * the outcome as an LLMResponse. ChatAsync is the hub. It checks EnableLLM, appends stored skills
 * to the system context, consults LLMResponseCache and asks LLMHybridRouter for a target. It then
 * calls that backend, optionally falls back from cloud to the internal engine, and caches
 * successful replies; failures inside its request path become failed responses instead of
 * exceptions. AnalyzeAsync and ExecuteChatAsync are thin entries onto ChatAsync, and the summary
 * helpers build a context string cut to the TokenBudgetManager limit. A lazily created singleton
 * owns the one HttpClient.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CP_ChartAnalysis.Business.Services.AI
{
    public class LLMResponse
    {
        public bool Success { get; set; }
        public string Content { get; set; } = string.Empty;
        /// <summary>
        /// Text and ErrorMsg both read Content, so on failure Content holds the error message.
        /// </summary>
        public string Text => Content;
        public string Provider { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public LLMErrorType ErrorType { get; set; }
        public string ErrorMsg => Content;
        public string DiagnosticMessage { get; set; } = string.Empty;
    }

    public class ChatMessage
    {
        public string Role { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public ChatMessage(string role, string content) { Role = role; Content = content; }
    }

    public class LLMService
    {
        /// <summary>
        /// Lazy is thread-safe by default, so one instance is built on the first Instance access.
        /// </summary>
        private static readonly System.Lazy<LLMService> _lazy = new System.Lazy<LLMService>(() => new LLMService());
        public static LLMService Instance => _lazy.Value;
        private readonly HttpClient _httpClient;

        private LLMService()
        {
            // This 90-second limit applies to every request, in addition to any per-call
            // timeoutSec; whichever fires first cancels, and either ends in the timeout failure
            // below.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        }

        /// <summary>
        /// Ollama counts as available without a key; any other provider needs a non-empty
        /// LLMApiKey.
        /// </summary>
        public bool IsAvailable => !string.IsNullOrEmpty(ConfigService.Instance.LLMApiKey) ||
                                    string.Equals(ConfigService.Instance.LLMProvider, "Ollama", StringComparison.OrdinalIgnoreCase);

        public bool IsLocalOllama => string.Equals(ConfigService.Instance.LLMProvider, "Ollama", StringComparison.OrdinalIgnoreCase);

        public async Task<LLMResponse> ChatAsync(string userMessage, string? systemContext = null, string taskType = "chat", CancellationToken ct = default, int? timeoutSec = null)
        {
            var config = ConfigService.Instance;
            // Checked before skills and cache, so a disabled service never returns a cached
            // answer.
            if (!config.EnableLLM) return Fail("AI 服务未启用，请在设置页开启。", LLMErrorType.NoConfig);

            string skills = LLMSkillsManager.LoadSkills();
            // With context "X" and skills "S" the result is X, a blank line, the heading, then S;
            // a null or blank context becomes just the heading and S.
            if (!string.IsNullOrEmpty(skills)) systemContext = string.IsNullOrWhiteSpace(systemContext) ? "已掌握的经验规律:\n" + skills : systemContext + "\n\n已掌握的经验规律:\n" + skills;

            // The lookup uses the configured provider and Set the responding one, so a stored
            // answer is found again when the provider name matches the responding provider; both
            // use the context with the skills added.
            string? cached = LLMResponseCache.Get(userMessage, systemContext ?? "", config.LLMProvider);
            if (cached != null) return new LLMResponse { Success = true, Content = cached, Provider = "Cache" };

            // A linked source is made only when timeoutSec is given, and it cancels on either the
            // caller's token or the timeout; otherwise the caller's token is used as is.
            var linkedCts = timeoutSec.HasValue ? CancellationTokenSource.CreateLinkedTokenSource(ct) : null;
            try
            {
                if (linkedCts != null && timeoutSec.HasValue) linkedCts.CancelAfter(TimeSpan.FromSeconds(timeoutSec.Value));
                var token = linkedCts?.Token ?? ct;

                // The router sees the context with skills already added, so stored skills count
                // toward its length threshold.
                var route = await LLMHybridRouter.DetermineRouteAsync(userMessage, systemContext ?? string.Empty, taskType);
                LLMResponse result;
                
                string sysForCall = systemContext ?? string.Empty;
                if (route == LLMRouteTarget.InternalEngine)
                {
                    result = await CallInternalEngineAsync(userMessage, sysForCall, taskType, token);
                }
                else
                {
                    bool isOllama = string.Equals(config.LLMProvider, "Ollama", StringComparison.OrdinalIgnoreCase);
                    bool isGemini = string.Equals(config.LLMProvider, "Gemini", StringComparison.OrdinalIgnoreCase);

                    // Routed external but without a key, any provider except Ollama and Gemini is
                    // answered by the internal engine; Gemini goes ahead with whatever key is set.
                    if (!isOllama && !isGemini && string.IsNullOrEmpty(config.LLMApiKey))
                    {
                        LogHelper.LogWarning("[LLMService] 未配置 API Key，自动回退至本地引擎。");
                        result = await CallInternalEngineAsync(userMessage, sysForCall, taskType, token);
                    }
                    else
                    {
                        // An unreachable host counts as a failed cloud call, so the fallback below applies.
                        try
                        {
                            // An unreachable host counts as a failed cloud call, so the fallback
                            // below applies.
                            if (isGemini) result = await CallGeminiAsync(config, userMessage, sysForCall, taskType, token);
                            else result = await CallOpenAICompatAsync(config, userMessage, sysForCall, taskType, isOllama, token);
                        }
                        catch (HttpRequestException ex) { result = Fail("AI 请求失败: " + ex.Message, LLMErrorType.NetworkError); }

                        // Runs only when LLMLocalFallbackToCloud is set, and covers non-success
                        // status replies as well as network errors. A cancellation is not an
                        // HttpRequestException, so it skips the fallback and reaches the outer
                        // timeout catch.
                        if (!result.Success && config.LLMLocalFallbackToCloud)
                        {
                            LogHelper.LogWarning($"[LLMService] 云端请求失败({result.Content})，尝试回退至本地原生引擎。");
                            result = await CallInternalEngineAsync(userMessage, sysForCall, taskType, token);
                        }
                    }
                }

                // Failed results are never stored, and a successful internal-engine reply is
                // stored under "InternalEngine".
                if (result.Success && result.Provider != "Cache") LLMResponseCache.Set(userMessage, sysForCall, result.Provider, result.Content);
                return result;
            }
            catch (OperationCanceledException) { return Fail("AI 请求超时，请稍后重试。", LLMErrorType.NetworkError); }
            catch (Exception ex) { return Fail("AI 调度异常: " + ex.Message, LLMErrorType.Other); }
            finally { linkedCts?.Dispose(); }
        }

        private async Task<LLMResponse> CallInternalEngineAsync(string userMsg, string sysCtx, string taskType, CancellationToken ct)
        {
            try
            {
                // Any engine exception becomes a failed response, so a fallback call here does not
                // throw past ChatAsync.
                var text = await SystemNativeAIProvider.Instance.GenerateJudgmentAsync(userMsg, sysCtx);
                return new LLMResponse { Success = true, Content = text, Provider = "InternalEngine", Model = "System-Native-v11.0" };
            }
            catch (Exception ex) { return Fail("本地引擎执行异常: " + ex.Message, LLMErrorType.Other); }
        }

        private async Task<LLMResponse> CallOpenAICompatAsync(ConfigService config, string userMsg, string sysCtx, string taskType, bool isOllama, CancellationToken ct)
        {
            string baseUrl = AIService.GetBaseUrl(config.LLMProvider, config.LLMBaseUrl);
            string model = AIService.GetModel(config.LLMProvider, config.LLMModel);
            // Any context is appended straight after the fixed prefix, with no separator.
            string systemPrompt = string.IsNullOrWhiteSpace(sysCtx) ? "你是一个专业的澳门六合彩数据分析助手，擅长数据挖掘与趋势研判。" : "你是一个专业的澳门六合彩数据分析助手。" + sysCtx;

            // This match is case-sensitive, unlike the router's task-type checks.
            if (taskType == "deep_analysis") systemPrompt += "\n\n请在回答中包含完整的推理链条 (Reasoning Trace)，解释你为何得出这些结论。";
            
            string payload = JsonConvert.SerializeObject(new { model, messages = new[] { new { role = "system", content = systemPrompt }, new { role = "user", content = userMsg } }, temperature = config.LLMTemperature, max_tokens = config.LLMMaxTokens });
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/chat/completions") { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
            // Ollama requests never carry an Authorization header; other providers send the
            // trimmed key as a Bearer token.
            if (!isOllama && !string.IsNullOrEmpty(config.LLMApiKey)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.LLMApiKey.Trim());
            
            var response = await _httpClient.SendAsync(req, ct);
            var responseBody = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                var json = JsonConvert.DeserializeObject<dynamic>(responseBody);
                // Reads the first choice's message content. Missing fields give an empty string
                // with Success still true, and ChatAsync then leaves that empty reply out of the
                // cache.
                string text = (string)(json?.choices?[0]?.message?.content?.ToString() ?? string.Empty);
                return new LLMResponse { Success = true, Content = text, Provider = config.LLMProvider, Model = model };
            }
            // A 401 becomes AuthFailed and every other non-success status is tagged Upstream5xx;
            // the raw body also goes into DiagnosticMessage.
            return Fail($"AI 请求失败: {response.StatusCode} — {responseBody}", response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? LLMErrorType.AuthFailed : LLMErrorType.Upstream5xx, responseBody);
        }

        /// <summary>
        /// dataContext is used only when systemContext is null.
        /// </summary>
        public async Task<LLMResponse> AnalyzeAsync(string analysisPrompt, string dataContext, string taskType = "analysis", CancellationToken cancellationToken = default, int? timeoutSeconds = null, string? systemContext = null)
            => await ChatAsync(analysisPrompt, systemContext ?? dataContext, taskType, cancellationToken, timeoutSeconds);

        public async Task<LLMResponse> ExecuteChatAsync(string userMessage, CancellationToken ct = default)
        {
            // With no registry instance the context is empty, and ChatAsync then adds only skills.
            // ChatAsync catches its own cancellations, so these catches mainly cover fetching the
            // context.
            try { return await ChatAsync(userMessage, await (AIContextBridgeRegistry.Instance?.GetUnifiedContextAsync() ?? Task.FromResult(string.Empty)), "chat", ct); }
            catch (OperationCanceledException ex) { LogHelper.LogWarning("[LLMService] 执行被取消: " + ex.Message); return Fail("AI 执行被取消", LLMErrorType.Other); }
            catch (Exception ex) { LogHelper.LogError("[LLMService] 执行异常: " + ex.Message); return Fail("AI 执行失败: " + ex.Message, LLMErrorType.Other, ex.ToString()); }
        }

        public async Task<string> BuildDataContextSummaryAsync()
        {
            var sb = new StringBuilder();
            try { sb.Append(await (AIContextBridgeRegistry.Instance?.GetUnifiedContextAsync() ?? Task.FromResult(string.Empty))); }
            catch (Exception ex) { sb.AppendLine($"[AI 上下文构建异常: {ex.Message}]"); }
            // The combined text is cut to the TokenBudgetManager character limit.
            return new TokenBudgetManager().TruncateToTokenBudget(sb.ToString());
        }

        public string BuildDataContextSummary()
        {
            // Runs the async version on the thread pool and blocks the caller until it finishes;
            // an exception arrives wrapped, and its outer message is what gets reported.
            try { return Task.Run(async () => await BuildDataContextSummaryAsync()).Result; }
            catch (Exception ex) { return $"[AI 上下文构建异常: {ex.Message}]"; }
        }

        private async Task<LLMResponse> CallGeminiAsync(ConfigService config, string userMsg, string sysCtx, string taskType, CancellationToken ct)
        {
            string model = AIService.GetModel(config.LLMProvider, config.LLMModel);
            // A trailing slash is trimmed from a custom base so the model path joins cleanly; the
            // key travels as a query parameter.
            string baseUrl = string.IsNullOrWhiteSpace(config.LLMBaseUrl) ? "https://generativelanguage.googleapis.com/v1beta" : config.LLMBaseUrl.TrimEnd('/');
            string url = $"{baseUrl}/models/{model}:generateContent?key={config.LLMApiKey}";
            string reasoningSuffix = taskType == "deep_analysis" ? "\n\n[要求]: 请包含完整的推理链条 (Reasoning Trace)。" : "";
            // With a system context, the reasoning suffix follows the system instruction; without
            // one, it is appended to the user message. Gemini receives everything as one text
            // part.
            string prompt = string.IsNullOrWhiteSpace(sysCtx) ? userMsg + reasoningSuffix : $"[系统指令]: {sysCtx}{reasoningSuffix}\n\n[用户]: {userMsg}";
            
            string payload = JsonConvert.SerializeObject(new { contents = new[] { new { parts = new[] { new { text = prompt } } } }, generationConfig = new { temperature = config.LLMTemperature, maxOutputTokens = config.LLMMaxTokens } });
            using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
            var response = await _httpClient.SendAsync(req, ct);
            var responseBody = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                var json = Newtonsoft.Json.Linq.JObject.Parse(responseBody);
                // Missing candidate text yields a fixed notice, with Success still true.
                string text = json["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.ToString() ?? "Gemini 返回格式异常。";
                return new LLMResponse { Success = true, Content = text, Provider = "Gemini", Model = model };
            }
            // Every Gemini failure status is typed Other, including authorization errors.
            return Fail($"Gemini 请求失败: {response.StatusCode} — {responseBody}", LLMErrorType.Other, responseBody);
        }

        /// <summary>
        /// The message goes into Content, which is also what Text and ErrorMsg return.
        /// </summary>
        private static LLMResponse Fail(string msg, LLMErrorType errType, string? diag = null) => new LLMResponse { Success = false, Content = msg, ErrorType = errType, DiagnosticMessage = diag ?? string.Empty };
    }

    public class TokenBudgetManager
    {
        private const int TOTAL_CONTEXT_LIMIT = 8192;
        private const int RESPONSE_RESERVE = 1200;
        private const int SYSTEM_PROMPT_BUDGET = 2000;
        private const int HISTORY_BUDGET = 2000;
        /// <summary>
        /// 8192 - 1200 - 2000 - 2000 = 2992 tokens left for data context.
        /// </summary>
        public int GetDataContextBudget() => TOTAL_CONTEXT_LIMIT - RESPONSE_RESERVE - SYSTEM_PROMPT_BUDGET - HISTORY_BUDGET;

        public string TruncateToTokenBudget(string context)
        {
            if (string.IsNullOrEmpty(context)) return context;
            // 2992 * 1.5 gives 4488 characters; longer text is cut to 4488 characters plus the
            // truncation marker, so the result can exceed 4488 by the marker's length.
            int maxChars = (int)(GetDataContextBudget() * 1.5);
            if (context.Length <= maxChars) return context;
            return context.Substring(0, maxChars) + "\n...[Context Truncated]";
        }
    }
}
