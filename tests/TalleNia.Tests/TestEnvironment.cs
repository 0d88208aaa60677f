using System.Runtime.CompilerServices;
using System.Text;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data;
using CP_ChartAnalysis.Data.Models;
using Xunit;

// The library keeps process-wide singletons (GlobalDataManager, ConfigService, XyCalculator...),
// so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalleNia.Tests;

/// <summary>
/// Runs before any test touches the library: a fresh temp HOME/XDG folder for every run, the
/// GB2312 code pages the app registers at start (MauiProgram), and settings that keep the
/// background learning loop (started by every table sync) away from any server.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; } = "";
    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

#pragma warning disable CA2255
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Init()
    {
        Root = Path.Combine(Path.GetTempPath(), "TalleNia.Tests-" + Guid.NewGuid().ToString("N"));
        // GetFolderPath returns "" for a folder that does not exist (the library then writes
        // relative to the working directory), so both are created before they are set.
        var data = Directory.CreateDirectory(Path.Combine(Root, ".local", "share")).FullName;
        var config = Directory.CreateDirectory(Path.Combine(Root, ".config")).FullName;
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        if (LocalAppData != data || Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) != config)
            throw new InvalidOperationException($"app data folders did not move to {Root}");
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        var configDir = Directory.CreateDirectory(Path.Combine(data, "config")).FullName;
        File.WriteAllText(Path.Combine(configDir, "UserSettings.json"), """
            {
              "EnableLLM": false,
              "LLMBaseUrl": "http://127.0.0.1:5041/v1",
              "ApiBaseUrl": "http://127.0.0.1:5041",
              "EnableDataSync": false,
              "DataSyncServerUrl": "http://127.0.0.1:5041"
            }
            """);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, true); } catch { }
        };
    }
}

/// <summary>Draws the tests make, fed in the way the app feeds them.</summary>
internal static class Draws
{
    public static readonly string[] Zodiacs = { "鼠", "牛", "虎", "兔", "龙", "蛇", "马", "羊", "猴", "鸡", "狗", "猪" };

    /// <summary>Numbers of a zodiac this year, by the library's own mapping.</summary>
    public static List<int> NumbersOf(string zodiac) =>
        Enumerable.Range(1, 49).Where(n => ZodiacCalculationService.Instance.RunGetZodiacSync(n.ToString("D2")) == zodiac).ToList();

    /// <summary>One draw as MobileLotteryApiClient builds it: two-digit balls, the API's animals.</summary>
    public static LotteryIssue Issue(string series, int t, int[] balls, bool withAnimals = true)
    {
        var b = balls.Select(n => n.ToString("D2")).ToArray();
        var a = b.Select(n => withAnimals ? ZodiacCalculationService.Instance.RunGetZodiacSync(n) : "").ToArray();
        return new LotteryIssue
        {
            IssueNumber = $"CBMO5HK-{series}-{t + 1:D3}",
            DrawTime = new DateTime(2026, 12, 1).AddMinutes(5 * t),
            Ball1 = b[0], Ball2 = b[1], Ball3 = b[2], Ball4 = b[3], Ball5 = b[4], Ball6 = b[5], Ball7 = b[6], SpecialCode = b[6],
            Animal1 = a[0], Animal2 = a[1], Animal3 = a[2], Animal4 = a[3], Animal5 = a[4], Animal6 = a[5], Animal7 = a[6],
        };
    }

    /// <summary>A draw whose seven balls carry exactly these zodiacs (repeating them if fewer than seven).</summary>
    public static LotteryIssue OfZodiacs(string series, int t, params string[] zodiacs) =>
        Issue(series, t, Enumerable.Range(0, 7).Select(k =>
        {
            var numbers = NumbersOf(zodiacs[k % zodiacs.Length]);
            return numbers[(t + k / zodiacs.Length) % numbers.Count];
        }).ToArray());

    /// <summary>
    /// Draws where <paramref name="hot"/> is in every draw, <paramref name="cold"/> in none and the
    /// ten others each in 18 of 30 draws (six a draw, rotating).
    /// </summary>
    public static List<LotteryIssue> HotAndCold(string series, string hot, string cold, int from = 0, int count = 30)
    {
        var others = Zodiacs.Where(z => z != hot && z != cold).ToArray();
        return Enumerable.Range(from, count)
            .Select(t => OfZodiacs(series, t, new[] { hot }.Concat(Enumerable.Range(0, 6).Select(k => others[(6 * t + k) % 10])).ToArray()))
            .ToList();
    }

    /// <summary>
    /// Draws whose specials alternate 马 / 鼠 (six zodiacs apart, whatever the year), 马 first, each
    /// zodiac's numbers in turn; the six other balls are the first numbers of 牛 虎 兔 龙 蛇 羊.
    /// </summary>
    public static List<LotteryIssue> AlternatingHorseRat(string series, int count)
    {
        var horse = NumbersOf("马");
        var rat = NumbersOf("鼠");
        var regular = new[] { "牛", "虎", "兔", "龙", "蛇", "羊" }.Select(z => NumbersOf(z)[0]).ToArray();
        return Enumerable.Range(0, count).Select(t =>
            Issue(series, t, regular.Append(t % 2 == 0 ? horse[t / 2 % horse.Count] : rat[t / 2 % rat.Count]).ToArray())).ToList();
    }

    /// <summary>
    /// The app's path: MobileLotteryApiClient.FetchRecentAsync returns newest first and
    /// TemaViewModel hands that list to GlobalDataManager.SyncDataFromIssuesAsync.
    /// </summary>
    public static Task SyncAsync(IEnumerable<LotteryIssue> oldestFirst) =>
        GlobalDataManager.SyncDataFromIssuesAsync(oldestFirst.OrderByDescending(i => i.DrawTime).ToList());
}

/// <summary>The zodiac engines as MauiProgram wires them, over the table the app fills.</summary>
internal sealed class ZodiacEngines
{
    public readonly DataContainerZodiacProvider Provider;
    public readonly ZodiacAnalysisServiceNew Analysis;
    public readonly MarkovPredictionService Markov;
    public readonly AprioriMiningService Apriori;
    public readonly AnomalyDetectionService Anomaly;

    public ZodiacEngines()
    {
        // MauiProgram registers a second, never-filled DataContainer as IDataContainer; the
        // engines are meant to read the table GlobalDataManager fills.
        Provider = new DataContainerZodiacProvider(GlobalDataManager.DataContainer);
        Analysis = new ZodiacAnalysisServiceNew(Provider, new ZodiacConfigService("生肖.ini"));
        Markov = new MarkovPredictionService(Provider, Analysis);
        Apriori = new AprioriMiningService(Provider, Analysis);
        Anomaly = new AnomalyDetectionService(Provider, Analysis);
    }
}
