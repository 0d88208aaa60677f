using CP_ChartAnalysis.Business.Helpers;
using CP_ChartAnalysis.Core.Helpers;
using TalleNia.Models;

namespace TalleNia.Services;

/// <summary>
/// 玩法目录与号码属性（波色、生肖）查询；属性取自分析库
/// </summary>
public static class LotteryHelper
{
    /// <summary>
    /// 预测工具提供的玩法
    /// </summary>
    public static IReadOnlyList<PlayDefinition> Plays { get; } = new List<PlayDefinition>
    {
        new() { Code = "TM", Name = "特码", PlayType = "SINGLE", PickCount = 12 },
        new() { Code = "SP", Name = Lang.Lottery_HK_SamePos_Short, PlayType = "SINGLE", PickCount = 5 },
        new() { Code = "NUM_POS", Name = Lang.Lottery_HK_NumPos_Short, PlayType = "SINGLE", PickCount = 6 },
        new() { Code = "Z2", Name = Lang.Lottery_HK_Z2_Short, PlayType = "COMBINATION", PickCount = 4 },
        new() { Code = "Z3", Name = Lang.Lottery_HK_Z3_Short, PlayType = "COMBINATION", PickCount = 5 },
        new() { Code = "Z4", Name = Lang.Lottery_HK_Z4_Short, PlayType = "COMBINATION", PickCount = 6 },
        new() { Code = "DALIBAO_ANY_3", Name = Lang.Lottery_Code_HK_DaLiBao_Any_3, PlayType = "COMBINATION", PickCount = 6 },
        new() { Code = "Z2_ANI", Name = Lang.Lottery_HK_Z2_Ani_Short, PlayType = "ANIMAL", PickCount = 2 },
        new() { Code = "COMBO_ZODIAC", Name = Lang.Lottery_HK_ComboZodiac_Short, PlayType = "ANIMAL", PickCount = 6 },
        new() { Code = "FIFTY", Name = Lang.Lottery_Code_HK_Fifty, PlayType = "LAYOUT", PickCount = 24 },
        new() { Code = "VALRELIA_DALIBAO_SINGLE", Name = Lang.Lottery_Code_M_Dalibao_Single_Short, PlayType = "SINGLE", PickCount = 10 }
    };

    /// <summary>
    /// 按代码找玩法；不是玩法代码（如号码、生肖）时返回 null
    /// </summary>
    public static PlayDefinition? GetLotteryByPlayCode(string code)
        => Plays.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 号码的波色颜色值（#RRGGBB）；非号码为灰色
    /// </summary>
    public static string GetColor(string number) => WaveColorHelper.GetColorHex(number);

    /// <summary>
    /// 号码的属性：波色名（红波/蓝波/绿波）
    /// </summary>
    public static string GetPropertyFor(string number) => WaveColorHelper.GetColorName(number);

    /// <summary>
    /// 号码所属生肖；传入的已是生肖名时原样返回
    /// </summary>
    public static string GetZodiacFor(string number)
        => ZodiacMappingHelper.GetAllZodiacs().Contains(number) ? number : ZodiacMappingHelper.GetZodiac(number);
}
