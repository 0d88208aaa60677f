// Stand-in for what iOS's MauiUIApplicationDelegate is to the app: the platform application holding its
// services. The start (stubs/Host, the tests) sets IPlatformApplication.Current to one after building the app.
using Microsoft.Extensions.DependencyInjection;

namespace TalleNia.Platform;

/// <summary>The platform application holding the built app's services.</summary>
public sealed class PlatformApplication(IServiceProvider services) : IPlatformApplication
{
    public IServiceProvider Services => services;
    public IApplication Application => services.GetRequiredService<IApplication>();
}
