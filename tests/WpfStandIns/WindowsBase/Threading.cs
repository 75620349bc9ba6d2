// Test-only stand-in for WPF's dispatcher: work runs at once on the calling thread, and timers
// tick only when a test calls RaiseTick.
namespace System.Windows.Threading;

public enum DispatcherPriority
{
    Inactive = 0,
    SystemIdle = 1,
    ApplicationIdle = 2,
    ContextIdle = 3,
    Background = 4,
    Input = 5,
    Loaded = 6,
    Render = 7,
    DataBind = 8,
    Normal = 9,
    Send = 10
}

public sealed class Dispatcher
{
    public static Dispatcher CurrentDispatcher { get; } = new();

    public bool CheckAccess() => true;

    public T Invoke<T>(Func<T> callback) => callback();

    public DispatcherOperation BeginInvoke(Delegate method, params object[] args) => Run(() => method.DynamicInvoke(args));

    public DispatcherOperation BeginInvoke(Delegate method, DispatcherPriority priority, params object[] args) => Run(() => method.DynamicInvoke(args));

    public DispatcherOperation InvokeAsync(Action callback, DispatcherPriority priority) => Run(callback);

    private static DispatcherOperation Run(Action work)
    {
        work();
        return new DispatcherOperation();
    }
}

public sealed class DispatcherOperation
{
    public System.Runtime.CompilerServices.TaskAwaiter GetAwaiter() => Task.CompletedTask.GetAwaiter();
}

public abstract class DispatcherObject
{
    public Dispatcher Dispatcher => Dispatcher.CurrentDispatcher;
}

public sealed class DispatcherTimer
{
    /// <summary>Every timer made, in order, for the tests to tick.</summary>
    public static List<DispatcherTimer> All { get; } = [];

    public DispatcherTimer()
    {
        lock (All)
        {
            All.Add(this);
        }
    }

    public DispatcherTimer(DispatcherPriority priority) : this()
    {
    }

    public event EventHandler? Tick;

    public TimeSpan Interval { get; set; }

    public bool IsEnabled { get; private set; }

    public void Start() => IsEnabled = true;

    public void Stop() => IsEnabled = false;

    /// <summary>Raises Tick once, as the interval's end would.</summary>
    public void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
}
