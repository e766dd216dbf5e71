// Stand-in for the Windows head's UI thread: one thread that runs everything the app dispatches.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace GalviTec.Client.Host;

public sealed class HostDispatcher : IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> queue = new();
    private readonly Thread thread;
    private readonly Action<Exception> onError;

    public HostDispatcher(Action<Exception> onError)
    {
        this.onError = onError;
        thread = new Thread(Run) { IsBackground = true, Name = "GalviTec UI" };
        thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    /// <summary>
    /// Every thread gets this dispatcher in this stub, unlike MAUI on Windows, whose provider
    /// returns null on a thread without a dispatcher queue.
    /// </summary>
    public IDispatcher? GetForCurrentThread() => this;

    public bool Dispatch(Action action)
    {
        queue.Add(action);
        // Always reports success here. On Windows, MAUI returns the queue's TryEnqueue result,
        // which is false once the queue is shutting down.
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new HostDispatcherTimer(this);

    public Task<T> InvokeAsync<T>(Func<Task<T>> function)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(async () =>
        {
            try
            {
                completion.SetResult(await function());
            }
            catch (Exception exception)
            {
                completion.SetException(exception);
            }
        });
        return completion.Task;
    }

    private void Run()
    {
        SynchronizationContext.SetSynchronizationContext(new HostSynchronizationContext(this));
        foreach (var action in queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                onError(exception);
            }
        }
    }

    private sealed class HostSynchronizationContext(HostDispatcher dispatcher) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => dispatcher.Dispatch(() => callback(state));

        public override void Send(SendOrPostCallback callback, object? state)
        {
            if (!dispatcher.IsDispatchRequired)
            {
                callback(state);
                return;
            }

            dispatcher.InvokeAsync(() => { callback(state); return Task.FromResult(true); }).GetAwaiter().GetResult();
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class HostDispatcherTimer(HostDispatcher dispatcher) : IDispatcherTimer
    {
        private Timer? timer;

        public TimeSpan Interval { get; set; }

        public bool IsRepeating { get; set; } = true;

        public bool IsRunning => timer is not null;

        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            timer = new Timer(_ => dispatcher.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }

        private void OnTick()
        {
            if (!IsRunning)
            {
                return;
            }

            if (!IsRepeating)
            {
                Stop();
            }

            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
