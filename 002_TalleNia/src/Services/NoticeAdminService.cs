/*
 * Wraps the admin notice endpoints in a stateless shared instance. Each call goes through
 * AdminApi.SendAsync and turns any exception into a logged error plus null or false, so callers
 * see only data, success or failure.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using CP_ChartAnalysis;

namespace TalleNia.Services
{
    /// <summary>
    /// 管理员的公告 / 联系方式 / QQ / 页脚消息管理（自有后台）：
    /// GET    /api/admin/notices        → [NoticeMessageDto]
    /// POST   /api/admin/notices        NoticeUpsertRequest（Id 为 0 时新增，否则更新）
    /// DELETE /api/admin/notices/{id}
    /// 网络错误或后台拒绝时返回 null / false，由调用方提示。
    /// </summary>
    public class NoticeAdminService
    {
        public static NoticeAdminService Instance { get; } = new NoticeAdminService();

        public async Task<List<NoticeMessageDto>?> GetMessagesAsync()
        {
            try
            {
                using var response = await AdminApi.SendAsync(HttpMethod.Get, "/api/admin/notices");
                // A non-success status returns null without logging, the same result as a caught
                // exception. A successful response whose body is JSON null also yields null.
                if (!response.IsSuccessStatusCode) return null;
                return await response.Content.ReadFromJsonAsync<List<NoticeMessageDto>>();
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[NoticeAdmin] 读取消息失败: {ex.Message}");
                return null;
            }
        }

        public async Task<bool> UpsertAsync(NoticeUpsertRequest request)
        {
            try
            {
                // Only the status code decides the result; the response body is not read.
                using var response = await AdminApi.SendAsync(HttpMethod.Post, "/api/admin/notices", request);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[NoticeAdmin] 保存消息失败: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> DeleteAsync(int id)
        {
            try
            {
                // Only the status code decides the result, so the outcome for an unknown id
                // depends on the status the server sends.
                using var response = await AdminApi.SendAsync(HttpMethod.Delete, $"/api/admin/notices/{id}");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"[NoticeAdmin] 删除消息失败: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>一条公告 / 合作消息</summary>
    public class NoticeMessageDto
    {
        public int Id { get; set; }

        /// <summary>notice / contact / qq / footer</summary>
        public string Category { get; set; } = string.Empty;

        /// <summary>越小越靠前</summary>
        public int DisplayOrder { get; set; }

        public string Content { get; set; } = string.Empty;
    }

    /// <summary>新增或更新一条消息</summary>
    public class NoticeUpsertRequest
    {
        /// <summary>
        /// Same shape as NoticeMessageDto, so an edited message can be copied across field by
        /// field. Leaving Id at its default 0 makes the request an addition.
        /// </summary>
        public int Id { get; set; }

        public string Category { get; set; } = string.Empty;

        public int DisplayOrder { get; set; }

        public string Content { get; set; } = string.Empty;
    }
}
