/*
 * Turns lottery type codes into display names and adds the current type's name, read from
 * GlobalDataManager.CurrentLotteryType, to user messages. GetFriendlyName is the one mapping that
 * both message formatters build on.
 */
using System;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Models;

namespace CP_ChartAnalysis.Business.Helpers
{
    /// <summary>
    /// 彩票类型显示助手类，用于处理彩票类型的中文显示
    /// </summary>
    public static class LotteryTypeHelper
    {
        /// <summary>
        /// 将彩票类型代码转换为友好的中文显示名称
        /// </summary>
        /// <param name="lotteryType">彩票类型代码</param>
        /// <returns>友好的中文显示名称</returns>
        public static string GetFriendlyName(string lotteryType)
        {
            if (string.IsNullOrEmpty(lotteryType))
                return "未知";
                
            // The code is upper-cased before matching, so "cbhk" also maps, but an unknown code
            // comes back in its original casing; these names are separate from the DisplayName
            // values in LotteryTypeConfig.
            return lotteryType.ToUpper() switch
            {
                "CBMO5HK" => "澳门5分钟",
                "CBHK" => "港彩",
                "CBMACHK" => "新澳",
                "CBMOLHK" => "老澳",
                "澳彩" or "AOCAI" => "澳彩",
              
                _ => lotteryType // 如果没有匹配项，返回原始值
            };
        }
        
        /// <summary>
        /// 获取当前彩票类型的友好显示名称
        /// </summary>
        /// <returns>友好的中文显示名称</returns>
        public static string GetCurrentLotteryTypeName()
        {
            // A null or empty current type yields the fallback unknown label, not an empty name.
            return GetFriendlyName(GlobalDataManager.CurrentLotteryType);
        }
        
        /// <summary>
        /// 格式化包含彩票类型信息的消息，用于提示信息显示
        /// </summary>
        /// <param name="message">原始消息</param>
        /// <param name="includeLotteryType">是否在消息前添加彩票类型前缀</param>
        /// <returns>格式化后的消息</returns>
        public static string FormatMessage(string message, bool includeLotteryType = true)
        {
            // When false, the message is returned untouched, even if it is null.
            if (!includeLotteryType)
                return message;
                
            string lotteryTypeName = GetCurrentLotteryTypeName();
            
            // With "CBHK" current, the message is prefixed with that type's name in brackets.
            return $"【{lotteryTypeName}】{message}";
        }
        
        /// <summary>
        /// 格式化消息专门用于彩票数据加载成功的情况
        /// </summary>
        /// <param name="count">加载的记录数</param>
        /// <returns>格式化后的成功消息</returns>
        public static string FormatDataLoadSuccessMessage(int count)
        {
            string lotteryTypeName = GetCurrentLotteryTypeName();
            
            // Lines are separated with \n, so the text shows on three lines.
            return $"数据加载成功!\n彩票类型: {lotteryTypeName}\n加载记录数: {count}";
        }
    }
}
