// Chat jobs of the library no screen calls: the chat history (AIChatHistoryService) and the LLM
// gateway's routing, answer cache and fallback to the internal engine (LLMService.ChatAsync).
using System.Net;
using System.Net.Sockets;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Services.AI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TalleNia.Tests;

[Collection(StandInCollection.Name)]
public class ChatTests(StandInServerFixture server)
{
    [Fact]
    public void The_history_exports_the_current_session_with_its_messages()
    {
        var history = AIChatHistoryService.Instance;
        history.AddMessage("测试用户", "12号下期如何？", "关注12号", lotteryType: "Valrelia5Min", latestDrawResult: "01,02,03,04,05,06,12");
        // The same draw again updates its message instead of adding one.
        history.AddMessage("测试用户", "12号下期还能出吗？", "继续关注12号", lotteryType: "Valrelia5Min", latestDrawResult: "01,02,03,04,05,06,12");
        // Without a lottery type or draw result, this exchange becomes a message of its own.
        history.AddMessage("测试用户", "马的走势", "马连出三期");
        var session = history.GetCurrentSession();
        var path = Path.Combine(TestEnvironment.Root, "chat-export.json");

        history.ExportSessionToFile(session.SessionId, path);

        var export = JObject.Parse(File.ReadAllText(path));
        Assert.Equal(session.SessionId, (string?)export["SessionId"]);
        // There are two messages: the repeat replaced the first, and the third was added.
        Assert.Equal(2, (int)export["MessageCount"]!);
        Assert.Equal(new[] { "12号下期还能出吗？", "马的走势" }, export["Messages"]!.Select(m => (string?)m["UserInput"]));
        Assert.Equal(new[] { "继续关注12号", "马连出三期" }, export["Messages"]!.Select(m => (string?)m["BotResponse"]));
        // The session is cleared because the history service is shared by later tests.
        history.ClearCurrentSession();
    }

    [Fact]
    public async Task Extraction_goes_to_the_internal_engine_unless_the_hybrid_mode_forces_the_LLM()
    {
        var config = ConfigService.Instance;
        int mark = server.Received.Count;
        // The Guid makes every question new, so the answer cache cannot supply it and the provider
        // shows the real route.
        var r = await LLMService.Instance.ChatAsync("提炼 7、23 的规律 " + Guid.NewGuid(), taskType: "extraction");
        Assert.Equal("InternalEngine", r.Provider);
        Assert.DoesNotContain("/v1/chat/completions", server.ReceivedSince(mark));

        // Hybrid mode 2 sends extraction to the LLM, and it is reset to 0 in finally because the
        // config is shared.
        config.LLMHybridMode = 2;
        try
        {
            r = await LLMService.Instance.ChatAsync("提炼 7、23、23 的规律 " + Guid.NewGuid(), taskType: "extraction");
            Assert.Equal("DeepSeek", r.Provider);
            // 23 appears twice and 7 once, so 23 is listed first.
            Assert.Contains("出现最多的号码: 23, 7", r.Content);
        }
        finally { config.LLMHybridMode = 0; }
        server.AssertOnlyLoopback();
    }

    [Fact]
    public async Task With_learned_skills_the_same_question_is_answered_from_the_cache()
    {
        // The learning loop saves skills that every later question carries as context.
        var file = Path.Combine(TestEnvironment.LocalAppData, "config", "LLM_Learned_Skills.txt");
        // The skills file's previous content is kept, so it can be restored, or the file deleted
        // if it did not exist.
        var saved = File.Exists(file) ? File.ReadAllText(file) : null;
        LLMSkillsManager.SaveSkills("1. 缓存测试经验：连开两期的号码下期降权观察");
        try
        {
            var question = "缓存测试 9、9、31 " + Guid.NewGuid();
            var first = await LLMService.Instance.ChatAsync(question);
            // The mark is taken after the first call, so only requests made by the second call are
            // examined.
            int mark = server.Received.Count;

            var second = await LLMService.Instance.ChatAsync(question);

            Assert.Equal(("DeepSeek", "Cache"), (first.Provider, second.Provider));
            Assert.Equal(first.Content, second.Content);
            Assert.DoesNotContain("/v1/chat/completions", server.ReceivedSince(mark));
        }
        finally
        {
            if (saved == null) File.Delete(file); else File.WriteAllText(file, saved);
            // Dropping the cached skills keeps this test's skills out of later questions.
            LLMSkillsManager.InvalidateCache();
        }
    }

    [Fact]
    public async Task An_unreachable_LLM_falls_back_to_the_internal_engine_when_fallback_is_on()
    {
        var config = ConfigService.Instance;
        var baseUrl = config.LLMBaseUrl;
        // A loopback port nobody listens on: the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        config.LLMBaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/v1";
        listener.Stop();
        try
        {
            var r = await LLMService.Instance.ChatAsync("离线回退 " + Guid.NewGuid());
            // The reply content is the assertion message, so a failure shows what came back.
            Assert.True(r.Success, r.Content);
            Assert.Equal("InternalEngine", r.Provider);
            Assert.Contains("本地原生引擎研判报告", r.Content);

            // With fallback off, the same failure surfaces as a network error, and finally
            // restores fallback to true.
            config.LLMLocalFallbackToCloud = false;
            r = await LLMService.Instance.ChatAsync("离线不回退 " + Guid.NewGuid());
            Assert.False(r.Success);
            Assert.Equal(LLMErrorType.NetworkError, r.ErrorType);
        }
        finally { (config.LLMBaseUrl, config.LLMLocalFallbackToCloud) = (baseUrl, true); }
        server.AssertOnlyLoopback();
    }
}
