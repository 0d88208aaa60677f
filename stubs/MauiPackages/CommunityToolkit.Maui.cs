// Stand-in for the CommunityToolkit.Maui package, which no registry serves here: only the members TalleNia
// calls (UseMauiCommunityToolkit, EventToCommandBehavior, Expander, Popup + ShowPopupAsync,
// InvertedBoolConverter, Color.IsDark, FileSaver), and BackgroundColorTo, which nothing calls but which
// keeps CommunityToolkit.Maui.Extensions, a namespace two app files import. XAML reaches it through the
// toolkit's xmlns, http://schemas.microsoft.com/dotnet/2022/maui/toolkit.
using System.Globalization;
using System.Reflection;
using System.Windows.Input;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Behaviors")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Returns the builder unchanged; the real toolkit method also registers its handlers and
        /// services, which this stub does not.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Behaviors
{
    /// <summary>Runs Command when the attached element raises the event named by EventName.</summary>
    public class EventToCommandBehavior : Behavior<VisualElement>
    {
        public static readonly BindableProperty EventNameProperty =
            BindableProperty.Create(nameof(EventName), typeof(string), typeof(EventToCommandBehavior),
                propertyChanged: (b, _, _) => ((EventToCommandBehavior)b).Resubscribe());

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

        private static readonly MethodInfo HandlerMethod =
            typeof(EventToCommandBehavior).GetMethod(nameof(OnTriggerHandled), BindingFlags.Instance | BindingFlags.NonPublic)!;

        private VisualElement? _element;
        private EventInfo? _event;
        private Delegate? _handler;

        public string? EventName
        {
            get => (string?)GetValue(EventNameProperty);
            set => SetValue(EventNameProperty, value);
        }

        public ICommand? Command
        {
            get => (ICommand?)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            _element = bindable;
            // The behavior's bindings resolve against the element's BindingContext, as the toolkit's do.
            if (!IsSet(BindingContextProperty))
                SetBinding(BindingContextProperty, new Binding(nameof(BindingContext), source: bindable));
            Resubscribe();
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            Unsubscribe();
            RemoveBinding(BindingContextProperty);
            _element = null;
            base.OnDetachingFrom(bindable);
        }

        private void Resubscribe()
        {
            Unsubscribe();
            if (_element is null || string.IsNullOrWhiteSpace(EventName))
                return;
            _event = _element.GetType().GetRuntimeEvent(EventName)
                ?? throw new ArgumentException($"{nameof(EventToCommandBehavior)}: no event '{EventName}' on {_element.GetType().Name}.");
            _handler = HandlerMethod.CreateDelegate(_event.EventHandlerType!, this);
            _event.AddEventHandler(_element, _handler);
        }

        private void Unsubscribe()
        {
            if (_event is not null && _handler is not null && _element is not null)
                _event.RemoveEventHandler(_element, _handler);
            _event = null;
            _handler = null;
        }

        private void OnTriggerHandled(object? sender, object? eventArgs)
        {
            var command = Command;
            // Unlike the toolkit's behavior, this one has no CommandParameter or
            // EventArgsConverter: CanExecute and Execute always receive null, never the event
            // args.
            if (command?.CanExecute(null) == true)
                command.Execute(null);
        }
    }
}

namespace CommunityToolkit.Maui.Converters
{
    /// <summary>true ↔ false.</summary>
    public class InvertedBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is bool b ? !b : BindableProperty.UnsetValue;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is bool b ? !b : BindableProperty.UnsetValue;
    }
}

namespace CommunityToolkit.Maui.Core.Extensions
{
    public static class ColorConversionExtensions
    {
        /// <summary>True when the colour's perceived brightness (ITU-R BT.601 weights) is below one half.</summary>
        public static bool IsDark(this Color color) =>
            0.299 * color.Red + 0.587 * color.Green + 0.114 * color.Blue < 0.5;
    }
}

namespace CommunityToolkit.Maui.Extensions
{
    public static class ColorAnimationExtensions
    {
        /// <summary>Sets the background colour (there is no screen to animate on); always completes with true.</summary>
        public static Task<bool> BackgroundColorTo(this VisualElement element, Color color, uint rate = 16, uint length = 250, Easing? easing = null, CancellationToken token = default)
        {
            ArgumentNullException.ThrowIfNull(element);
            token.ThrowIfCancellationRequested();
            // Sets the colour at once and ignores rate, length and easing, whereas the toolkit
            // animates to the colour over length milliseconds.
            element.BackgroundColor = color;
            return Task.FromResult(true);
        }
    }
}

namespace CommunityToolkit.Maui.Views
{
    /// <summary>A header that toggles its content: tapping the header flips IsExpanded; the content shows only while expanded.</summary>
    [ContentProperty(nameof(Content))]
    public class Expander : ContentView
    {
        public static readonly BindableProperty HeaderProperty =
            BindableProperty.Create(nameof(Header), typeof(IView), typeof(Expander),
                propertyChanged: (b, _, _) => ((Expander)b).Rebuild());

        public static new readonly BindableProperty ContentProperty =
            BindableProperty.Create(nameof(Content), typeof(IView), typeof(Expander),
                propertyChanged: (b, _, _) => ((Expander)b).Rebuild());

        public static readonly BindableProperty IsExpandedProperty =
            BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(Expander), false, BindingMode.TwoWay,
                propertyChanged: (b, _, n) => ((Expander)b).OnIsExpandedChanged((bool)n));

        private readonly ContentView _headerHost = new();
        private readonly ContentView _contentHost = new() { IsVisible = false };
        private readonly VerticalStackLayout _layout = new();

        public Expander()
        {
            var tap = new TapGestureRecognizer();
            // A tap only flips IsExpanded; unlike the toolkit's Expander, this one has no
            // Direction, Command or ExpandedChanged event.
            tap.Tapped += (_, _) => IsExpanded = !IsExpanded;
            _headerHost.GestureRecognizers.Add(tap);
            base.Content = _layout;
            Rebuild();
        }

        public IView? Header
        {
            get => (IView?)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public new IView? Content
        {
            get => (IView?)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        private void Rebuild()
        {
            _headerHost.Content = Header as View;
            _contentHost.Content = Content as View;
            _layout.Children.Clear();
            _layout.Children.Add(_headerHost);
            _layout.Children.Add(_contentHost);
        }

        private void OnIsExpandedChanged(bool isExpanded) => _contentHost.IsVisible = isExpanded;
    }

    /// <summary>A popup's content and its result. Close/CloseAsync end the ShowPopupAsync that shows it.</summary>
    public class Popup : ContentView
    {
        private TaskCompletionSource<object?>? _result;

        /// <summary>
        /// Only stored: nothing in this stub reads it, while the toolkit closes the popup on an
        /// outside tap when it is true.
        /// </summary>
        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

        public bool IsOpen => _result is { Task.IsCompleted: false };

        public void Close(object? result = null) => _ = CloseAsync(result);

        public Task CloseAsync(object? result = null, CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            // Completes at once; unlike the toolkit, it raises no Closed event and waits for no
            // platform dismissal.
            Finish(result);
            return Task.CompletedTask;
        }

        internal Task<object?> Open(Page page)
        {
            if (IsOpen)
                throw new InvalidOperationException("The popup is already open.");
            _result = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            Parent = page;
            PopupExtensions.Track(this, open: true);
            return _result.Task;
        }

        private void Finish(object? result)
        {
            var pending = _result;
            if (pending is null || pending.Task.IsCompleted)
                return;
            PopupExtensions.Track(this, open: false);
            Parent = null;
            pending.TrySetResult(result);
        }
    }

    public static class PopupExtensions
    {
        private static readonly List<Popup> Shown = [];

        /// <summary>The popups open now, oldest first (not in the toolkit: lets a headless host find and close them).</summary>
        public static IReadOnlyList<Popup> OpenPopups
        {
            get
            {
                lock (Shown)
                    return Shown.ToArray();
            }
        }

        /// <summary>Shows the popup over the page; completes with the value it closes with. Cancelling closes it and throws.</summary>
        public static async Task<object?> ShowPopupAsync(this Page page, Popup popup, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(page);
            ArgumentNullException.ThrowIfNull(popup);
            cancellationToken.ThrowIfCancellationRequested();
            var result = popup.Open(page);
            try
            {
                return await result.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                popup.Close();
                throw;
            }
        }

        internal static void Track(Popup popup, bool open)
        {
            lock (Shown)
            {
                if (open)
                    Shown.Add(popup);
                else
                    Shown.Remove(popup);
            }
        }
    }
}

namespace CommunityToolkit.Maui.Storage
{
    public interface IFileSaver
    {
        Task<FileSaverResult> SaveAsync(string initialPath, string fileName, Stream stream, CancellationToken cancellationToken = default);

        Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default);
    }

    public record FileSaverResult(string? FilePath, Exception? Exception)
    {
        public bool IsSuccessful => Exception is null;

        public void EnsureSuccess()
        {
            if (Exception is not null)
                throw Exception;
        }
    }

    /// <summary>Saves where the user would pick: here, initialPath, or an "Exports" folder under the app data folder.</summary>
    public sealed class FileSaver : IFileSaver
    {
        public static IFileSaver Default { get; } = new FileSaver();

        Task<FileSaverResult> IFileSaver.SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken) =>
            Default.SaveAsync(Path.Combine(FileSystem.AppDataDirectory, "Exports"), fileName, stream, cancellationToken);

        async Task<FileSaverResult> IFileSaver.SaveAsync(string initialPath, string fileName, Stream stream, CancellationToken cancellationToken)
        {
            try
            {
                Directory.CreateDirectory(initialPath);
                var path = Path.Combine(initialPath, Path.GetFileName(fileName));
                await using var file = File.Create(path);
                await stream.CopyToAsync(file, cancellationToken);
                return new FileSaverResult(path, null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                return new FileSaverResult(null, ex);
            }
        }
    }
}
