/*
 * Builds number-to-zodiac and zodiac-to-number tables for 1 to 49 by asking
 * ZodiacCalculationService about each number. Nothing is stored here, so each call recomputes from
 * the service's current state, and ReloadMapping only asks the service to reinitialise.
 */
using System;
using System.Collections.Generic;
using CP_ChartAnalysis.Business.Services;

namespace CP_ChartAnalysis.Business.Helpers
{
    public static class ZodiacMappingHelper
    {
        public static Dictionary<string, string> GetNumberToZodiacMapping()
        {
            var result = new Dictionary<string, string>();
            for (int i = 1; i <= 49; i++)
            {
                var numStr = i.ToString("D2");
                var zodiac = ZodiacCalculationService.Instance.RunGetZodiacSync(numStr);
                result[numStr] = zodiac;
                // Numbers below 10 also get an unpadded key, so both "07" and "7" resolve, giving
                // 58 keys in all.
                if (i < 10)
                {
                    result[i.ToString()] = zodiac;
                }
            }
            return result;
        }

        public static Dictionary<string, List<string>> GetZodiacToNumbersMapping()
        {
            var result = new Dictionary<string, List<string>>();
            
            foreach (var zodiac in GetAllZodiacs())
            {
                result[zodiac] = new List<string>();
            }
            
            // Any name the service returns that is not one of the twelve listed signs lands in
            // this bucket rather than being lost.
            result["?"] = new List<string>();
            
            for (int i = 1; i <= 49; i++)
            {
                var numStr = i.ToString("D2");
                var zodiac = ZodiacCalculationService.Instance.RunGetZodiacSync(numStr);
                
                if (result.ContainsKey(zodiac))
                {
                    result[zodiac].Add(numStr);
                }
                else
                {
                    result["?"].Add(numStr);
                }
            }
            
            return result;
        }

        public static string GetZodiac(string number)
        {
            if (string.IsNullOrEmpty(number))
                return string.Empty;

            // Strips every T or t and trims, then pads parsable values to two digits. "T7 "
            // becomes "07", "123" stays "123", and unparsable text is passed on as it is.
            var numStr = number.Replace("T", "").Replace("t", "").Trim();
            
            if (int.TryParse(numStr, out int numInt))
            {
                numStr = numInt.ToString("D2");
            }
            
            return ZodiacCalculationService.Instance.RunGetZodiacSync(numStr);
        }

        public static List<string> GetNumbers(string zodiac)
        {
            if (string.IsNullOrEmpty(zodiac))
                return new List<string>();

            // Rebuilds the full mapping, with 49 service calls, on every call; the returned list
            // is newly built, so callers may change it.
            var mapping = GetZodiacToNumbersMapping();
            if (mapping.ContainsKey(zodiac))
                return mapping[zodiac];
            
            return new List<string>();
        }

        public static void ReloadMapping()
        {
            ZodiacCalculationService.Instance.Initialize();
        }

        public static List<string> GetAllZodiacs()
        {
            return new List<string> { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };
        }
    }
}
