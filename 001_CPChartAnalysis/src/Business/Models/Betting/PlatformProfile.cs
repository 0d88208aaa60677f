/*
 * Describes one betting site as a base URL, named element selectors and loosely typed execution
 * parameters. A profile is either read from a JSON file with Newtonsoft.Json or built from the
 * hard-coded defaults in GetDefault.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CP_ChartAnalysis.Business.Models.Betting
{
    /// <summary>
    /// 投注平台配置文件
    /// 包含选择器、URL模式、执行参数等动态化配置
    /// </summary>
    public class PlatformProfile
    {
        public string PlatformId { get; set; } = string.Empty; 
        public string PlatformName { get; set; } = string.Empty;
        
        /// <summary>
        /// 平台基础URL
        /// </summary>
        public string BaseUrl { get; set; } = string.Empty;

        /// <summary>
        /// UI元素选择器 (Key: 逻辑名称, Value: CSS/XPath选择器)
        /// </summary>
        public Dictionary<string, string> Selectors { get; set; } = new();

        /// <summary>
        /// 执行参数 (如: SkipDelay, MouseSpeed 等)
        /// </summary>
        public Dictionary<string, object> Parameters { get; set; } = new();

        /// <summary>
        /// Returns null when the file does not exist. Read and parse errors are not caught here and
        /// reach the caller.
        /// </summary>
        public static PlatformProfile? LoadFromFile(string filePath)
        {
            if (!System.IO.File.Exists(filePath)) return null;
            var json = System.IO.File.ReadAllText(filePath);
            // Parameters is typed as object, so values read from JSON come back as Newtonsoft
            // types; whole numbers, for example, load as long rather than the int used in
            // GetDefault.
            return JsonConvert.DeserializeObject<PlatformProfile>(json);
        }

        public static PlatformProfile GetDefault()
        {
            // Builds a new instance with new dictionaries on every call, so a caller can change
            // the result without affecting later defaults.
            return new PlatformProfile
            {
                PlatformId = "default_betting",
                PlatformName = "标准博彩平台",
                BaseUrl = "https://example-bet.com",
                Selectors = new Dictionary<string, string>
                {
                    { "LoginUser", "#username" },
                    { "LoginPass", "#password" },
                    { "LoginBtn", ".login-submit" },
                    { "BalanceLabel", ".user-balance" },
                    { "BetArea", ".bet-grid" },
                    { "SubmitBet", "#place-bet-btn" }
                },
                Parameters = new Dictionary<string, object>
                {
                    { "InterActionDelay", 500 },
                    { "HumanSimDelay", 100 }
                }
            };
        }
    }
}
