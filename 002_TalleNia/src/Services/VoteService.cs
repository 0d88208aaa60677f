/*
 * Posts an AI advisor question to the app's backend and returns the parsed reply. The request
 * address comes from the ConfigService backend URL, read on each call and joined with the ask
 * endpoint by ApiRegistry. The baseUrl argument only travels in the body with the other model
 * settings.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Services;

namespace TalleNia.Services
{
    /// <summary>
    /// 与自有后台（ConfigService.ApiBaseUrl）对话的服务：AI 顾问问答 POST /api/chat/ask。
    /// 后台用调用方传来的大模型配置（含 API Key）代为提问。
    /// </summary>
    public class VoteService
    {
        /// <summary>
        /// Each service instance has its own client with a 90-second timeout. A timeout surfaces as
        /// TaskCanceledException and so returns null.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };

        /// <summary>
        /// 当前后台地址；每次请求都重新读取设置，改了设置立即生效
        /// </summary>
        public string BaseUrl => ConfigService.Instance.ApiBaseUrl;

        /// <summary>
        /// 向 AI 顾问提问。连不上后台（网络错误或超时）时返回 null；后台拒绝请求时抛出异常。
        /// </summary>
        public async Task<AdvisorReply?> AskAdvisorAsync(
            string message,
            string lotteryType,
            string provider,
            string apiKey,
            string model,
            string baseUrl)
        {
            var url = ApiRegistry.GetFullUrl(BaseUrl, ApiRegistry.AI.Ask);
            // Serialized as JSON by PostAsJsonAsync, so the message goes out under the name
            // question and the other fields under their own names.
            var request = new
            {
                question = message,
                lotteryType,
                provider,
                apiKey,
                model,
                baseUrl
            };

            HttpResponseMessage response;
            try
            {
                response = await _httpClient.PostAsJsonAsync(url, request);
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (TaskCanceledException)
            {
                return null;
            }

            using (response)
            {
                // Non-success statuses throw HttpRequestException here, unlike the connection
                // failures caught above. A JSON null body gives a null reply.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<AdvisorReply>();
            }
        }
    }

    /// <summary>
    /// AI 顾问的回答：{text, severity, timestamp}
    /// </summary>
    public class AdvisorReply
    {
        public string Text { get; set; } = string.Empty;

        public string? Severity { get; set; }

        public DateTime Timestamp { get; set; } = DateTime.Now;
    }
}
