/*
 * Sends one request to the admin backend through a single shared HttpClient with a 25-second
 * timeout. The bearer header is added only when a token is set.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using CP_ChartAnalysis.Business.Services;

namespace TalleNia.Services
{
    /// <summary>
    /// 管理工具访问自有后台 {ApiBaseUrl}/api/admin/... 的公共部分。
    /// 权限由后台校验：设置里有管理员令牌（MonitorHubAccessToken）时以 Bearer 方式带上。
    /// </summary>
    internal static class AdminApi
    {
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };

        public static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null)
        {
            var config = ConfigService.Instance;
            // The request is disposed once sending finishes. The returned response belongs to the
            // caller, who must dispose it.
            using var request = new HttpRequestMessage(method, ApiRegistry.GetFullUrl(config.ApiBaseUrl, path));
            if (!string.IsNullOrEmpty(config.MonitorHubAccessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.MonitorHubAccessToken);
            }
            if (body != null)
            {
                // Serialising with the runtime type lets anonymous objects such as new { reason }
                // go out as JSON.
                request.Content = JsonContent.Create(body, body.GetType());
            }
            return await _httpClient.SendAsync(request);
        }
    }
}
