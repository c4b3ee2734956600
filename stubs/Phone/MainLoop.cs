// Stand-in for the phone's UI thread: one thread that runs the app's queued work in order, its
// synchronization context, dispatcher and timers. The phone's clock can be moved on (command wait)
// so that timers fall due without waiting in real time.
using System.Diagnostics;
using Microsoft.Maui.Dispatching;

namespace IxleTec.Phone;

public sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly object _gate = new();
    private readonly Queue<Action> _queue = new();
    private readonly List<LoopTimer> _timers = [];
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Thread _thread;
    private TimeSpan _skipped;
    private TimeSpan _lastWork;
    private bool _working;

    public MainLoop(Action<Exception> unhandled)
    {
        Unhandled = unhandled;
        _thread = new Thread(Run) { IsBackground = true, Name = "phone main thread" };
        _thread.Start();
    }

    private Action<Exception> Unhandled { get; }

    public TimeSpan Now => _clock.Elapsed + _skipped;

    public bool IsMainThread => Thread.CurrentThread == _thread;

    public bool IsDispatchRequired => !IsMainThread;

    public void Enqueue(Action action)
    {
        lock (_gate)
        {
            _queue.Enqueue(action);
            _lastWork = Now;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Counts as work just done, so that Settle waits for what comes after it.
    /// </summary>
    public void Touch()
    {
        lock (_gate)
        {
            _lastWork = Now;
        }
    }

    /// <summary>
    /// Runs the work on the main thread and waits for it, with what it throws.
    /// </summary>
    public void Invoke(Func<Task> work)
    {
        var done = new TaskCompletionSource();
        Enqueue(async () =>
        {
            try
            {
                await work();
                done.SetResult();
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        });
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Waits until the app's queued work has run and nothing new came for a moment.
    /// </summary>
    public void Settle(Func<bool> busy)
    {
        var limit = Stopwatch.StartNew();
        while (limit.Elapsed < TimeSpan.FromSeconds(20))
        {
            Thread.Sleep(20);
            lock (_gate)
            {
                if (_queue.Count == 0 && !_working && Now - _lastWork > TimeSpan.FromMilliseconds(250) && !busy())
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Moves the phone's clock on, running each timer as it falls due.
    /// </summary>
    public void Advance(TimeSpan span, Func<bool> busy)
    {
        var end = Now + span;
        while (true)
        {
            TimeSpan next;
            lock (_gate)
            {
                next = _timers.Where(t => t.Due <= end).Select(t => t.Due).DefaultIfEmpty(end).Min();
                if (next > Now)
                {
                    _skipped += next - Now;
                }
                Monitor.PulseAll(_gate);
            }
            Settle(busy);
            if (next >= end)
            {
                return;
            }
        }
    }

    public override void Post(SendOrPostCallback d, object? state) => Enqueue(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (IsMainThread)
        {
            d(state);
        }
        else
        {
            Invoke(() => { d(state); return Task.CompletedTask; });
        }
    }

    public bool Dispatch(Action action)
    {
        Enqueue(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        var timer = new LoopTimer(this) { Interval = delay, IsRepeating = false };
        timer.Tick += (s, e) => action();
        timer.Start();
        return true;
    }

    public IDispatcherTimer CreateTimer() => new LoopTimer(this);

    /// <summary>
    /// This stub returns this loop on any thread, unlike MAUI, which gives null on a thread that
    /// has no dispatcher, such as a worker thread.
    /// </summary>
    public IDispatcher? GetForCurrentThread() => this;

    private void Run()
    {
        SetSynchronizationContext(this);
        while (true)
        {
            Action? next = null;
            lock (_gate)
            {
                while (next == null)
                {
                    var due = _timers.Where(t => t.Due <= Now).MinBy(t => t.Due);
                    if (_queue.Count > 0)
                    {
                        next = _queue.Dequeue();
                    }
                    else if (due != null)
                    {
                        next = due.Fire;
                    }
                    else
                    {
                        var wait = _timers.Select(t => t.Due - Now).DefaultIfEmpty(TimeSpan.FromSeconds(1)).Min();
                        Monitor.Wait(_gate, wait < TimeSpan.Zero ? TimeSpan.Zero : wait > TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : wait);
                    }
                }
                _working = true;
            }

            try
            {
                next();
            }
            catch (Exception ex)
            {
                // In this stub the exception goes to the callback and the loop carries on, whereas
                // on a phone an unhandled exception on the UI thread ends the app.
                Unhandled(ex);
            }
            finally
            {
                lock (_gate)
                {
                    _working = false;
                    _lastWork = Now;
                }
            }
        }
    }

    private sealed class LoopTimer(MainLoop loop) : IDispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public TimeSpan Due { get; private set; }
        public event EventHandler? Tick;

        public void Start()
        {
            lock (loop._gate)
            {
                Due = loop.Now + Interval;
                IsRunning = true;
                if (!loop._timers.Contains(this))
                {
                    loop._timers.Add(this);
                }
                Monitor.PulseAll(loop._gate);
            }
        }

        public void Stop()
        {
            lock (loop._gate)
            {
                IsRunning = false;
                loop._timers.Remove(this);
            }
        }

        /// <summary>
        /// Called on the main thread, under no lock, when the timer falls due.
        /// </summary>
        public void Fire()
        {
            if (IsRepeating)
            {
                Start();
            }
            else
            {
                Stop();
            }
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
