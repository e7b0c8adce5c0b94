// Stand-in for the Windows Runtime's Windows.ApplicationModel.Core.CoreApplication and Windows.UI.Core.CoreDispatcher
// (host stand-in, not the real API), cut short to CoreApplication.MainView.Dispatcher: one stand-in UI thread (a
// background thread started on first use) that runs posted actions in order; an action's exception goes to stderr.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Core;

namespace Windows.UI.Core
{
    /// <summary>Only the value the project uses; every action goes to the one queue.</summary>
    public enum CoreDispatcherPriority
    {
        Normal = 0
    }

    public delegate void DispatchedHandler();

    public sealed class CoreDispatcher
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly object _lock = new object();
        private Thread _thread;

        internal CoreDispatcher()
        {
        }

        /// <summary>True on the stand-in UI thread.</summary>
        public bool HasThreadAccess
        {
            get { return _thread != null && Thread.CurrentThread == _thread; }
        }

        /// <summary>
        /// Posts the action to the UI thread; the task completes once it has run (also when it threw).
        /// </summary>
        public Task RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lock)
            {
                if (_thread == null)
                {
                    _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
                    _thread.Start();
                }
            }
            _queue.Add(() =>
            {
                try
                {
                    agileCallback();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[ui] " + ex);
                }
                done.SetResult();
            });
            return done.Task;
        }

        private void Loop()
        {
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                action();
            }
        }
    }
}

namespace Windows.ApplicationModel.Core
{
    public sealed class CoreApplicationView
    {
        internal CoreApplicationView()
        {
        }

        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();
    }

    public static class CoreApplication
    {
        public static CoreApplicationView MainView { get; } = new CoreApplicationView();
    }
}
