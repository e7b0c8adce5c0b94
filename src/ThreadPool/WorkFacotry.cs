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
            LinkedListNode<T> node = null;

            // The lock covers both removing the finished node and choosing the next job, so two
            // workers cannot take the same job.
            Lock();
            do
            {
                node = this.CurrentNode;
                next = this.Next;
                if (node != null)
                {
                    // The current node is unlinked on every pass, so a cancelled job that was just
                    // read is removed from the list before the loop reads again.
                    node.List.Remove(node);
                }

                if (next == null)
                {
                    // No job is left; null is returned to the worker.
                    break;
                }

                // Suspended jobs are stepped over without being removed, so they stay queued for
                // later.
                while (next.IsSuspended)
                {
                    next = this.Next;
                }
            }
            while (next.IsCanceled);
            Unlock();

            return next;
        }
    }
}
