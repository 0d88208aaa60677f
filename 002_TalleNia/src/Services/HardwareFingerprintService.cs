/*
 * Returns a per-device code that is cached in Preferences, so only the first successful call
 * hashes device details and later calls return the stored value. It also provides a string hash
 * that depends only on the characters.
 */
using System;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using System.Security.Cryptography;
using System.Text;

namespace TalleNia.Services
{
    public static class HardwareFingerprintService
    {
        public static string GetMachineCode()
        {
            try
            {
                // 1. 优先从本地获取缓存的稳定码
                var cachedId = Preferences.Get("StableMachineCode", string.Empty);
                if (!string.IsNullOrEmpty(cachedId)) return cachedId;

                // 2. 如果没有缓存，生成一个新的稳定码并存入
                var basis = DeviceInfo.Current.Idiom.ToString() + 
                            DeviceInfo.Current.Manufacturer + 
                            DeviceInfo.Current.Model + 
                            DeviceInfo.Current.Name + 
                            DeviceInfo.Current.Platform.ToString();
                
                var hex = "MOBILE-" + basis;

                using var sha = SHA256.Create();
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(hex));
                // Keeps the first 16 hex characters of the SHA-256 digest, which is 8 bytes.
                var finalCode = BitConverter.ToString(hash).Replace("-", "")[..16].ToUpper();

                // 3. 存入 Preferences 确保后续永久一致
                Preferences.Set("StableMachineCode", finalCode);
                
                return finalCode;
            }
            catch
            {
                // Nothing is saved on failure, so each failing call returns a different random
                // code.
                return "MOBILE-UNKNOWN-" + Guid.NewGuid().ToString().Substring(0, 8);
            }
        }

        public static int GetStableHashCode(string text)
        {
            // Null and empty text both hash to 0.
            if (string.IsNullOrEmpty(text)) return 0;

            unchecked
            {
                int hash = 23;
                foreach (char c in text)
                {
                    // Overflow wraps silently inside unchecked; for example, "a" gives 23*31+97 =
                    // 810.
                    hash = hash * 31 + c;
                }
                return hash;
            }
        }
    }
}
