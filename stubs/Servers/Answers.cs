// Stands in for the thinking behind two outside hosts: the LLM (any OpenAI-compatible
// /chat/completions provider: DeepSeek, OpenAI, Ollama …) and the own backend's chat advisor
// (/api/chat/ask). It is no model: it reads the numbers 1-49 and the zodiac names in what it was
// asked and answers about those (counts, most frequent, the zodiac of each number), so every reply
// follows from its prompt.
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using CP_ChartAnalysis.Business.Helpers;

namespace TalleNia.StubServers;

/// <summary>JSON output options: web defaults (camelCase) with Chinese left unescaped.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}

public sealed class PromptCount
{
    public static readonly string ZodiacChars = string.Concat(ZodiacMappingHelper.GetAllZodiacs());

    // A number 1-49 (one or two digits) standing alone: not part of a longer number, a decimal, a
    // word such as "CBMO5HK" or an issue id, and not a count or rank ("10期", "3次", "第2").
    static readonly Regex NumberToken = new(
        @"(?<![0-9A-Za-z.第])(0?[1-9]|[1-4][0-9])(?![0-9A-Za-z.%]|\s*(?:期|次|个|天|年|月|日|倍|位|条|名|分钟|小时|周))",
        RegexOptions.Compiled);

    public int NumberTotal { get; private init; }
    public int ZodiacTotal { get; private init; }
    /// <summary>Number → times seen, most frequent first (ties: smaller number first).</summary>
    public List<KeyValuePair<int, int>> Numbers { get; private init; } = new();
    /// <summary>Zodiac → times seen, most frequent first (ties: zodiac order).</summary>
    public List<KeyValuePair<string, int>> Zodiacs { get; private init; } = new();

    public bool IsEmpty => NumberTotal == 0 && ZodiacTotal == 0;

    public static PromptCount Of(string text)
    {
        text ??= string.Empty;
        var nums = NumberToken.Matches(text).Select(m => int.Parse(m.Groups[1].Value)).ToList();
        var zods = text.Where(c => ZodiacChars.Contains(c)).Select(c => c.ToString()).ToList();
        return new PromptCount
        {
            NumberTotal = nums.Count,
            ZodiacTotal = zods.Count,
            Numbers = nums.GroupBy(n => n).Select(g => new KeyValuePair<int, int>(g.Key, g.Count()))
                          .OrderByDescending(p => p.Value).ThenBy(p => p.Key).ToList(),
            Zodiacs = zods.GroupBy(z => z).Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))
                          .OrderByDescending(p => p.Value).ThenBy(p => ZodiacChars.IndexOf(p.Key[0])).ToList(),
        };
    }

    public int[] TopNumbers(int n) => Numbers.Take(n).Select(p => p.Key).ToArray();
    public string[] TopZodiacs(int n) => Zodiacs.Take(n).Select(p => p.Key).ToArray();
}

public static class Answers
{
    // Counts are written right next to CJK characters ("3次"), and numbers the reply names are written
    // unpadded and space/comma separated ("7, 12"), so a caller that pulls the numbers 1-49 out of the
    // reply (TemaViewModel.ExtractNumbersFromText, \b-delimited) finds the named numbers and not the counts.

    /// <summary>The plain-text analysis of a prompt.</summary>
    public static string Describe(PromptCount c, Draws.ZodiacBook book)
    {
        var sb = new StringBuilder();
        if (c.IsEmpty)
        {
            sb.Append("问题中没有出现号码(1-49)或生肖名，无从统计。请在提问中写出号码或生肖，例如“7 12 33 马 羊”。");
            return sb.ToString();
        }
        sb.AppendLine($"提问中共出现号码{c.NumberTotal}个(不同号码{c.Numbers.Count}个)，生肖名{c.ZodiacTotal}个(不同生肖{c.Zodiacs.Count}个)。");
        if (c.Numbers.Count > 0)
        {
            sb.AppendLine("出现最多的号码: " + string.Join(", ", c.Numbers.Take(5).Select(p => p.Key)));
            sb.AppendLine("其次数: " + string.Join("，", c.Numbers.Take(5).Select(p => $"{p.Key:D2}号{p.Value}次")));
            var byZodiac = c.Numbers.GroupBy(p => book.Of(p.Key, DateTime.Now))
                                    .Select(g => $"{g.Key}({string.Join(" ", g.Select(p => p.Key.ToString("D2") + "号"))})");
            sb.AppendLine("号码对应今年生肖: " + string.Join("，", byZodiac));
        }
        if (c.Zodiacs.Count > 0)
        {
            sb.AppendLine("出现最多的生肖: " + string.Join("、", c.Zodiacs.Take(3).Select(p => $"{p.Key}{p.Value}次")));
            var missing = PromptCount.ZodiacChars.Select(ch => ch.ToString()).Where(z => c.Zodiacs.All(p => p.Key != z)).ToList();
            if (missing.Count > 0) sb.AppendLine("未被提到的生肖: " + string.Join("、", missing));
        }
        sb.Append("以上仅为对提问内容的计数，不构成任何预测。");
        return sb.ToString();
    }

    /// <summary>
    /// The reply to an OpenAI-style message list. The user turns are read; when they hold no number or
    /// zodiac (e.g. the data sits in the system turn), the whole conversation is read. A caller that asks
    /// for a format gets it: the MivaVik JSON (system prompt names quantumResonanceMap), a [LESSON] line
    /// (AIPlaybookService), a &lt;thought&gt; block when a reasoning trace is asked for (deep_analysis).
    /// </summary>
    public static string Complete(IReadOnlyList<(string Role, string Content)> messages)
    {
        string user = string.Join("\n", messages.Where(m => m.Role == "user").Select(m => m.Content));
        string all = string.Join("\n", messages.Select(m => m.Content));
        var count = PromptCount.Of(user);
        if (count.IsEmpty) count = PromptCount.Of(all);
        var book = new Draws.ZodiacBook();

        if (all.Contains("quantumResonanceMap")) return MivaVikJson(count, user);

        var sb = new StringBuilder();
        if (all.Contains("推理链条") || all.Contains("Reasoning Trace"))
            sb.AppendLine($"<thought>读取提问中的号码{count.NumberTotal}个、生肖名{count.ZodiacTotal}个，按出现次数排序后取前几位。</thought>");
        sb.AppendLine(Describe(count, book));
        if (all.Contains("[LESSON]"))
        {
            string focus = count.Zodiacs.Count > 0 ? string.Join("/", count.TopZodiacs(2)) : "所列期号";
            sb.AppendLine($"[LESSON] 复盘:{focus}相关的研判连续未中:下期降低{focus}的权重并扩大观察窗口");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>The JSON MivaVikIntelligenceEngine.TryParseJson expects, filled from the prompt's counts.</summary>
    static string MivaVikJson(PromptCount c, string user)
    {
        var next = Regex.Match(user, @"下一期目标】:\s*(\S+)").Groups[1].Value;
        var issues = new List<string>();
        for (int i = 0; i < 3; i++) issues.Add(string.IsNullOrEmpty(next) ? $"+{i + 1}" : Step(next, i));
        int max = Math.Max(1, c.Zodiacs.Select(p => p.Value).DefaultIfEmpty(0).Max());
        var rows = PromptCount.ZodiacChars.Select(ch =>
        {
            double v = (double)c.Zodiacs.FirstOrDefault(p => p.Key == ch.ToString()).Value / max;
            return new { symbol = ch.ToString(), intensityMap = new[] { Math.Round(v, 2), Math.Round(v * 0.7, 2), Math.Round(v * 0.5, 2) } };
        }).ToList();
        string topZ = c.Zodiacs.Count > 0 ? string.Join("、", c.TopZodiacs(3)) : "无";
        string topN = c.Numbers.Count > 0 ? string.Join(", ", c.TopNumbers(5)) : "无";
        var doc = new
        {
            conclusion = $"提示中出现最多的生肖: {topZ}；号码: {topN}",
            evidenceNodes = c.Zodiacs.Take(3).Select(p => new { source = "提示计数", observation = $"{p.Key}出现{p.Value}次", significance = p.Value == max ? "最高频" : "次高频" })
                             .Concat(c.Numbers.Take(2).Select(p => new { source = "提示计数", observation = $"{p.Key:D2}号出现{p.Value}次", significance = "号码频次" })).ToList(),
            riskAssessment = c.IsEmpty ? "提示中没有号码或生肖，无法评估" : $"样本仅为提示中的{c.NumberTotal + c.ZodiacTotal}个记号，代表性有限",
            tacticalAction = c.Zodiacs.Count > 0 ? $"关注 {topZ}" : "补充数据后再研判",
            quantumResonanceMap = new { issues, rows },
            confidenceScore = Math.Round(Math.Min(0.9, 0.3 + 0.02 * (c.NumberTotal + c.ZodiacTotal)), 2),
            focusTags = c.TopZodiacs(3).ToList(),
            selfCorrectionNote = $"本次依据提示中的{c.ZodiacTotal}个生肖名和{c.NumberTotal}个号码计数得出",
        };
        return JsonSerializer.Serialize(doc, Json.Options);
    }

    /// <summary>Adds <paramref name="by"/> to the trailing digits of an issue id, keeping their width.</summary>
    static string Step(string id, int by)
    {
        var m = Regex.Match(id, @"(\d+)$");
        if (!m.Success || by == 0) return id;
        return id[..m.Index] + (long.Parse(m.Value) + by).ToString().PadLeft(m.Length, '0');
    }
}
