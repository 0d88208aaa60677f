/*
 * Keeps successful LLM replies in a process-wide in-memory dictionary, keyed by a SHA-256 hash of
 * message, context and model, each entry with an absolute expiry time. Get and Set both do nothing
 * while EnableLLMCache is off, and every dictionary access happens under the same lock. Expired
 * entries are dropped lazily when a read finds them, or in a sweep once a Set leaves more than 200
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

namespace CP_ChartAnalysis.Business.Services.AI
{
    public class LLMResponseCache
    {
        private static readonly Dictionary<string, CacheEntry> _cache = new Dictionary<string, CacheEntry>();
        private static readonly object _lock = new object();

        private class CacheEntry
        {
            public DateTime Expiry { get; set; }
            public string Content { get; set; } = string.Empty;
        }

        public static string? Get(string userMessage, string systemContext, string model)
        {
            if (!ConfigService.Instance.EnableLLMCache) return null;

            string key = GenerateKey(userMessage, systemContext, model);
            lock (_lock)
            {
                if (_cache.TryGetValue(key, out var entry))
                {
                    // Compared against local time; an expired hit is removed and reported as a
                    // miss.
                    if (DateTime.Now < entry.Expiry)
                    {
                        return entry.Content;
                    }
                    _cache.Remove(key);
                }
            }
            return null;
        }

        public static void Set(string userMessage, string systemContext, string model, string content)
        {
            // Blank or whitespace content is never stored, so any non-null Get result has visible
            // text.
            if (!ConfigService.Instance.EnableLLMCache || string.IsNullOrWhiteSpace(content)) return;

            string key = GenerateKey(userMessage, systemContext, model);
            lock (_lock)
            {
                _cache[key] = new CacheEntry
                {
                    Content = content,
                    Expiry = DateTime.Now.AddHours(ConfigService.Instance.LLMCacheExpirationHours)
                };

                // The sweep removes only expired entries, so the count can stay above 200 when all
                // entries are still live.
                if (_cache.Count > 200) CleanupExpired();
            }
        }

        private static void CleanupExpired()
        {
            var now = DateTime.Now;
            var expiredKeys = new List<string>();
            foreach (var kvp in _cache)
            {
                if (now >= kvp.Value.Expiry) expiredKeys.Add(kvp.Key);
            }
            foreach (var key in expiredKeys) _cache.Remove(key);
        }

        private static string GenerateKey(string msg, string ctx, string model)
        {
            string raw = $"{msg}|{ctx}|{model}";
            using var sha256 = SHA256.Create();
            // The 32-byte digest encodes to a 44-character Base64 key, whatever the length of the
            // prompt.
            byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(raw));
            return Convert.ToBase64String(bytes);
        }
    }
}
