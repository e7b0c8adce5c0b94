/*
 * Gives a caller control of one work's suspend, cancel and resume as a future. After a successful
 * resume it raises WorkResumed with the work as the result, which the work factories use to bring
 * that work up next.
 */
using System.Threading;

namespace Com.ZalnoVel.Service.ThreadPool
{
    public class FutureImpl : IFuture
    {
        //任务变更事件
        private WorkEventHandler resumed;

        //任务实现
        private Work work;

        //构造函数
        public FutureImpl(Work _work)
        {
            work = _work;
        }

        //暂停任务
        public virtual bool Suspend()
        {
            return work.Suspend();
        }

        //取消任务
        public virtual bool Cancel()
        {
            return work.Cancel();
        }

        //恢复任务
        public virtual bool Resume()
        {
            bool isSuccess = work.Resume();
            // Raised only when the work really went from suspended to resumed, and only if a
            // handler is attached.
            if (isSuccess && resumed != null)
            {
                //添加一个新的任务执行
                WorkEventArgs args = new WorkEventArgs();
                args.Result = work;
                resumed(this, args);
            }
            return isSuccess;
        }

        //任务是否取消
        public virtual bool IsCanceled()
        {
            return work.IsCanceled;
        }

        //任务是否暂停
        public virtual bool IsSuspended()
        {
            return work.IsSuspended;
        }

        //任务变更事件
        public virtual event WorkEventHandler WorkResumed
        {
            add {
                WorkEventHandler _resumed = resumed;
                WorkEventHandler _comparand;
                do
                {
                    _comparand = _resumed;
                    // The combined delegate is stored only if the field still holds the value
                    // read. If another thread changed it in between, the loop retries with the
                    // newer value, so no handler is lost.
                    WorkEventHandler _value = (WorkEventHandler)System.Delegate.Combine(_comparand, value);
                    _resumed = Interlocked.CompareExchange(ref resumed, _value, _comparand);
                }
                while (_resumed != _comparand);
            }
            remove
            {
                WorkEventHandler _resumed = resumed;
                WorkEventHandler _comparand;
                do
                {
                    _comparand = _resumed;
                    // Removal retries the same way until its swap succeeds.
                    WorkEventHandler _value = (WorkEventHandler)System.Delegate.Remove(_comparand, value);
                    _resumed = Interlocked.CompareExchange(ref resumed, _value, _comparand);
                }
                while (_resumed != _comparand);
            }
        }
    }
}
