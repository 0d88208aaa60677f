// Stand-in for the iOS main-thread dispatcher that MAUI gets from the platform (the net10.0 package has
// none): one dedicated "UI" thread with its own SynchronizationContext runs every dispatched action in
// order; timers are System.Threading.Timer ticks handed to that thread.
using System.Collections.Concurrent;
using System.Reflection;

namespace TalleNia.Platform;

/// <summary>The single UI thread of the stand-in platform.</summary>
public sealed class UiDispatcher : IDispatcher
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    internal UiDispatcher()
    {
        SynchronizationContext = new UiSynchronizationContext(this);
        _thread = new Thread(Run) { IsBackground = true, Name = "TalleNia UI" };
        _thread.Start();
    }

    /// <summary>The context installed on the UI thread; awaits started there continue there.</summary>
    public SynchronizationContext SynchronizationContext { get; }

    /// <summary>True on the UI thread.</summary>
    public bool IsOnUiThread => Thread.CurrentThread == _thread;

    public bool IsDispatchRequired => !IsOnUiThread;

    public bool Dispatch(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        try
        {
            _queue.Add(action);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        Timer? timer = null;
        timer = new Timer(_ =>
        {
            timer?.Dispose();
            Dispatch(action);
        });
        timer.Change(delay < TimeSpan.Zero ? TimeSpan.Zero : delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiDispatcherTimer(this);

    private void Run()
    {
        SynchronizationContext.SetSynchronizationContext(SynchronizationContext);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Here an exception thrown by a dispatched action is only written to standard
                // error and the loop goes on to the next action, unlike iOS, where an unhandled
                // exception on the main thread ends the app.
                Console.Error.WriteLine($"[TalleNia UI thread] unhandled: {ex}");
            }
        }
    }

    private sealed class UiSynchronizationContext(UiDispatcher dispatcher) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => dispatcher.Dispatch(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (dispatcher.IsOnUiThread)
            {
                d(state);
                return;
            }
            Exception? error = null;
            using var done = new ManualResetEventSlim();
            dispatcher.Dispatch(() =>
            {
                try { d(state); }
                catch (Exception ex) { error = ex; }
                finally { done.Set(); }
            });
            done.Wait();
            if (error is not null)
                throw new TargetInvocationException(error);
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}

/// <summary>Hands the one UI dispatcher to every thread, as an app's main dispatcher is reachable everywhere.</summary>
internal sealed class UiDispatcherProvider(UiDispatcher dispatcher) : IDispatcherProvider
{
    /// <summary>
    /// This stub returns the same dispatcher on every thread, unlike the iOS dispatcher provider,
    /// which gives null on any thread other than the main one.
    /// </summary>
    public IDispatcher? GetForCurrentThread() => dispatcher;
}

/// <summary>A dispatcher timer: System.Threading.Timer ticks raised on the UI thread.</summary>
internal sealed class UiDispatcherTimer(UiDispatcher dispatcher) : IDispatcherTimer
{
    private readonly object _gate = new();
    private Timer? _timer;
    private TimeSpan _interval;
    private int _generation;

    public TimeSpan Interval
    {
        get => _interval;
        set
        {
            _interval = value;
            lock (_gate)
            {
                if (IsRunning)
                    Arm();
            }
        }
    }

    public bool IsRepeating { get; set; } = true;

    public bool IsRunning { get; private set; }

    public event EventHandler? Tick;

    public void Start()
    {
        lock (_gate)
        {
            IsRunning = true;
            Arm();
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            IsRunning = false;
            _generation++;
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void Arm()
    {
        _timer?.Dispose();
        var generation = ++_generation;
        var due = _interval < TimeSpan.Zero ? TimeSpan.Zero : _interval;
        var period = IsRepeating && due > TimeSpan.Zero ? due : Timeout.InfiniteTimeSpan;
        _timer = new Timer(_ => dispatcher.Dispatch(() => OnTick(generation)), null, due, period);
    }

    private void OnTick(int generation)
    {
        lock (_gate)
        {
            if (!IsRunning || generation != _generation)
                return;
        }
        Tick?.Invoke(this, EventArgs.Empty);
        if (!IsRepeating)
        {
            lock (_gate)
            {
                if (generation == _generation)
                    Stop();
            }
        }
    }
}
