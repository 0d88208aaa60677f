/*
 * Translates between Chinese display names and English lottery type IDs, with NameToId as the
 * single source and IdToName derived from it at type initialization. Lookups never throw on
 * unknown input: name lookups fall back to a default ID, and ID lookups fall back to the ID
 * itself. GetCurrentDisplayName applies this to GlobalDataManager.CurrentLotteryType.
 */
using System.Collections.Generic;
using System.Linq;
using CP_ChartAnalysis.Data;

namespace TalleNia
{
    public static class LotteryTypeRegistry
    {
        // 彩种ID常量
        public const string Valrelia5Min = "Valrelia5Min";
        /// <summary>
        /// Each ID must appear only once in NameToId, because building IdToName with ToDictionary
        /// throws on a duplicate key and would fail static initialization.
        /// </summary>
        public const string Valrelia1Min = "Valrelia1Min";
        public const string HK = "HK";
        public const string OldValrelia = "OldValrelia";
        public const string NewValrelia = "NewValrelia";

        // 显示名称(中文) -> 彩种ID(英文)
        public static readonly IReadOnlyDictionary<string, string> NameToId =
            new Dictionary<string, string>
            {
                { "澳彩5分钟", Valrelia5Min },
                { "澳彩1分钟", Valrelia1Min },
                { "港彩",      HK },
                { "老澳门",    OldValrelia },
                { "新澳门",    NewValrelia }
            };

        // 彩种ID(英文) -> 显示名称(中文)
        public static readonly IReadOnlyDictionary<string, string> IdToName =
            NameToId.ToDictionary(kv => kv.Value, kv => kv.Key);

        /// <summary>
        /// 根据显示名称获取彩种ID(如"澳彩5分钟" → "Valrelia5Min")
        /// </summary>
        public static string GetIdByName(string displayName, string defaultId = Valrelia5Min)
        {
            // Null or empty names return defaultId before the lookup, since TryGetValue throws on
            // a null key.
            if (string.IsNullOrEmpty(displayName))
                return defaultId;

            // Matching is exact and case-sensitive: "港彩" gives "HK", while an unlisted name gives
            // defaultId.
            return NameToId.TryGetValue(displayName, out var id) ? id : defaultId;
        }

        /// <summary>
        /// 根据彩种ID获取显示名称(如"Valrelia5Min" → "澳彩5分钟")
        /// </summary>
        public static string GetNameById(string typeId)
        {
            if (string.IsNullOrEmpty(typeId))
                return string.Empty;

            // An unknown ID comes back unchanged, e.g. "Foo" gives "Foo", so the caller still has
            // a displayable string.
            return IdToName.TryGetValue(typeId, out var name) ? name : typeId;
        }

        /// <summary>
        /// 获取当前彩种的显示名称
        /// </summary>
        public static string GetCurrentDisplayName()
        {
            // A null current type falls back to Valrelia5Min, matching the default of GetIdByName.
            return GetNameById(GlobalDataManager.CurrentLotteryType ?? Valrelia5Min);
        }

        /// <summary>
        /// 获取所有可用的彩种显示名称列表(用于下拉选择器)
        /// </summary>
        public static IEnumerable<string> GetAllNames()
        {
            return NameToId.Keys;
        }

        /// <summary>
        /// 获取所有可用的彩种ID列表
        /// </summary>
        public static IEnumerable<string> GetAllIds()
        {
            return NameToId.Values;
        }

        /// <summary>
        /// 验证彩种ID是否有效
        /// </summary>
        public static bool IsValidId(string typeId)
        {
            // Null or empty IDs are invalid without a lookup; otherwise this is a key check on
            // IdToName.
            return !string.IsNullOrEmpty(typeId) && IdToName.ContainsKey(typeId);
        }
    }
}
