/*
 * Translates zodiac names into ZodiacBitmask flags and into index positions, so sets of signs can
 * be combined and tested with bitwise operations. The list overload of GetMask builds on the
 * single-name one, and ContainsZodiac tests the combined result.
 */
using System.Collections.Generic;
using CP_ChartAnalysis.Business.Enums;
using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.Business.Services;

namespace CP_ChartAnalysis.Business.Helpers
{
    /// <summary>
    /// 生肖位掩码辅助类
    /// 将生肖名称转换为位掩码，用于高效的属性计算
    /// </summary>
    public static class ZodiacBitmaskHelper
    {
        /// <summary>
        /// 将单个生肖名称转换为对应的位掩码
        /// </summary>
        /// <param name="zodiacName">生肖名称（如"兔"、"猪"）</param>
        /// <returns>对应的ZodiacBitmask枚举值</returns>
        public static ZodiacBitmask GetMask(string zodiacName)
        {
            if (string.IsNullOrEmpty(zodiacName))
            {
                return ZodiacBitmask.None;
            }

            // A name must match one of the twelve single characters exactly; anything else,
            // including text with surrounding spaces, gives None.
            return zodiacName switch
            {
                "鼠" => ZodiacBitmask.Rat,
                "牛" => ZodiacBitmask.Ox,
                "虎" => ZodiacBitmask.Tiger,
                "兔" => ZodiacBitmask.Rabbit,
                "龙" => ZodiacBitmask.Dragon,
                "蛇" => ZodiacBitmask.Snake,
                "马" => ZodiacBitmask.Horse,
                "羊" => ZodiacBitmask.Goat,
                "猴" => ZodiacBitmask.Monkey,
                "鸡" => ZodiacBitmask.Rooster,
                "狗" => ZodiacBitmask.Dog,
                "猪" => ZodiacBitmask.Pig,
                _ => ZodiacBitmask.None
            };
        }

        /// <summary>
        /// 将多个生肖名称组合转换为复合位掩码（用于期节点属性）
        /// </summary>
        /// <param name="zodiacNames">生肖名称列表（如["兔"、"马"、"猪"]）</param>
        /// <returns>组合位掩码</returns>
        public static ZodiacBitmask GetMask(List<string> zodiacNames)
        {
            if (zodiacNames == null || zodiacNames.Count == 0)
            {
                return ZodiacBitmask.None;
            }

            // Flags are ORed together, so repeated or unknown names add nothing: ["兔", "兔", "x"]
            // gives the same mask as ["兔"].
            var mask = ZodiacBitmask.None;
            for (int i = 0; i < zodiacNames.Count; i++)
            {
                mask |= GetMask(zodiacNames[i]);
            }

            return mask;
        }

        /// <summary>
        /// 检查期属性是否包含指定生肖
        /// </summary>
        /// <param name="periodMask">期属性位掩码</param>
        /// <param name="targetMask">目标生肖位掩码</param>
        /// <returns>是否包含目标生肖</returns>
        public static bool ContainsZodiac(this ZodiacBitmask periodMask, ZodiacBitmask targetMask)
        {
            // True only when every flag in targetMask is set in periodMask. A multi-sign target
            // therefore needs all its signs present, and a None target always returns true.
            return (periodMask & targetMask) == targetMask;
        }

        /// <summary>
        /// 查找生肖在12生肖中的索引
        /// </summary>
        /// <param name="zodiacName">生肖名称</param>
        /// <returns>生肖索引（0-11），找不到返回-1</returns>
        public static int GetZodiacIndex(string zodiacName)
        {
            // Indices follow the same order as ZodiacMappingHelper.GetAllZodiacs; a null or
            // unknown name falls to the discard arm and returns -1.
            return zodiacName switch
            {
                "鼠" => 0,
                "牛" => 1,
                "虎" => 2,
                "兔" => 3,
                "龙" => 4,
                "蛇" => 5,
                "马" => 6,
                "羊" => 7,
                "猴" => 8,
                "鸡" => 9,
                "狗" => 10,
                "猪" => 11,
                _ => -1
            };
        }
    }
}
