/*
 * Signs and checks strings with HMAC-SHA256 using a 32-byte per-device key. The key is read from
 * SecureStorage on every call, and is generated and stored on first use, blocking on the async
 * storage calls.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Maui.Storage;

namespace TalleNia.Services
{
    /// <summary>
    /// 本机数据完整性：HMAC-SHA256，密钥为本机首次使用时随机生成、只存于 SecureStorage 的设备密钥
    /// </summary>
    public static class SecurityHelper
    {
        private const string DeviceKeyName = "DeviceIntegrityKey";

        public static string ComputeHmac(string data)
        {
            using var hmac = new HMACSHA256(GetDeviceKey());
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        public static bool VerifyHmac(string data, string hmac)
        {
            try
            {
                // The decoded bytes are compared with FixedTimeEquals. A signature that is not
                // valid Base64 returns false instead of throwing, while other exceptions, such as
                // storage errors, propagate.
                var expected = Convert.FromBase64String(ComputeHmac(data));
                var actual = Convert.FromBase64String(hmac);
                return CryptographicOperations.FixedTimeEquals(expected, actual);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static byte[] GetDeviceKey()
        {
            var stored = SecureStorage.Default.GetAsync(DeviceKeyName).GetAwaiter().GetResult();
            if (!string.IsNullOrEmpty(stored)) return Convert.FromBase64String(stored);
            var key = RandomNumberGenerator.GetBytes(32);
            SecureStorage.Default.SetAsync(DeviceKeyName, Convert.ToBase64String(key)).GetAwaiter().GetResult();
            return key;
        }
    }
}
