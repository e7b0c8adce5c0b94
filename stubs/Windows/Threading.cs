// Stand-in for the Windows Runtime's Windows.System.Threading.ThreadPool and Windows.Foundation.IAsyncAction
// (host stand-in, not the real API): RunAsync runs the work item on the .NET thread pool.
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    /// <summary>A started work item (nothing of it is read).</summary>
    public interface IAsyncAction
    {
    }
}

namespace Windows.System.Threading
{
    /// <summary>The work of a RunAsync call; it gets the action that runs it.</summary>
    public delegate void WorkItemHandler(IAsyncAction operation);

    public static class ThreadPool
    {
        private sealed class WorkItem : IAsyncAction
        {
        }

        /// <summary>Queues the handler on the .NET thread pool and returns at once.</summary>
        public static IAsyncAction RunAsync(WorkItemHandler handler)
        {
            var action = new WorkItem();
            Task.Run(() => handler(action));
            return action;
        }
    }
}
