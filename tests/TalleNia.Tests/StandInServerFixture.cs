// Starts the stand-in server (stubs/Servers) on a free 127.0.0.1 port and points the library's
// settings at it the way the app would: ConfigService properties, then SaveConfigAsync
// (UserSettings.json under the test's own app data folder).
using System.Collections.Concurrent;
using System.Diagnostics;
using CP_ChartAnalysis.Business.Services;
using Microsoft.AspNetCore.Builder;
using TalleNia.StubServers;
using Xunit;

namespace TalleNia.Tests;

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class StandInCollection : ICollectionFixture<StandInServerFixture>
{
    public const string Name = "Stand-in server and library statics";
}

public sealed class StandInServerFixture : IAsyncLifetime
{
    public const string ApiKey = "test-key";
    public WebApplication Server { get; private set; }
    public string BaseUrl { get; private set; }
    /// <summary>Path and query of every request the server received, in order.</summary>
    public ConcurrentQueue<string> Received { get; } = new();
    /// <summary>Host of every HttpClient request this test process sent.</summary>
    public ConcurrentQueue<string> Hosts { get; } = new();

    readonly ActivityListener _listener;
    (string, string, string, string, string, string, string, bool, string) _saved;

    public StandInServerFixture()
    {
        _listener = new ActivityListener
        {
            ShouldListenTo = s => s.Name == "System.Net.Http",
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData,
            ActivityStopped = a => Hosts.Enqueue(a.GetTagItem("server.address")?.ToString() ?? "?"),
        };
        ActivitySource.AddActivityListener(_listener);
    }

    public async Task InitializeAsync()
    {
        // The served CBMO5HK draws change every 5 minutes; a run that starts shortly before a draw
        // waits it out, so the screen tests' loads and checks see the same newest draw.
        await StandInDraws.WaitOutDrawDueWithin(90);

        Server = StandInServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
        Server.Use((ctx, next) => { Received.Enqueue(ctx.Request.Path + ctx.Request.QueryString); return next(); });
        await Server.StartAsync();
        BaseUrl = Server.Urls.Single();

        var c = ConfigService.Instance;
        _saved = (c.ApiBaseUrl, c.DrawHistoryBaseUrl, c.LatestDrawBaseUrl, c.DataSyncServerUrl, c.LLMProvider, c.LLMBaseUrl, c.LLMApiKey, c.EnableLLM, c.TrendServiceBaseUrl);
        c.ApiBaseUrl = c.DrawHistoryBaseUrl = c.LatestDrawBaseUrl = c.DataSyncServerUrl = c.TrendServiceBaseUrl = BaseUrl;
        c.LLMProvider = "DeepSeek";
        c.LLMBaseUrl = BaseUrl + "/v1";
        c.LLMApiKey = ApiKey;
        c.EnableLLM = true;
        Assert.True(await c.SaveConfigAsync());
    }

    /// <summary>Requests the server received since <paramref name="mark"/> (a count taken before).</summary>
    public List<string> ReceivedSince(int mark) => Received.Skip(mark).ToList();

    /// <summary>The done criterion: nothing in this process called an address other than 127.0.0.1.</summary>
    public void AssertOnlyLoopback() => Assert.All(Hosts, h => Assert.Equal("127.0.0.1", h));

    public async Task DisposeAsync()
    {
        // Later tests get the settings they had before this collection.
        var c = ConfigService.Instance;
        (c.ApiBaseUrl, c.DrawHistoryBaseUrl, c.LatestDrawBaseUrl, c.DataSyncServerUrl, c.LLMProvider, c.LLMBaseUrl, c.LLMApiKey, c.EnableLLM, c.TrendServiceBaseUrl) = _saved;
        await c.SaveConfigAsync();
        await Server.StopAsync();
        await Server.DisposeAsync();
        _listener.Dispose();
    }
}
