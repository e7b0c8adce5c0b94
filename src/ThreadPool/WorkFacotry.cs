using System.Collections.Generic;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.ThreadPool
{
    /// <summary>
    /// Queue that hands out jobs one at a time, skipping suspended ones and dropping cancelled
    /// ones.
    /// </summary>
    public class WorkFacotry<T>: AbstractWorkFactory<T> where T:Work 
    {
        
     
        
       
        public WorkFacotry(int parellelTasks = 3):base(parellelTasks)
        {
           
        }

       
        public async override Task<T> Read()
        {
            T next = null;

            // The lock covers both choosing the next job and unlinking it, so two workers cannot
            // take the same job.
            Lock();
            try
            {
                do
                {
                    next = this.Next;

                    // Suspended jobs are stepped over without being removed, so they stay queued for
                    // later.
                    while (next != null && next.IsSuspended)
                    {
                        next = this.Next;
                    }
                    if (next == null)
                    {
                        // No job is left, or only suspended ones; null is returned to the worker.
                        break;
                    }

                    // The job read is unlinked at once: a cancelled one is dropped, and one handed out
                    // is no longer in the list that Insert rebuilds, so it cannot run twice.
                    Remove(this.CurrentNode);
                }
                while (next.IsCanceled);
            }
            finally
            {
                Unlock();
            }

            return next;
        }
    }
}
