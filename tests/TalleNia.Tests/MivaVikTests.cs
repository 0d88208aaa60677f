using CP_ChartAnalysis.Business.Models;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Services;
using TalleNia.ViewModels;
using Xunit;

namespace TalleNia.Tests;

[Collection(StandInCollection.Name)]
public class MivaVikTests(StandInServerFixture server)
{
    [Fact]
    public async Task DeepAnalysis_WithNoAnomaly_ListsNoZodiacInThePrompt()
    {
        var vm = TestApp.Get<MivaVikViewModel>();
        await TestApp.OnMain(() => vm.LoadDataCommand.ExecuteAsync(null));
        // Quiet draws: every zodiac seen equally often, so the detector marks all twelve Normal (Z 0).
        await TestApp.OnMain(() =>
        {
            vm.Anomalies.Clear();
            foreach (var z in "鼠牛虎兔龙蛇马羊猴鸡狗猪")
                vm.Anomalies.Add(new AnomalyResult { Zodiac = z.ToString(), Frequency = 17, Status = AnomalyStatus.Normal });
        });

        await TestApp.OnMain(() => vm.DeepAnalyzeCommand.ExecuteAsync(null));

        // The stand-in LLM focuses on the zodiacs its prompt names: with no anomaly listed, only the
        // latest draw's zodiac (from the self-correction line) is left.
        var latest = (await MobileLotteryApiClient.Instance.FetchRecentAsync(GlobalDataManager.CurrentLotteryType, 2))[0];
        Assert.True(vm.HasInsight);
        Assert.Equal(latest.Animal7, vm.FocusTagsText);
        server.AssertOnlyLoopback();
    }
}
