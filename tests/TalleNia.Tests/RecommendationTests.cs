using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Core.Helpers;
using Xunit;

namespace TalleNia.Tests;

public class RecommendationTests
{
    [Fact]
    public async Task PastedText_BecomesOneSourceOfItsNumbersZodiacsAndColours()
    {
        await Task.Delay(1000);   // lets a refresh an earlier push scheduled finish (it would swap in an older list)
        // The date and the "5次" count are not numbers; 08 and 45 are; 鼠 and 蓝 bring their numbers.
        RecommendationAggregator.Instance.AddTextRecommendation("20261201 主推: 鼠 蓝波 08 45 (近5次)", "群聊");
        var rec = RecommendationAggregator.Instance.GetCurrentStatistics().Recommendations.Single(r => r.SourceModule == "群聊");
        RecommendationAggregator.Instance.ClearRecommendations();

        var blue = Enumerable.Range(1, 49).Where(n => WaveColorHelper.GetColorName(n.ToString()) == "蓝波");
        Assert.Equal(Draws.NumbersOf("鼠").Concat(blue).Append(8).Append(45).Distinct().Order(), rec.RecommendedNumbers);
        Assert.Equal(new[] { "鼠" }, rec.RecommendedZodiacs);
        Assert.Equal("号码:2个 生肖:鼠 波色:蓝波", rec.Description);
    }
}
