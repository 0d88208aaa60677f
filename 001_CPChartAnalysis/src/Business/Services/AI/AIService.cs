/*
 * Sends one prompt to the configured chat model and returns either the reply or an error message
 * as plain text. AnalyzeAsync reads ConfigService, checks the enable flag and the API key, and
 * merges optional context into the user text. It then routes to the Gemini generateContent
 * endpoint or to an OpenAI-style chat/completions endpoint, which serves every other provider
 * including a local Ollama server. GetBaseUrl and GetModel supply per-provider defaults when the
 * config leaves them blank. All calls share one HttpClient with a 90-second timeout, and
 * exceptions come back as text instead of being thrown.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CP_ChartAnalysis.Business.Models;

namespace CP_ChartAnalysis.Business.Services.AI
{
    public class AIService
    {
        private static readonly Lazy<AIService> _lazy = new(() => new AIService());
        public static AIService Instance => _lazy.Value;

        private readonly HttpClient _httpClient;

        private AIService()
        {
            // A request that exceeds 90 seconds raises an exception, which AnalyzeAsync turns into
            // its "AI 错误" text.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        }

        public async Task<string> AnalyzeAsync(string prompt, string context = "")
        {
            var config = ConfigService.Instance;

            // The comparison ignores case, so "gemini" and "Gemini" take the same route.
            var isOllama = IsProvider(config.LLMProvider, "Ollama");
            var isGemini = IsProvider(config.LLMProvider, "Gemini");

            if (!config.EnableLLM) return "AI 服务未启用，请在设置页开启。";
            // Ollama and Gemini skip this key check; every other provider must have a non-empty
            // key before any request is made.
            if (!isOllama && !isGemini && string.IsNullOrEmpty(config.LLMApiKey))
                return "未配置 API Key，请在设置页填写。";

            // With prompt "P" and context "C" the user text is "上下文：C\n\n指令：P"; a blank or
            // whitespace context sends the prompt alone.
            var userContent = string.IsNullOrWhiteSpace(context)
                ? prompt
                : $"上下文：{context}\n\n指令：{prompt}";

            try
            {
                if (isGemini)
                    return await CallGeminiAsync(config, userContent);

                return await CallOpenAICompatAsync(config, userContent, isOllama);
            }
            catch (Exception ex)
            {
                // The exception message comes back as an ordinary string with this prefix, not as
                // a thrown error.
                return $"AI 错误: {ex.Message}";
            }
        }

        // ── OpenAI 兼容调用（覆盖 OpenAI / DeepSeek / Tongyi / Moonshot / Zhipu / Groq / Ollama）──
        private async Task<string> CallOpenAICompatAsync(ConfigService config, string userContent, bool isOllama)
        {
            // A configured base URL overrides the provider default; see GetBaseUrl.
            var baseUrl = GetBaseUrl(config.LLMProvider, config.LLMBaseUrl);
            var model   = GetModel(config.LLMProvider, config.LLMModel);

            // The anonymous object's property names become the JSON keys. The system message and
            // the temperature of 0.7 are fixed.
            var requestBody = JsonConvert.SerializeObject(new
            {
                model,
                messages = new[]
                {
                    new { role = "system", content = "你是一个专业的博彩数据分析专家。请根据数据进行深度研判，输出简洁有力的分析结论。" },
                    new { role = "user",   content = userContent }
                },
                temperature = 0.7
            });

            using var req = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/chat/completions")
            {
                Content = new StringContent(requestBody, Encoding.UTF8, "application/json")
            };

            // Ollama gets no Authorization header; for other providers the key is trimmed so stray
            // whitespace from settings does not reach the header.
            if (!isOllama && !string.IsNullOrEmpty(config.LLMApiKey))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.LLMApiKey?.Trim());

            // SendAsync does not throw on an error status, so the body is read either way and can
            // be included in the failure text.
            var response = await _httpClient.SendAsync(req);
            var raw = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                var json   = JsonConvert.DeserializeObject<JObject>(raw);
                // The null-conditional chain gives null for a missing field, which becomes an
                // empty string below.
                var result = json?["choices"]?[0]?["message"]?["content"]?.ToString();
                return result ?? string.Empty;
            }
            return $"AI 请求失败: {response.StatusCode} — {raw}";
        }

        // ── Google Gemini 调用 ──
        private async Task<string> CallGeminiAsync(ConfigService config, string userContent)
        {
            var model   = GetModel(config.LLMProvider, config.LLMModel);
            // The trailing slash is trimmed so the "/models" segment is not doubled.
            var baseUrl = string.IsNullOrWhiteSpace(config.LLMBaseUrl)
                ? "https://generativelanguage.googleapis.com/v1beta"
                : config.LLMBaseUrl.TrimEnd('/');

            // The model goes in the path and the key in the query string; no Authorization header
            // is sent on this path.
            var url = $"{baseUrl}/models/{model}:generateContent?key={config.LLMApiKey}";

            var requestBody = JsonConvert.SerializeObject(new
            {
                contents = new[]
                {
                    new
                    {
                        // Gemini receives only the user text; the system instruction used on the
                        // other path is not sent here.
                        parts = new[] { new { text = userContent } }
                    }
                },
                generationConfig = new { temperature = 0.7 }
            });

            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(requestBody, Encoding.UTF8, "application/json")
            };

            var response = await _httpClient.SendAsync(req);
            var raw = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // JObject.Parse throws on a body that is not a JSON object, and AnalyzeAsync
                // catches that.
                var json   = JObject.Parse(raw);
                var result = json["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.ToString();
                // Unlike the OpenAI-style path, a missing text field yields this fixed message
                // instead of an empty string.
                return result ?? "Gemini 返回格式异常。";
            }
            return $"Gemini 请求失败: {response.StatusCode} — {raw}";
        }

        // ── 辅助方法 ──
        private static bool IsProvider(string current, string target)
            => string.Equals(current, target, StringComparison.OrdinalIgnoreCase);

        internal static string GetBaseUrl(string provider, string customUrl)
        {
            // Any non-empty custom URL wins over the provider table.
            if (!string.IsNullOrEmpty(customUrl)) return customUrl.TrimEnd('/');
            // A null provider stays null through ?. and falls to the default arm, as does any
            // unknown name; "Groq" lowercases to "groq".
            return provider?.ToLower() switch
            {
                "deepseek"  => "https://api.deepseek.com/v1",
                "openai"    => "https://api.openai.com/v1",
                "tongyi"    => "https://dashscope.aliyuncs.com/compatible-mode/v1",
                "moonshot"  => "https://api.moonshot.cn/v1",
                "zhipu"     => "https://open.bigmodel.cn/api/paas/v4",
                "groq"      => "https://api.groq.com/openai/v1",
                "ollama"    => "http://localhost:11434/v1",
                "gemini"    => "https://generativelanguage.googleapis.com/v1beta",
                _           => "https://api.deepseek.com/v1"
            };
        }

        internal static string GetModel(string provider, string configuredModel)
        {
            // A blank configured model falls back to the provider's default below, with the same
            // default arm as GetBaseUrl.
            if (!string.IsNullOrWhiteSpace(configuredModel)) return configuredModel;
            return provider?.ToLower() switch
            {
                "deepseek"  => "deepseek-chat",
                "openai"    => "gpt-4o-mini",
                "tongyi"    => "qwen-plus",
                "moonshot"  => "moonshot-v1-8k",
                "zhipu"     => "glm-4-flash",
                "groq"      => "llama-3.3-70b-versatile",
                "gemini"    => "gemini-2.0-flash",
                "ollama"    => "qwen2.5:7b",
                _           => "deepseek-chat"
            };
        }
    }
}
