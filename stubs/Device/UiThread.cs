// Stands in for the phone's UI thread: MAUI's dispatcher on Android runs work on the main looper;
// here one thread takes work from a queue.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace ZennoRa.Phone;

/// <summary>
/// Anything thrown by queued work goes to Error and the loop keeps running, whereas on Android an
/// exception left unhandled on the main looper ends the app.
/// </summary>
public sealed class UiThread : IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> queue = new();
    private readonly Thread thread;
    private int busy;
    private DateTime lastWork = DateTime.UtcNow;

    public UiThread()
    {
        thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        thread.Start();
    }

    /// <summary>Errors that escaped the app's own handlers, as a phone's log shows them.</summary>
    public event Action<Exception> Error;

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool Dispatch(Action action)
    {
        lastWork = DateTime.UtcNow;
        queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>
    /// Gives this dispatcher on every thread, while MAUI on Android gives null for a thread that is
    /// not the main looper's.
    /// </summary>
    public IDispatcher GetForCurrentThread() => this;

    /// <summary>Runs func on the UI thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> func)
    {
        if (!IsDispatchRequired)
            return func();
        var done = new TaskCompletionSource<T>();
        Dispatch(() =>
        {
            try { done.SetResult(func()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action) => Invoke(() => { action(); return 0; });

    /// <summary>Waits until the UI thread has had nothing to do for quietMs, at most maxMs.</summary>
    public void Settle(int quietMs = 400, int maxMs = 15000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(maxMs);
        while (DateTime.UtcNow < end)
        {
            if (queue.Count == 0 && busy == 0 && (DateTime.UtcNow - lastWork).TotalMilliseconds >= quietMs)
                return;
            Thread.Sleep(50);
        }
    }

    private void Run()
    {
        SynchronizationContext.SetSynchronizationContext(new Context(this));
        foreach (var action in queue.GetConsumingEnumerable())
        {
            Interlocked.Increment(ref busy);
            try { action(); }
            catch (Exception e) { Error?.Invoke(e); }
            finally
            {
                Interlocked.Decrement(ref busy);
                lastWork = DateTime.UtcNow;
            }
        }
    }

    private sealed class Context : SynchronizationContext
    {
        private readonly UiThread ui;

        public Context(UiThread ui) => this.ui = ui;

        public override void Post(SendOrPostCallback d, object state) => ui.Dispatch(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => ui.Invoke(() => d(state));

        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class Timer : IDispatcherTimer
    {
        private readonly UiThread ui;
        private System.Threading.Timer timer;

        public Timer(UiThread ui) => this.ui = ui;

        public TimeSpan Interval { get; set; }

        public bool IsRepeating { get; set; } = true;

        public bool IsRunning { get; private set; }

        public event EventHandler Tick;

        public void Start()
        {
            IsRunning = true;
            var period = IsRepeating ? Interval : Timeout.InfiniteTimeSpan;
            timer = new System.Threading.Timer(_ => ui.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, period);
        }

        public void Stop()
        {
            IsRunning = false;
            timer?.Dispose();
        }
    }
}
