/*
 * Packs any set of the twelve zodiacs into the low 12 bits of a ushort, so sets combine with | and
 * are tested with &.
 */
using System;

namespace CP_ChartAnalysis.Business.Enums
{
    /// <summary>
    /// 生肖位掩码：第 i 位 = 1 &lt;&lt; i，顺序 鼠牛虎兔龙蛇马羊猴鸡狗猪
    /// </summary>
    [Flags]
    public enum ZodiacBitmask : ushort
    {
        None = 0,
        /// <summary>
        /// Rat | Horse = 1 + 64 = 65.
        /// </summary>
        Rat = 1 << 0,
        Ox = 1 << 1,
        Tiger = 1 << 2,
        Rabbit = 1 << 3,
        Dragon = 1 << 4,
        Snake = 1 << 5,
        Horse = 1 << 6,
        Goat = 1 << 7,
        Monkey = 1 << 8,
        Rooster = 1 << 9,
        Dog = 1 << 10,
        Pig = 1 << 11
    }
}
