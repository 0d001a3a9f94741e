// Stands in for the device's main thread: one loop that runs posted work, the dispatcher and timers
// on it, and the SynchronizationContext that brings awaits back to it.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace DeviceHost;

public sealed class UiThread : IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private int _runningAsyncVoids;
    private volatile bool _executing;

    public UiThread(Action<Exception> onError)
    {
        _thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new Context(this));
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                _executing = true;
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    onError(ex);
                }
                finally
                {
                    _executing = false;
                }
            }
        }) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    /// <summary>
    /// Async void methods, the app's event handlers among them, that have started and not ended.
    /// </summary>
    public int RunningAsyncVoids => Volatile.Read(ref _runningAsyncVoids);

    public bool IsQueueEmpty => _queue.Count == 0 && !_executing;

    public bool Dispatch(Action action)
    {
        try
        {
            _queue.Add(action);
            return true;
        }
        catch (InvalidOperationException)
        {
            // The phone was switched off; timers that still fire have nowhere to run.
            return false;
        }
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

    public Task InvokeAsync(Action action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() =>
        {
            try
            {
                action();
                done.SetResult();
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        });
        return done.Task;
    }

    public void Stop() => _queue.CompleteAdding();

    private sealed class Context : SynchronizationContext
    {
        private readonly UiThread _ui;

        public Context(UiThread ui) => _ui = ui;

        public override void Post(SendOrPostCallback d, object? state) => _ui.Dispatch(() => d(state));

        /// <summary>
        /// The base SynchronizationContext runs the callback at once on the calling thread. Here, a
        /// call from another thread is run on the UI thread, and the caller blocks until it ends.
        /// </summary>
        public override void Send(SendOrPostCallback d, object? state)
        {
            if (_ui.IsDispatchRequired)
                _ui.InvokeAsync(() => d(state)).Wait();
            else
                d(state);
        }

        public override void OperationStarted() => Interlocked.Increment(ref _ui._runningAsyncVoids);

        public override void OperationCompleted() => Interlocked.Decrement(ref _ui._runningAsyncVoids);

        /// <summary>
        /// The base class would return a new plain context. Returning this one keeps posts on the
        /// UI loop and keeps the OperationStarted and OperationCompleted counts on this UiThread.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class Timer : IDispatcherTimer
    {
        private readonly UiThread _ui;
        private System.Threading.Timer? _timer;

        public Timer(UiThread ui) => _ui = ui;

        public TimeSpan Interval { get; set; }

        public bool IsRepeating { get; set; } = true;

        public bool IsRunning => _timer is not null;

        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(_ => _ui.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick()
        {
            if (!IsRunning)
                return;
            if (!IsRepeating)
                Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
