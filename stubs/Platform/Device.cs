// Stand-in for the iOS device services MAUI reads at run time (DeviceInfo, AppInfo, Clipboard, Launcher,
// Browser, Connectivity), which the net10.0 MAUI package leaves unimplemented. The device reports what an
// iOS simulator would (platform iOS, phone idiom, virtual device); opened addresses are recorded, not shown.
using System.Reflection;
using Microsoft.Maui.Networking;

namespace TalleNia.Platform;

internal sealed class StubDeviceInfo : IDeviceInfo
{
    public string Model => "iPhone";
    public string Manufacturer => "Apple";
    public string Name => Environment.MachineName;
    public string VersionString => "18.0";
    public Version Version => new(18, 0);
    public DevicePlatform Platform => DevicePlatform.iOS;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

internal sealed class StubAppInfo : IAppInfo
{
    private static readonly Assembly App = Assembly.GetEntryAssembly() ?? typeof(StubAppInfo).Assembly;

    public string PackageName => "com.tallenia.app";
    public string Name => "TalleNia";

    /// <summary>The entry assembly's informational version without a source-revision suffix (CFBundleShortVersionString's stand-in).</summary>
    public string VersionString
    {
        get
        {
            var info = App.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info))
                return info.Split('+')[0];
            return App.GetName().Version?.ToString(3) ?? "1.0.0";
        }
    }

    public Version Version => Version.TryParse(VersionString.Split('-')[0], out var v) ? v : new Version(1, 0, 0);
    public string BuildString => (App.GetName().Version?.Revision ?? 0).ToString();
    public void ShowSettingsUI() => PlatformStubs.RecordOpened(new Uri("app-settings:"));
    public AppTheme RequestedTheme => PlatformStubs.RequestedTheme;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

/// <summary>Clipboard: one text value in memory.</summary>
internal sealed class StubClipboard : IClipboard
{
    private volatile string? _text;

    public bool HasText => !string.IsNullOrEmpty(_text);

    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? text)
    {
        _text = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(_text);
}

/// <summary>Launcher: every address "opens" (is recorded in PlatformStubs.OpenedUris).</summary>
internal sealed class StubLauncher : ILauncher
{
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(uri is not null);

    public Task<bool> OpenAsync(Uri uri)
    {
        PlatformStubs.RecordOpened(uri);
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        ArgumentNullException.ThrowIfNull(request?.File);
        PlatformStubs.RecordOpened(new Uri(Path.GetFullPath(request.File.FullPath)));
        return Task.FromResult(true);
    }

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

internal sealed class StubBrowser : IBrowser
{
    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
    {
        PlatformStubs.RecordOpened(uri);
        return Task.FromResult(true);
    }
}

/// <summary>Connectivity: the machine's network as internet over ethernet (the stand-in servers are local).</summary>
internal sealed class StubConnectivity : IConnectivity
{
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];
    public NetworkAccess NetworkAccess => NetworkAccess.Internet;

    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged
    {
        add { }
        remove { }
    }
}
