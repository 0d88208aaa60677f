using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Models
{
    /// <summary>
    /// 远程消息模型
    /// </summary>
    public class RemoteMessage
    {
        /// <summary>
        /// 消息ID
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 消息类型
        /// </summary>
        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// 消息标题
        /// </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// 消息内容
        /// </summary>
        public string Content { get; set; } = string.Empty;

        /// <summary>
        /// 操作链接
        /// </summary>
        public string ActionUrl { get; set; } = string.Empty;

        /// <summary>
        /// 过期时间
        /// </summary>
        public string ExpiredAt { get; set; } = string.Empty;

        /// <summary>
        /// 获取过期时间
        /// </summary>
        /// <returns>过期时间，如果不存在则返回null</returns>
        public DateTime? GetExpirationTime()
        {
            if (string.IsNullOrEmpty(ExpiredAt))
                return null;

            // Parsing uses the current culture, and a timestamp that cannot be parsed is treated
            // as having no expiry.
            if (DateTime.TryParse(ExpiredAt, out var expirationTime))
                return expirationTime;

            return null;
        }

        /// <summary>
        /// 检查消息是否已过期
        /// </summary>
        /// <returns>如果消息已过期返回true，否则返回false</returns>
        public bool IsExpired()
        {
            var expirationTime = GetExpirationTime();
            // A missing or unparsable expiry means the message never expires; the comparison uses
            // local time.
            if (expirationTime.HasValue && expirationTime.Value < DateTime.Now)
                return true;

            return false;
        }
    }

    /// <summary>
    /// 远程消息响应
    /// </summary>
    public class RemoteMessageResponse
    {
        /// <summary>
        /// 消息列表
        /// </summary>
        public List<RemoteMessage> Messages { get; set; } = new();
    }
}
