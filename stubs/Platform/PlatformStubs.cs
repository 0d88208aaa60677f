// Stand-in for the part of iOS that MAUI relies on at run time and the net10.0 MAUI package leaves
// unimplemented. Install() puts each implementation in place through MAUI's own hooks: the public
// DispatcherProvider.SetCurrent and the internal SetDefault/SetCurrent/SetCustomImplementation methods of
// the Essentials classes (reached by reflection).
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Maui.Networking;

namespace TalleNia.Platform;

public static class PlatformStubs
{
    private static readonly object Gate = new();
    private static readonly ConcurrentQueue<Uri> Opened = new();
    private static UiDispatcher? _dispatcher;

    /// <summary>Folder of the persisted values and FileSystem.AppDataDirectory: LocalApplicationData/TalleNia.</summary>
    public static string AppDataDirectory
    {
        get
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(root))
                root = Path.GetTempPath();
            return Path.Combine(root, "TalleNia");
        }
    }

    /// <summary>The theme AppInfo.RequestedTheme reports (the system setting's stand-in).</summary>
    public static AppTheme RequestedTheme { get; set; } = AppTheme.Light;

    /// <summary>Every address handed to Launcher, Browser or AppInfo.ShowSettingsUI, in order.</summary>
    public static IReadOnlyList<Uri> OpenedUris => Opened.ToArray();

    /// <summary>Installs the dispatcher and every Essentials stand-in; later calls do nothing.</summary>
    public static void Install()
    {
        lock (Gate)
        {
            if (_dispatcher is not null)
                return;

            var dispatcher = new UiDispatcher();
            DispatcherProvider.SetCurrent(new UiDispatcherProvider(dispatcher));

            Hook(typeof(MainThread), "SetCustomImplementation",
                (Func<bool>)(() => dispatcher.IsOnUiThread),
                (Action<Action>)(action => dispatcher.Dispatch(action)));

            Hook(typeof(Preferences), "SetDefault", new FilePreferences());
            Hook(typeof(SecureStorage), "SetDefault", new FileSecureStorage());
            Hook(typeof(FileSystem), "SetCurrent", new StubFileSystem());
            Hook(typeof(DeviceInfo), "SetCurrent", new StubDeviceInfo());
            Hook(typeof(AppInfo), "SetCurrent", new StubAppInfo());
            Hook(typeof(Clipboard), "SetDefault", new StubClipboard());
            Hook(typeof(Launcher), "SetDefault", new StubLauncher());
            Hook(typeof(Browser), "SetDefault", new StubBrowser());
            Hook(typeof(Connectivity), "SetCurrent", new StubConnectivity());

            _dispatcher = dispatcher;
        }
    }

    internal static void RecordOpened(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        Opened.Enqueue(uri);
    }

    private static void Hook(Type owner, string method, params object[] args)
    {
        var types = owner.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == method && m.GetParameters().Length == args.Length)
            .Where(m => m.GetParameters().Zip(args).All(p => p.First.ParameterType.IsInstanceOfType(p.Second)))
            .ToList();
        if (types.Count != 1)
            throw new MissingMethodException(owner.FullName, method);
        types[0].Invoke(null, args);
    }
}
