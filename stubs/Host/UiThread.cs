/*
 * Stand-in for the MAUI platform host (WinUI / Android), which cannot run on this machine: the one
 * UI thread the platform gives the app. Its queue runs posted actions in order; it serves as the
 * dispatcher of every element, as the synchronisation context of async handlers, and as the timer
 * source of Dispatcher.CreateTimer.
 */
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace qrvCAT.Host;

sealed class UiThread : IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> _queue = new();
    Thread? _thread;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public IDispatcher? GetForCurrentThread() => this;

    public bool Dispatch(Action action)
    {
        try { _queue.Add(action); return true; }
        catch (InvalidOperationException) { return false; }
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    /// <summary>Runs the queue on the calling thread until Stop.</summary>
    public void Run()
    {
        _thread = Thread.CurrentThread;
        SynchronizationContext.SetSynchronizationContext(new UiContext(this));
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception ex) { Console.WriteLine($"! unhandled on the UI thread: {ex.Message}"); }
        }
    }

    public void Stop() => _queue.CompleteAdding();

    sealed class UiContext(UiThread ui) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => ui.Dispatch(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (!ui.IsDispatchRequired) { d(state); return; }
            using var done = new ManualResetEventSlim();
            ui.Dispatch(() => { try { d(state); } finally { done.Set(); } });
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    sealed class UiTimer(UiThread ui) : IDispatcherTimer
    {
        Timer? _timer;
        public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(1);
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            var period = IsRepeating ? Interval : Timeout.InfiniteTimeSpan;
            _timer = new Timer(_ => ui.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, period);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
