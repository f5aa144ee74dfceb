// Stand-in for the Eto platform that Rhino brings: the one UI thread, its SynchronizationContext,
// its run loop and the UITimer ticks that run inside it.
using System.Runtime.ExceptionServices;
using Eto.Forms;

namespace EtoHeadless;

internal sealed class UiThread : SynchronizationContext
{
    private sealed class WorkItem(Action action, bool waited)
    {
        public readonly Action Action = action;
        public readonly ManualResetEventSlim? Done = waited ? new ManualResetEventSlim() : null;
        public ExceptionDispatchInfo? Error;
    }

    private sealed class TimerEntry(UITimer timer, TimeSpan interval)
    {
        public readonly UITimer Timer = timer;
        public readonly TimeSpan Interval = interval;
        public DateTime Due = DateTime.UtcNow + interval;
    }

    private readonly object _gate = new();
    private readonly Queue<WorkItem> _queue = new();
    private readonly List<TimerEntry> _timers = new();
    private readonly List<Exception> _errors = new();
    private readonly Thread _thread;
    private int _pendingAsyncVoid;
    private bool _busy = true;
    private string _running = "start-up";

    public UiThread(Action startUp)
    {
        using var started = new ManualResetEventSlim();
        ExceptionDispatchInfo? startError = null;
        _thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            try { startUp(); }
            catch (Exception ex) { startError = ExceptionDispatchInfo.Capture(ex); }
            started.Set();
            if (startError is null) Loop();
        }) { IsBackground = true, Name = "Eto UI (headless)" };
        _thread.Start();
        started.Wait();
        startError?.Throw();
    }

    public bool IsCurrent => Thread.CurrentThread == _thread;

    public override SynchronizationContext CreateCopy() => this;

    public override void Post(SendOrPostCallback d, object? state) => Enqueue(new WorkItem(() => d(state), false));

    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));

    public override void OperationStarted() => Interlocked.Increment(ref _pendingAsyncVoid);

    public override void OperationCompleted()
    {
        lock (_gate)
        {
            _pendingAsyncVoid--;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>Runs inline on the UI thread, else waits for the UI thread to run it; its exception reaches the caller.</summary>
    public void Invoke(Action action)
    {
        if (IsCurrent)
        {
            action();
            return;
        }
        var item = new WorkItem(action, true);
        Enqueue(item);
        item.Done!.Wait();
        item.Error?.Throw();
    }

    public void Enqueue(Action action) => Enqueue(new WorkItem(action, false));

    private void Enqueue(WorkItem item)
    {
        lock (_gate)
        {
            _queue.Enqueue(item);
            Monitor.PulseAll(_gate);
        }
    }

    public void StartTimer(UITimer timer, double intervalSeconds)
    {
        var interval = TimeSpan.FromSeconds(Math.Max(0.001, intervalSeconds));
        lock (_gate)
        {
            _timers.RemoveAll(t => t.Timer == timer);
            _timers.Add(new TimerEntry(timer, interval));
            Monitor.PulseAll(_gate);
        }
    }

    public void StopTimer(UITimer timer)
    {
        lock (_gate) _timers.RemoveAll(t => t.Timer == timer);
    }

    public void Record(Exception error)
    {
        lock (_gate) _errors.Add(error);
    }

    public void ClearErrors()
    {
        lock (_gate) _errors.Clear();
    }

    private void Loop()
    {
        while (true)
        {
            WorkItem? item = null;
            TimerEntry? tick = null;
            lock (_gate)
            {
                while (true)
                {
                    if (_queue.Count > 0)
                    {
                        item = _queue.Dequeue();
                        break;
                    }
                    var now = DateTime.UtcNow;
                    var next = _timers.MinBy(t => t.Due);
                    if (next is not null && next.Due <= now)
                    {
                        tick = next;
                        next.Due = now + next.Interval;
                        break;
                    }
                    _busy = false;
                    Monitor.PulseAll(_gate);
                    if (next is null) Monitor.Wait(_gate);
                    else Monitor.Wait(_gate, next.Due - now);
                }
                _busy = true;
                _running = item is not null ? Describe(item.Action) : $"UITimer tick ({Describe(tick!.Timer)})";
            }
            try
            {
                if (item is not null) item.Action();
                else Widgets.Raise(tick!.Timer, "OnElapsed", EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // An exception from an action nobody waits on, or from a timer tick, is kept and
                // rethrown later by WaitUntilIdle on the waiting thread, instead of escaping on
                // the UI thread as it would on a real platform.
                if (item?.Done is not null) item.Error = ExceptionDispatchInfo.Capture(ex);
                else Record(ex);
            }
            finally
            {
                item?.Done?.Set();
            }
        }
    }

    private static string Describe(object target) => target is Delegate d
        ? $"{d.Method.DeclaringType?.Name}.{d.Method.Name}"
        : target.GetType().Name;

    /// <summary>Waits (from another thread) until nothing is queued, nothing runs and no async void handler is pending.</summary>
    public void WaitUntilIdle(TimeSpan limit)
    {
        if (IsCurrent) throw new InvalidOperationException("RunUntilIdle cannot be called on the UI thread; it waits for it.");
        var deadline = DateTime.UtcNow + limit;
        lock (_gate)
        {
            while (_queue.Count > 0 || _busy || _pendingAsyncVoid > 0)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    throw new TimeoutException(
                        $"The Eto UI thread was not idle after {limit.TotalSeconds:0.#} s: {_queue.Count} queued action(s), " +
                        $"{_pendingAsyncVoid} async void handler(s) still pending" +
                        (_busy ? $", still running {_running}." : "."));
                Monitor.Wait(_gate, left);
            }
            ThrowRecordedErrors();
        }
    }

    private void ThrowRecordedErrors()
    {
        if (_errors.Count == 0) return;
        var errors = _errors.ToArray();
        _errors.Clear();
        if (errors.Length == 1) ExceptionDispatchInfo.Throw(errors[0]);
        throw new AggregateException("Exceptions escaped on the Eto UI thread.", errors);
    }
}
