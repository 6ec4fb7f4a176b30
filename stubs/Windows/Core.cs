// Stand-in for the Windows platform: Windows.Foundation basics and the Windows.UI.Core dispatcher.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public partial struct Size
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public Size(double width, double height) { Width = width; Height = height; }
        public static bool operator ==(Size a, Size b) => a.Width == b.Width && a.Height == b.Height;
        public static bool operator !=(Size a, Size b) => !(a == b);
        public override bool Equals(object o) => o is Size s && this == s;
        public override int GetHashCode() => HashCode.Combine(Width, Height);
    }

    public partial struct Rect
    {
        public double Width { get; }
        public double Height { get; }
        /// <summary>
        /// X and Y are dropped in this stub, so a Rect has only a size, while the platform Rect
        /// also keeps its position.
        /// </summary>
        public Rect(double x, double y, double width, double height) { Width = width; Height = height; }
    }

    public delegate void DeferralCompletedHandler();

    public partial class Deferral
    {
        DeferralCompletedHandler done;
        public Deferral(DeferralCompletedHandler handler) { done = handler; }
        public void Complete() => Interlocked.Exchange(ref done, null)?.Invoke();
    }
}

namespace Windows.UI.Core
{
    public delegate void DispatchedHandler();

    public enum CoreDispatcherPriority { Low = -1, Normal = 0, High = 1 }

    public partial class CoreDispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;

        public CoreDispatcher()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "UI thread" };
            thread.Start();
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new Context(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Unhandled exception on UI thread: " + ex);
                }
            }
        }

        public bool HasThreadAccess => Thread.CurrentThread == thread;

        internal void Post(Action action) => queue.Add(action);

        /// <summary>
        /// The priority is ignored here and every callback runs in posting order; the platform
        /// dispatcher orders work by priority.
        /// </summary>
        public Task RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { agileCallback(); tcs.SetResult(true); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }

        public Task<T> RunAsync<T>(Func<Task<T>> function)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(async () =>
            {
                try { tcs.SetResult(await function()); }
                catch (Exception ex) { tcs.SetException(ex); }
            });
            return tcs.Task;
        }

        public Task RunTaskAsync(Func<Task> function) => RunAsync(async () => { await function(); return true; });

        sealed class Context : SynchronizationContext
        {
            readonly CoreDispatcher dispatcher;
            public Context(CoreDispatcher dispatcher) { this.dispatcher = dispatcher; }
            public override void Post(SendOrPostCallback d, object state) => dispatcher.Post(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
