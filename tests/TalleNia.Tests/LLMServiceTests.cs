// LLMService.ChatAsync with a key goes to the LLM stand-in (setting LLMBaseUrl = …/v1);
// without a key it answers from the internal engine.
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Services.AI;
using Xunit;

namespace TalleNia.Tests;

/// <summary>
/// Shares the server fixture collection, so Received also counts requests made by other tests and
/// screens.
/// </summary>
[Collection(StandInCollection.Name)]
public class LLMServiceTests(StandInServerFixture server)
{
    [Fact]
    public async Task With_a_key_the_answer_comes_from_the_LLM_stand_in()
    {
        // ReceivedSince(mark) then lists only the paths requested after this point.
        int mark = server.Received.Count;
        var r = await LLMService.Instance.ChatAsync("最近出现 7、7、7、23、23、41，下一期怎么看？", taskType: "chat");

        Assert.True(r.Success, r.Content);
        Assert.Equal("DeepSeek", r.Provider);
        // The expected list follows the question's counts: 7 three times, 23 twice, 41 once.
        Assert.Contains("出现最多的号码: 7, 23, 41", r.Content);
        Assert.Contains("/v1/chat/completions", server.ReceivedSince(mark));
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task Without_a_key_the_internal_engine_answers()
    {
        var config = ConfigService.Instance;
        // An empty key sends the chat to the internal engine. The finally block restores the
        // fixture's key so later tests reach the server again.
        config.LLMApiKey = "";
        int mark = server.Received.Count;
        try
        {
            var r = await LLMService.Instance.ChatAsync("没有密钥时的研判", taskType: "chat");

            Assert.True(r.Success, r.Content);
            Assert.Equal(("InternalEngine", "System-Native-v11.0"), (r.Provider, r.Model));
            Assert.Contains("本地原生引擎研判报告", r.Content);
            // No chat completions request after the mark shows the answer was made without the
            // server.
            Assert.DoesNotContain("/v1/chat/completions", server.ReceivedSince(mark));
        }
        finally { config.LLMApiKey = StandInServerFixture.ApiKey; }
        server.AssertOnlyLoopback();
    }
}
