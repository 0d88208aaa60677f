/*
 * Sorts a ball number, given as text, into one of three colour groups and returns either a display
 * name or a hex colour. Both methods test the same three tables in the same order.
 */
using System;
using System.Linq;

namespace CP_ChartAnalysis.Core.Helpers
{
    /// <summary>
    /// 统一的波色辅助类 - 处理红蓝绿波色判断
    /// </summary>
    public static class WaveColorHelper
    {
        private static readonly int[] RedBalls = new int[] { 1, 2, 7, 8, 12, 13, 18, 19, 23, 24, 29, 30, 34, 35, 40, 45, 46 };
        private static readonly int[] BlueBalls = new int[] { 3, 4, 9, 10, 14, 15, 20, 25, 26, 31, 36, 37, 41, 42, 47, 48 };
        private static readonly int[] GreenBalls = new int[] { 5, 6, 11, 16, 17, 21, 22, 27, 28, 32, 33, 38, 39, 43, 44, 49 };

        public static string GetColorName(string ball)
        {
            // int.TryParse reads 07 as 7, which is red. Text that does not parse, or a number
            // outside every table such as 0 or 50, gets the unknown result.
            if (!int.TryParse(ball, out int num)) return "未知";
            if (RedBalls.Contains(num)) return "红波";
            if (BlueBalls.Contains(num)) return "蓝波";
            if (GreenBalls.Contains(num)) return "绿波";
            return "未知";
        }

        public static string GetColorHex(string ball)
        {
            if (!int.TryParse(ball, out int num)) return "#808080";
            if (RedBalls.Contains(num)) return "#E74C3C";
            if (BlueBalls.Contains(num)) return "#3498DB";
            if (GreenBalls.Contains(num)) return "#27AE60";
            return "#808080";
        }
    }
}
