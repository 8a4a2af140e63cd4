// Stand-in for the Windows Phone 8.1 runtime: the one UI thread. CoreDispatcher runs queued work in
// order on a thread of its own whose SynchronizationContext posts back to it, so an await started
// there resumes there.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Core;

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority
    {
        Idle = -2,
        Low = -1,
        Normal = 0,
        High = 1
    }

    public delegate void DispatchedHandler();

    public delegate void IdleDispatchedHandler(IdleDispatchedHandlerArgs e);

    public sealed class IdleDispatchedHandlerArgs
    {
        internal IdleDispatchedHandlerArgs()
        {
        }
    }

    public sealed class CoreDispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        internal CoreDispatcher()
        {
            new Thread(Loop) { IsBackground = true, Name = "UI thread" }.Start();
        }

        public Task RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            // Priority is ignored: all work runs in arrival order, while the platform's dispatcher
            // runs higher priorities first.
            return Enqueue(() => agileCallback());
        }

        public Task RunIdleAsync(IdleDispatchedHandler agileCallback)
        {
            // Queued like any other work, not held until the queue is empty as on the platform's
            // idle dispatch.
            return Enqueue(() => agileCallback(new IdleDispatchedHandlerArgs()));
        }

        private Task Enqueue(Action work)
        {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            queue.Add(() =>
            {
                try
                {
                    work();
                    done.SetResult();
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task;
        }

        internal void Post(Action work)
        {
            queue.Add(work);
        }

        private void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext(this));
            foreach (var work in queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    // An app would crash here; the stand-in reports it and keeps the thread alive.
                    Console.Error.WriteLine("Unhandled exception on the UI thread: " + e);
                }
            }
        }

        private sealed class UiSynchronizationContext : SynchronizationContext
        {
            private readonly CoreDispatcher dispatcher;

            internal UiSynchronizationContext(CoreDispatcher dispatcher)
            {
                this.dispatcher = dispatcher;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                dispatcher.Post(() => d(state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }

    public sealed class CoreWindow
    {
        internal CoreWindow()
        {
        }

        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();
    }

    public sealed class VisibilityChangedEventArgs
    {
        internal VisibilityChangedEventArgs(bool visible)
        {
            Visible = visible;
        }

        public bool Visible { get; }
    }

    public sealed class WindowSizeChangedEventArgs
    {
        internal WindowSizeChangedEventArgs(Size size)
        {
            Size = size;
        }

        public Size Size { get; }
    }
}

namespace Windows.ApplicationModel.Core
{
    public sealed class CoreApplicationView
    {
        internal CoreApplicationView()
        {
        }

        public CoreWindow CoreWindow { get; } = new CoreWindow();
    }

    public static class CoreApplication
    {
        public static CoreApplicationView MainView { get; } = new CoreApplicationView();
    }
}

namespace Windows.UI.Xaml
{
    using Windows.ApplicationModel.Core;

    /// <summary>Ticks on the UI thread every Interval while started.</summary>
    public class DispatcherTimer
    {
        private readonly object gate = new object();
        private Timer timer;
        private int generation;

        public TimeSpan Interval { get; set; }

        public bool IsEnabled { get; private set; }

        public event EventHandler<object> Tick;

        public void Start()
        {
            lock (gate)
            {
                timer?.Dispose();
                IsEnabled = true;
                int started = ++generation;
                var dispatcher = CoreApplication.MainView.CoreWindow.Dispatcher;
                TimerCallback fire = _ => dispatcher.Post(() =>
                {
                    if (started == generation && Tick != null)
                    {
                        Tick(this, null);
                    }
                });
                timer = new Timer(fire, null, Interval, Interval > TimeSpan.Zero ? Interval : Timeout.InfiniteTimeSpan);
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                generation++;
                IsEnabled = false;
                timer?.Dispose();
                timer = null;
            }
        }
    }
}
