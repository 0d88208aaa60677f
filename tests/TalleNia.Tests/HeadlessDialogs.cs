using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace TalleNia.Tests;

/// <summary>
/// A page shown as the only window of the current application, with its alerts, prompts and action
/// sheets answered by the test through MAUI's own hook for hosts (the keyed DisplayAlert /
/// DisplayPrompt / DisplayActionSheet delegates in the window's MauiContext). Headless, a page has no
/// platform view, so the window and pages get handlers that make none. Dispose puts the previous
/// current application back.
/// </summary>
internal sealed class HeadlessDialogs : IDisposable
{
    /// <summary>Every dialog shown, in order: "title|message".</summary>
    public List<string> Shown { get; } = new();
    /// <summary>What the user types; by default nothing, so the prompt's initial value is accepted.</summary>
    public Func<PromptArguments, string> Prompt { get; set; } = a => a.InitialValue;
    /// <summary>The alert button pressed (true = accept).</summary>
    public Func<AlertArguments, bool> Alert { get; set; } = _ => true;
    /// <summary>The action sheet button pressed; by default cancel.</summary>
    public Func<ActionSheetArguments, string> ActionSheet { get; set; } = a => a.Cancel;

    readonly Application _saved = Application.Current;
    MauiContext _context;

    public static Task<HeadlessDialogs> ShowAsync(Page root) => TestApp.OnMain(() =>
    {
        var d = new HeadlessDialogs();
        var services = new ServiceCollection();
        services.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert",
            (_, _) => (_, a) => Task.FromResult(d.Record(a.Title, a.Message, d.Alert(a))));
        services.AddKeyedSingleton<Func<Page, PromptArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayPrompt",
            (_, _) => (_, a) => Task.FromResult(d.Record(a.Title, a.Message, d.Prompt(a))));
        services.AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayActionSheet",
            (_, _) => (_, a) => Task.FromResult(d.Record(a.Title, string.Join("/", a.Buttons), d.ActionSheet(a))));
        d._context = new MauiContext(services.BuildServiceProvider());

        var window = (Window)((IApplication)new OneWindowApp(root)).CreateWindow(new ActivationState(d._context));
        var handler = new HeadlessWindowHandler();
        handler.SetMauiContext(d._context);
        window.Handler = handler;
        d.Attach(root);
        return d;
    });

    /// <summary>A page from the app's container, built while the app (with its resources) is the current application.</summary>
    public static Task<T> PageFromContainer<T>() where T : Page => WithAppResources(TestApp.Get<T>);

    /// <summary>Builds pages on the UI thread while the app (with its resources) is the current application.</summary>
    public static Task<T> WithAppResources<T>(Func<T> build) => TestApp.OnMain(() =>
    {
        var saved = Application.Current;
        Application.Current = (Application)TestApp.Get<IApplication>();
        try { return build(); }
        finally { Application.Current = saved; }
    });

    /// <summary>Gives a page a handler (as the platform does when it shows one), so its dialogs are sent.</summary>
    public void Attach(Page page)
    {
        var handler = new HeadlessViewHandler();
        handler.SetMauiContext(_context);
        page.Handler = handler;
    }

    T Record<T>(string title, string message, T answer)
    {
        lock (Shown) Shown.Add(title + "|" + message);
        return answer;
    }

    public void Dispose() => Application.Current = _saved;

    sealed class OneWindowApp(Page root) : Application
    {
        protected override Window CreateWindow(IActivationState activationState) => new(root);
    }

    sealed class HeadlessWindowHandler : WindowHandler
    {
        protected override object CreatePlatformElement() => new();
    }

    sealed class HeadlessViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, HeadlessViewHandler>())
    {
        protected override object CreatePlatformView() => new();
    }
}
