/*
 * Wraps three admin backend calls through AdminApi: paging the customer list, revoking a license,
 * and generating a signed license. Each call logs any exception, returns null or false on a
 * non-success status or an exception, and disposes its response before returning. The two small
 * classes below receive the JSON bodies of the list and generate calls.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using CP_ChartAnalysis;
using TalleNia.Models;

namespace TalleNia.Services
{
    /// <summary>
    /// 管理员的客户与授权管理（自有后台）：
    /// GET  /api/admin/customers?page=&amp;pageSize=&amp;search=&amp;daysToExpire=  → {items:[CustomerListItemDto]}
    /// POST /api/admin/customers/{licenseId}/revoke  {reason}
    /// POST /api/admin/licenses/generate  RegLicensePayload → {signedLicenseBase64, registrationCode}
    /// 网络错误或后台拒绝时返回 null / false，由调用方提示。
    /// </summary>
    public class CustomerAdminService
    {
        public static CustomerAdminService Instance { get; } = new CustomerAdminService();

        public async Task<CustomerPageResponse?> GetCustomersAsync(int page, int pageSize, string? search, int? daysToExpire)
        {
            var path = $"/api/admin/customers?page={page}&pageSize={pageSize}";
            // The search text is trimmed and URL-escaped and appended only when not blank;
            // daysToExpire is appended only when it has a value. For example, page 2, size 20 and
            // search "ab c" give ?page=2&pageSize=20&search=ab%20c.
            if (!string.IsNullOrWhiteSpace(search)) path += "&search=" + Uri.EscapeDataString(search.Trim());
            if (daysToExpire.HasValue) path += "&daysToExpire=" + daysToExpire.Value;

            try
            {
                using var response = await AdminApi.SendAsync(HttpMethod.Get, path);
                if (!response.IsSuccessStatusCode) return null;
                // Deserialisation errors are caught below, just like network errors.
                return await response.Content.ReadFromJsonAsync<CustomerPageResponse>();
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[CustomerAdmin] 读取客户列表失败: {ex.Message}");
                return null;
            }
        }

        public async Task<bool> RevokeLicenseAsync(string licenseId, string reason)
        {
            try
            {
                using var response = await AdminApi.SendAsync(HttpMethod.Post,
                    $"/api/admin/customers/{Uri.EscapeDataString(licenseId)}/revoke", new { reason });
                // Only the status code matters here; the response body is not read.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[CustomerAdmin] 吊销授权失败: {ex.Message}");
                return false;
            }
        }

        public async Task<GenerateLicenseResponse?> GenerateLicenseAsync(RegLicensePayload payload)
        {
            try
            {
                using var response = await AdminApi.SendAsync(HttpMethod.Post, "/api/admin/licenses/generate", payload);
                if (!response.IsSuccessStatusCode) return null;
                return await response.Content.ReadFromJsonAsync<GenerateLicenseResponse>();
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[CustomerAdmin] 生成授权失败: {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>客户列表的一页</summary>
    public class CustomerPageResponse
    {
        /// <summary>
        /// Starts as an empty list, which stays in place when the JSON has no items field.
        /// </summary>
        public List<CustomerListItemDto> Items { get; set; } = new();
    }

    /// <summary>后台签好的授权与注册短码</summary>
    public class GenerateLicenseResponse
    {
        public string SignedLicenseBase64 { get; set; } = string.Empty;

        public string RegistrationCode { get; set; } = string.Empty;
    }
}
