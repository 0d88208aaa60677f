using System.Text;
using CP_ChartAnalysis.Core.Helpers;
using CP_ChartAnalysis.GarravanDialog.Business;
using CP_ChartAnalysis.GarravanDialog.Models;
using Xunit;

namespace TalleNia.Tests;

public class FormulaToolTests
{
    /// <summary>
    /// 24 draws whose special balls alternate 马 / 鼠 (the newest is 鼠), so "特肖+06" foretells
    /// every next special; loaded into XyCalculator as the formula dialog does, with its two undrawn rows.
    /// </summary>
    private static async Task<string> LoadAndWriteFormulasAsync(string series)
    {
        await Draws.SyncAsync(Draws.AlternatingHorseRat(series, 24));
        await XyCalculator.Instance.InitDataAsync();
        var path = Path.Combine(TestEnvironment.Root, $"公式{series}.txt");
        // 特码+30 foretells them too, though its sum passes 49 for the newest special (43).
        File.WriteAllLines(path, new[] { "[L生肖类]特肖+06", "[L生肖类]特肖+03", "[L肖位类]特码+30" }, Encoding.GetEncoding("GB2312"));
        return path;
    }

    [Theory]
    [InlineData("", 2)]
    [InlineData("历史连对=20 且 准确率=100", 2)]
    [InlineData("总错>0", 0)]
    public async Task Selection_ChoosesTheFormulaThatHitsEveryDrawnIssue_AndAppliesTheFilters(string filter, int chosen)
    {
        var path = await LoadAndWriteFormulasAsync("2026122" + chosen + filter.Length);

        var report = XyCalculator.Instance.MakeXy2GongshiZuheTiaoxuan(new StepOfFangan(), new XiaZhu(), path, mode: 2, targetType: 6, leftMax: 30, customFilterA: filter);

        Assert.Contains($"(公式3条,挑选了{chosen}条)", report);
        if (chosen == 2)
            Assert.Contains("〖2次〗:马,(1码)", report);   // from the newest drawn issue (鼠), six on
    }

    [Fact]
    public void Colours_OfEveryBall_MatchTheWaveColourTable()
    {
        // Seven draws holding 1..49; colour codes 1 red, 2 blue, 3 green.
        var rows = Enumerable.Range(0, 7).Select(t =>
        {
            var d = new Tx50Data { m_nValid = 1, m_nS1 = (byte)(7 * t + 7) };
            for (int k = 0; k < 6; k++) d.m_nLuoQiuData[k] = (byte)(7 * t + k + 1);
            return d;
        }).ToList();
        var calculator = new XyAttributeCalculator();
        calculator.CalculateAllAttributes(rows);

        var names = new[] { "", "红波", "蓝波", "绿波" };
        Assert.All(Enumerable.Range(1, 49), n => Assert.Equal(WaveColorHelper.GetColorName(n.ToString()),
            names[calculator.GetAttributeValue((n - 1) / 7, 0, 65 + (n - 1) % 7)]));
    }
}
