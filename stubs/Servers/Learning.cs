// Stands in for two learning hosts: the training sync service (setting DataSyncServerUrl,
// DataSyncService: POST /api/training/audit/batch, GET /api/training/weights) and the own backend's
// shared skills (MobileLotteryApiClient.PostSkillAsync / GetGlobalSkillsAsync:
// /api/training/skills/report and /api/training/skills/global). Everything is kept in memory for the
// life of the process.
using System.Security.Cryptography;
using System.Text;
using CP_ChartAnalysis.Business.Analysis;
using CP_ChartAnalysis.Business.Models.AI;

namespace TalleNia.StubServers;

public sealed class TrainingStore
{
    readonly object _lock = new();
    // Each sync re-sends the device's latest 100 audits, so audits are kept once per
    // (device, lottery, issue, time).
    readonly Dictionary<(string Device, string Lottery, string Issue, DateTime Created), TrainingAuditItem> _audits = new();
    DateTime _updatedUtc = DateTime.UtcNow;

    /// <summary>The signature DataSyncService.ComputeSignature puts on a package.</summary>
    public static string Sign(TrainingAuditPackage p)
    {
        var content = $"{p.DeviceId}|{p.GeneratedUtc.Ticks}|{p.Audits?.Count ?? 0}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("YOUR_SIGNING_KEY"));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(content)));
    }

    /// <summary>Stores the package's audits; returns how many were new.</summary>
    public int Add(TrainingAuditPackage p)
    {
        lock (_lock)
        {
            int added = 0;
            foreach (var a in p.Audits ?? new())
            {
                if (_audits.TryAdd((p.DeviceId, a.LotteryType, a.Issue, a.CreatedUtc), a)) added++;
            }
            if (added > 0) _updatedUtc = DateTime.UtcNow;
            return added;
        }
    }

    /// <summary>
    /// The weights handed to every device, worked out from all audits received (all devices):
    /// h = hit rate = audits with HitLabel 1 / all audits.
    /// - No audits yet: ScoringWeights.Default, unchanged.
    /// - Otherwise start from ScoringWeights.Default and EvolveTowards Conservative when h ≥ 0.5
    ///   (what is hitting is kept steady) or Aggressive when h &lt; 0.5 (trend weights raised), by
    ///   ratio |h − 0.5| × 2 (no move at 50 %, the full profile at 0 % or 100 %).
    /// - HitRateWeight = 0.10 + 0.20·h; ConsecutiveHitWeight = 1 + 2·h (2.0, the default, at 50 %).
    /// GlobalWeights gives the hit rate per lottery type and overall ("All"); WeightsVersion changes
    /// whenever the audit count or hit count does.
    /// </summary>
    public WeightsResponse Weights(string? device)
    {
        lock (_lock)
        {
            var all = _audits.Values.ToList();
            int n = all.Count, hits = all.Count(a => a.HitLabel == 1);
            int mine = string.IsNullOrEmpty(device) ? 0 : _audits.Keys.Count(k => k.Device == device);
            var w = ScoringWeights.Default;
            var global = new Dictionary<string, double>();
            if (n > 0)
            {
                double h = (double)hits / n;
                w.EvolveTowards(h >= 0.5 ? ScoringWeights.Conservative : ScoringWeights.Aggressive, Math.Abs(h - 0.5) * 2);
                foreach (var prop in typeof(ScoringWeights).GetProperties().Where(x => x.PropertyType == typeof(double) && x.CanWrite))
                    prop.SetValue(w, Math.Round((double)prop.GetValue(w)!, 4));
                w.HitRateWeight = Math.Round(0.10 + 0.20 * h, 4);
                w.ConsecutiveHitWeight = Math.Round(1 + 2 * h, 4);
                foreach (var g in all.GroupBy(a => string.IsNullOrEmpty(a.LotteryType) ? "?" : a.LotteryType))
                    global[g.Key] = Math.Round((double)g.Count(a => a.HitLabel == 1) / g.Count(), 4);
                global["All"] = Math.Round(h, 4);
            }
            return new WeightsResponse
            {
                Success = true,
                UpdatedUtc = _updatedUtc,
                GlobalWeights = global,
                Weights = w,
                WeightsVersion = $"stub-{n}-{hits}",
                Message = n == 0
                    ? "尚未收到审计数据，返回默认权重"
                    : $"基于{n}条审计(命中{hits}条，命中率{100.0 * hits / n:F1}%)计算；本设备提交{mine}条",
            };
        }
    }
}

public sealed record SkillReport(string? LotteryType, string? SkillContent, double WinRate, string? DeviceId);

public sealed class SkillStore
{
    sealed class Entry
    {
        public required string LotteryType, SkillContent;
        public double WinRate;
        public int Reports;
        public HashSet<string> Devices = new();
        public DateTime LastReportedUtc;
    }

    readonly object _lock = new();
    readonly Dictionary<(string, string), Entry> _skills = new();

    public void Add(SkillReport r)
    {
        lock (_lock)
        {
            var key = (r.LotteryType ?? "", r.SkillContent!.Trim());
            if (!_skills.TryGetValue(key, out var e))
                _skills[key] = e = new Entry { LotteryType = key.Item1, SkillContent = key.Item2 };
            e.WinRate = Math.Max(e.WinRate, r.WinRate);
            e.Reports++;
            if (!string.IsNullOrEmpty(r.DeviceId)) e.Devices.Add(r.DeviceId);
            e.LastReportedUtc = DateTime.UtcNow;
        }
    }

    /// <summary>The skills reported for a lottery type (all types when none is given), best win rate first.</summary>
    public List<object> Global(string? lotteryType)
    {
        lock (_lock)
        {
            return _skills.Values
                .Where(e => string.IsNullOrEmpty(lotteryType) || e.LotteryType == lotteryType)
                .OrderByDescending(e => e.WinRate).ThenByDescending(e => e.Reports).ThenByDescending(e => e.LastReportedUtc)
                .Take(50)
                .Select(e => (object)new { skillContent = e.SkillContent, lotteryType = e.LotteryType, winRate = e.WinRate, reports = e.Reports, devices = e.Devices.Count, lastReportedUtc = e.LastReportedUtc })
                .ToList();
        }
    }
}
