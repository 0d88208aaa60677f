/*
 * A flat row for the customer admin list, holding customer details, licence state flags and the
 * expiry date. Strings start empty, and ExpirationDate stays DateTime.MinValue until set.
 */
using System;

namespace TalleNia.Models
{
    /// <summary>
    /// 客户管理列表的一行（一个客户及其授权），由 CustomerAdminService 从后台读取
    /// </summary>
    public class CustomerListItemDto
    {
        /// <summary>授权 ID（吊销时回传给后台）</summary>
        public string LicenseId { get; set; } = string.Empty;

        public string UserName { get; set; } = string.Empty;

        /// <summary>授权类型的显示文本</summary>
        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// IsOnline and IsRevoked are independent flags, and both default to false.
        /// </summary>
        public bool IsOnline { get; set; }

        public bool IsRevoked { get; set; }

        public string CompanyName { get; set; } = string.Empty;

        public string ContactPhone { get; set; } = string.Empty;

        public string MachineFingerprint { get; set; } = string.Empty;

        public string CurrentGameDisplay { get; set; } = string.Empty;

        public string CustomerTags { get; set; } = string.Empty;

        public DateTime ExpirationDate { get; set; }
    }
}
