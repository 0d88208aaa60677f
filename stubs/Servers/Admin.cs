// Stands in for the own backend's admin and feedback parts (setting ApiBaseUrl):
//   the customer list and revoke of TalleNia's CustomerAdminService (/api/admin/customers…),
//   the notices of NoticeAdminService (/api/admin/notices…) and SettingsViewModel's feedback (/api/feedback).
// Everything is kept in memory for the life of the process. The customers are made records (like the
// draws): the licence stand-in grants nothing, so no real customer ever comes into being.
using System.Security.Cryptography;
using System.Text;

namespace TalleNia.StubServers;

/// <summary>A row of CustomerListItemDto, as the app reads it.</summary>
public sealed class Customer
{
    public string LicenseId { get; init; } = "";
    public string UserName { get; init; } = "";
    public string Type { get; init; } = "";
    public bool IsOnline { get; set; }
    public bool IsRevoked { get; set; }
    public string CompanyName { get; init; } = "";
    public string ContactPhone { get; init; } = "";
    public string MachineFingerprint { get; init; } = "";
    public string CurrentGameDisplay { get; init; } = "";
    public string CustomerTags { get; init; } = "";
    public DateTime ExpirationDate { get; init; }
}

public sealed class CustomerStore
{
    readonly object _lock = new();
    readonly List<Customer> _customers = new();

    /// <summary>60 customers whose licences end every other day from 20 days ago on (at noon), in LicenseId order.</summary>
    public CustomerStore()
    {
        string[] types = { "月卡", "季卡", "年卡", "永久" }, games = { "新澳门六合彩", "香港六合彩", "澳门5分彩" };
        var today = DateTime.Today;
        for (int i = 1; i <= 60; i++)
        {
            var fp = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("customer-" + i)))[..16];
            _customers.Add(new Customer
            {
                LicenseId = $"LIC-{i:D4}",
                UserName = $"客户{i:D2}",
                Type = types[i % types.Length],
                IsOnline = i % 3 == 0,
                CompanyName = i % 2 == 0 ? $"工作室{i % 7 + 1}" : "",
                ContactPhone = $"138{i:D8}",
                MachineFingerprint = fp,
                CurrentGameDisplay = games[i % games.Length],
                CustomerTags = i % 5 == 0 ? "重点" : "",
                ExpirationDate = today.AddDays(2 * i - 22).AddHours(12),
            });
        }
    }

    /// <summary>
    /// One page (1-based) of the customers whose user name, company, phone, fingerprint or tags contain
    /// <paramref name="search"/>, and, with <paramref name="daysToExpire"/>, whose licence ends between
    /// now and that many days from now.
    /// </summary>
    public List<Customer> Page(int page, int pageSize, string? search, int? daysToExpire)
    {
        var now = DateTime.Now;
        lock (_lock)
        {
            IEnumerable<Customer> q = _customers;
            if (!string.IsNullOrWhiteSpace(search))
            {
                var s = search.Trim();
                q = q.Where(c => new[] { c.UserName, c.CompanyName, c.ContactPhone, c.MachineFingerprint, c.CustomerTags }
                    .Any(f => f.Contains(s, StringComparison.OrdinalIgnoreCase)));
            }
            if (daysToExpire.HasValue)
                q = q.Where(c => c.ExpirationDate > now && c.ExpirationDate <= now.AddDays(daysToExpire.Value));
            return q.Skip((Math.Max(1, page) - 1) * Math.Clamp(pageSize, 1, 100)).Take(Math.Clamp(pageSize, 1, 100)).ToList();
        }
    }

    /// <summary>Revokes the licence (and takes the customer offline); false when there is no such licence.</summary>
    public bool Revoke(string licenseId)
    {
        lock (_lock)
        {
            var c = _customers.FirstOrDefault(x => x.LicenseId == licenseId);
            if (c == null) return false;
            c.IsRevoked = true;
            c.IsOnline = false;
            return true;
        }
    }
}

/// <summary>A NoticeMessageDto / NoticeUpsertRequest.</summary>
public sealed record Notice(int Id, string? Category, int DisplayOrder, string? Content);

public sealed class NoticeStore
{
    readonly object _lock = new();
    readonly Dictionary<int, Notice> _notices = new();
    int _lastId;

    /// <summary>All notices, smallest DisplayOrder first (then by id).</summary>
    public List<Notice> All()
    {
        lock (_lock) return _notices.Values.OrderBy(n => n.DisplayOrder).ThenBy(n => n.Id).ToList();
    }

    /// <summary>Id 0 adds a notice under a new id; another id replaces that notice. Null when that id does not exist.</summary>
    public Notice? Upsert(Notice n)
    {
        lock (_lock)
        {
            if (n.Id != 0 && !_notices.ContainsKey(n.Id)) return null;
            var stored = n with { Id = n.Id == 0 ? ++_lastId : n.Id, Category = n.Category ?? "", Content = n.Content ?? "" };
            _notices[stored.Id] = stored;
            return stored;
        }
    }

    public bool Delete(int id)
    {
        lock (_lock) return _notices.Remove(id);
    }
}

/// <summary>The body SettingsViewModel.SubmitFeedbackAsync posts.</summary>
public sealed record Feedback(string? Content, string? MachineCode, string? AppVersion, string? Platform, string? LotteryType);

public sealed class FeedbackStore
{
    readonly object _lock = new();
    readonly List<(DateTime Received, Feedback Feedback)> _items = new();

    public int Add(Feedback f)
    {
        lock (_lock)
        {
            _items.Add((DateTime.Now, f));
            return _items.Count;
        }
    }

    public List<(DateTime Received, Feedback Feedback)> All()
    {
        lock (_lock) return _items.ToList();
    }
}
