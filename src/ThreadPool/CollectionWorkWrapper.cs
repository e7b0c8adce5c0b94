/*
 * Base for a work item that hands out a sequence of child work items through HasNext and Next. It
 * agrees to suspend or cancel only while children remain.
 */
namespace Com.ZalnoVel.Service.ThreadPool
{
    public abstract class CollectionWorkWrapper : Work
    {
        abstract public bool HasNext { get; }
        abstract public Work Next { get; }

        internal override bool Suspend()
        {
            // A canceled collection cannot be suspended, and one with no remaining children
            // refuses both suspend and cancel.
            if (HasNext && IsCanceled == false)
            {
                IsSuspended = true;
                return true;
            }
            return false;
        }
        internal override bool Cancel()
        {
            if (HasNext)
            {
                IsCanceled = true;
                return true;
            }
            return false;
        }
    }
}
