/*
 * Computes four strings over the newest 50 issues: how often the special zodiac is also among the
 * six regular zodiacs, the three number pairs drawn together most often, the regular position
 * whose last digit most often matches the special ball's, and pairs made from the aggregator's
 * core numbers. Each is a bound property, so the view refreshes on assignment.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Data.Models;
using Microsoft.Maui;
using TalleNia.Modules.Core;

namespace TalleNia.Modules.Implements.Gameplays;

/// <summary>
/// 正特连码模块：近期正码与特码的生肖亲和度、同期共现最多的号码对、与特码同尾最多的正码位置，
/// 以及由多源碰撞核心号码组成的连码推荐。
/// </summary>
public partial class ZhengTeLianMaModule : ModuleBase
{
    /// <summary>统计的期数</summary>
    private const int WindowSize = 50;

    private ZhengTeLianMaView? _view;

    public override string Id => "zhengte_lianma";
    public override string Name => "正特连码";
    public override string Description => "正码与特码的亲和度、常见连码与位置洞察，附 AI 连码推荐。";

    public ZhengTeLianMaModule()
    {
        Metadata = new ModuleMetadata
        {
            Category = "Gameplays",
            Icon = "analysis"
        };
    }

    [ObservableProperty]
    private string affinityScore = string.Empty;

    [ObservableProperty]
    private string commonPairs = string.Empty;

    [ObservableProperty]
    private string positionalInsight = string.Empty;

    [ObservableProperty]
    private string aiPrediction = string.Empty;

    public override IView GetView() => _view ??= new ZhengTeLianMaView { BindingContext = this };

    public override Task OnDataUpdatedAsync(List<LotteryIssue> issues)
    {
        var window = issues.Take(WindowSize).ToList();
        // With no issues, the previous strings stay on screen.
        if (window.Count == 0) return Task.CompletedTask;

        // 正特亲和度：特码生肖出现在正码生肖中的期数占比
        int sameZodiac = window.Count(i => !string.IsNullOrEmpty(i.Animal7)
            && new[] { i.Animal1, i.Animal2, i.Animal3, i.Animal4, i.Animal5, i.Animal6 }.Contains(i.Animal7));
        AffinityScore = $"正特亲和度：{sameZodiac * 100.0 / window.Count:0.#}%（近{window.Count}期特肖落入正肖 {sameZodiac} 次）";

        // 常见连码：同期 7 个号码中两两共现次数最多的号码对
        var pairCounts = new Dictionary<(int, int), int>();
        foreach (var issue in window)
        {
            // Balls that won't parse or aren't positive are dropped and duplicates removed. The
            // list is sorted so each pair is keyed smaller number first. Seven distinct numbers
            // give 21 pairs per issue.
            var nums = issue.Numbers.Select(b => int.TryParse(b, out var n) ? n : 0).Where(n => n > 0).Distinct().OrderBy(n => n).ToList();
            for (int a = 0; a < nums.Count; a++)
                for (int b = a + 1; b < nums.Count; b++)
                    pairCounts[(nums[a], nums[b])] = pairCounts.GetValueOrDefault((nums[a], nums[b])) + 1;
        }
        // Equal counts are ordered by the smaller pair. Numbers print zero-padded, e.g. "03-17×5".
        var topPairs = pairCounts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Take(3)
            .Select(kv => $"{kv.Key.Item1:D2}-{kv.Key.Item2:D2}×{kv.Value}");
        CommonPairs = "常见连码：" + string.Join("  ", topPairs);

        // 位置洞察：哪个正码位置与特码同尾最多
        var tailHits = Enumerable.Range(0, 6).Select(pos => window.Count(i =>
            int.TryParse(i.Numbers[pos], out var n) && int.TryParse(i.Ball7, out var s) && n % 10 == s % 10)).ToList();
        // On a tie, IndexOf picks the earliest position, so 正一 wins over 正四 when their counts are
        // equal.
        var bestPos = tailHits.IndexOf(tailHits.Max());
        PositionalInsight = $"位置洞察：正{"一二三四五六"[bestPos]}与特码同尾最多（{tailHits[bestPos]} 次）";

        // AI 连码推荐：多源碰撞的核心号码两两成组
        var core = RecommendationAggregator.Instance.GetCoreNumbers().Take(6).ToList();
        // Up to six core numbers are paired in order. An odd leftover is dropped, so five numbers
        // give two pairs.
        AiPrediction = core.Count >= 2
            ? "AI 连码推荐：" + string.Join("  ", core.Chunk(2).Where(c => c.Length == 2).Select(c => $"{c[0]:D2}-{c[1]:D2}"))
            : "AI 连码推荐：暂无多源碰撞数据";

        return Task.CompletedTask;
    }
}
