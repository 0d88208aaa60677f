// Stand-in for iOS's NSUserDefaults (Preferences), Keychain (SecureStorage) and app folders (FileSystem),
// which the net10.0 MAUI package leaves unimplemented. Values persist in JSON files under
// LocalApplicationData/TalleNia (HOME / XDG_DATA_HOME decide where that is; the path is read on every
// call, so a test that points HOME elsewhere gets a fresh store).
using System.Globalization;
using System.Text.Json;

namespace TalleNia.Platform;

/// <summary>A JSON file of sections of string values; each call reads and rewrites the file under one lock.</summary>
internal sealed class JsonFileStore(string fileName)
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly object _gate = new();

    public string FilePath => Path.Combine(PlatformStubs.AppDataDirectory, fileName);

    public T Read<T>(Func<Dictionary<string, Dictionary<string, string>>, T> read)
    {
        lock (_gate)
            return read(Load());
    }

    public T Update<T>(Func<Dictionary<string, Dictionary<string, string>>, T> update)
    {
        lock (_gate)
        {
            var data = Load();
            var result = update(data);
            Save(data);
            return result;
        }
    }

    private Dictionary<string, Dictionary<string, string>> Load()
    {
        var path = FilePath;
        if (!File.Exists(path))
            return new();
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) ?? new();
        }
        catch (JsonException)
        {
            return new(); // a damaged file reads as empty, as a lost defaults store would
        }
    }

    private void Save(Dictionary<string, Dictionary<string, string>> data)
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(data, Options));
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temp, path, overwrite: true);
    }
}

/// <summary>Preferences: typed values per shared name, kept in preferences.json.</summary>
internal sealed class FilePreferences : IPreferences
{
    private readonly JsonFileStore _store = new("preferences.json");

    /// <summary>
    /// Each shared name, including null, becomes one section of the single preferences.json file,
    /// whereas iOS keeps a named store as its own NSUserDefaults suite.
    /// </summary>
    private static string Section(string? sharedName) => sharedName ?? string.Empty;

    public bool ContainsKey(string key, string? sharedName = null) =>
        _store.Read(d => d.TryGetValue(Section(sharedName), out var s) && s.ContainsKey(key));

    public void Remove(string key, string? sharedName = null) =>
        _store.Update(d => d.TryGetValue(Section(sharedName), out var s) && s.Remove(key));

    public void Clear(string? sharedName = null) => _store.Update(d => d.Remove(Section(sharedName)));

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        var text = Encode(value);
        _store.Update(d =>
        {
            if (text is null)
                return d.TryGetValue(Section(sharedName), out var old) && old.Remove(key);
            if (!d.TryGetValue(Section(sharedName), out var section))
                d[Section(sharedName)] = section = new();
            section[key] = text;
            return true;
        });
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        CheckSupported(typeof(T));
        var text = _store.Read(d => d.TryGetValue(Section(sharedName), out var s) && s.TryGetValue(key, out var v) ? v : null);
        if (text is null)
            return defaultValue;
        try
        {
            return (T)Decode(text, typeof(T));
        }
        catch (FormatException)
        {
            return defaultValue;
        }
        catch (OverflowException)
        {
            return defaultValue;
        }
    }

    private static string? Encode<T>(T value)
    {
        CheckSupported(typeof(T));
        return value switch
        {
            null => null,
            DateTime dt => dt.ToBinary().ToString(CultureInfo.InvariantCulture),
            DateTimeOffset dto => dto.ToString("O", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
    }

    private static object Decode(string text, Type type)
    {
        if (type == typeof(string)) return text;
        if (type == typeof(DateTime)) return DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture));
        if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        if (type == typeof(bool)) return bool.Parse(text);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    private static readonly Type[] Supported =
        [typeof(string), typeof(bool), typeof(int), typeof(long), typeof(double), typeof(float), typeof(DateTime), typeof(DateTimeOffset)];

    private static void CheckSupported(Type type)
    {
        if (!Supported.Contains(type))
            throw new NotSupportedException($"Value type '{type}' is not supported by Preferences.");
    }
}

/// <summary>SecureStorage: string values kept in securestorage.json (owner-only file mode; the keychain's stand-in).</summary>
internal sealed class FileSecureStorage : ISecureStorage
{
    private const string Section = "keychain";
    private readonly JsonFileStore _store = new("securestorage.json");

    public Task<string?> GetAsync(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return Task.FromResult(_store.Read(d => d.TryGetValue(Section, out var s) && s.TryGetValue(key, out var v) ? v : null));
    }

    public Task SetAsync(string key, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(value);
        _store.Update(d =>
        {
            if (!d.TryGetValue(Section, out var s))
                d[Section] = s = new();
            s[key] = value;
            return true;
        });
        return Task.CompletedTask;
    }

    public bool Remove(string key) => _store.Update(d => d.TryGetValue(Section, out var s) && s.Remove(key));

    public void RemoveAll() => _store.Update(d => d.Remove(Section));
}

/// <summary>FileSystem: app data and cache folders under LocalApplicationData/TalleNia; package files beside the program.</summary>
internal sealed class StubFileSystem : IFileSystem
{
    public string AppDataDirectory => Ensure(PlatformStubs.AppDataDirectory);

    public string CacheDirectory => Ensure(Path.Combine(PlatformStubs.AppDataDirectory, "Cache"));

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(FindPackageFile(filename)
            ?? throw new FileNotFoundException($"App package file not found: {filename}", filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(FindPackageFile(filename) is not null);

    /// <summary>MauiAsset files (Resources/Raw) are looked up in the program folder, by logical name or under Resources/Raw.</summary>
    private static string? FindPackageFile(string filename)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filename);
        var relative = filename.Replace('\\', '/').TrimStart('/');
        foreach (var candidate in new[]
                 {
                     Path.Combine(AppContext.BaseDirectory, relative),
                     Path.Combine(AppContext.BaseDirectory, "Resources", "Raw", relative),
                 })
        {
            if (File.Exists(candidate))
                return candidate;
        }
        return null;
    }

    private static string Ensure(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }
}
