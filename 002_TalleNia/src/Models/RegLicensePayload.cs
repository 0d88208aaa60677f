/*
 * Carries the fields of a license-issuing request as plain settable properties with no validation
 * of their own. Strings default to empty and MaxMachines defaults to 1. The other numbers, the
 * flag and both dates keep their type defaults until set.
 */
using System;

namespace TalleNia.Models
{
    /// <summary>
    /// 管理员制卡请求：后台按此内容生成并签名一份授权（字段与 LicenseInfo 的 JSON 同名）
    /// </summary>
    public class RegLicensePayload
    {
        public string Id { get; set; } = string.Empty;

        public string UserName { get; set; } = string.Empty;

        public int Type { get; set; }

        public string Email { get; set; } = string.Empty;

        public DateTime CreateDate { get; set; }

        public DateTime ExpirationDate { get; set; }

        public bool IsPermanent { get; set; }

        public int Permissions { get; set; }

        /// <summary>空表示客户端首次启动时自动绑定</summary>
        public string MachineFingerprint { get; set; } = string.Empty;

        public string SoftwareVersion { get; set; } = string.Empty;

        public int MaxMachines { get; set; } = 1;
    }
}
