/*
 * Base for pool work items. PreExecute builds Args through the overridable ConstructArgs and marks
 * the item started, Execute does the work, and FireEvent hands Args to Ended listeners. Suspended,
 * canceled and started flags decide which state changes are allowed.
 */
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.ThreadPool
{
    public abstract partial class Work
    {
        public virtual event WorkEventHandler Ended;

        public virtual WorkEventArgs Args { get; set; }

        protected virtual void ConstructArgs() { Args = new WorkEventArgs(); }

        public virtual Task Execute() { return Task.CompletedTask; }

        #region internal

        internal virtual bool Suspend()
        {
            // Suspending is refused once the item has started or been canceled, and the return
            // value tells the caller whether the flag changed.
            if (!IsStarted && !IsCanceled)
            {
                IsSuspended = true;
                return true;
            }
            return false;
        }

        internal virtual bool Resume()
        {
            if (IsSuspended && !IsCanceled)
            {
                IsSuspended = false;
                return true;
            }
            return false;
        }

        internal virtual bool Cancel()
        {
            // Unlike Suspend, Cancel also succeeds on an item that is already canceled or
            // suspended, and it leaves IsSuspended as it was.
            if (!IsStarted)
            {
                IsCanceled = true;
                return true;
            }
            return false;
        }

        internal virtual bool IsSuspended { get; set; }
        internal virtual bool IsCanceled { get; set; }
        internal virtual bool IsStarted { get; set; }

        public virtual async Task<bool> PreExecute()
        {
            ConstructArgs();
            IsStarted = true;

            return true;
        }

        public virtual async Task<bool> PostExecute()
        {
            return true;
        }

        #endregion

        public void FireEvent()
        {
            if (this.Ended != null) 
                Ended(this, Args);
        }
    }

}
