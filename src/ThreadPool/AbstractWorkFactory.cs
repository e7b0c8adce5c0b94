/*
 * Keeps queued works in a linked list that a cursor walks, and leaves the choice of what to hand
 * out to subclasses through Read. Add appends works. Insert puts a new batch ahead of the works
 * already queued. Both return one future per work, and resuming a future moves the cursor so that
 * work comes next. Each change to the list first stops the dispatcher and takes the mutex, then
 * releases it and restarts and starts the dispatcher. The cursor runs off the end to null once and
 * then starts again at the first node, so the list is visited round and round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.ThreadPool
{
    public abstract class AbstractWorkFactory<T> where T : Work
    {
        //调度器
        private Dispatcher<T> _dispatcher;

        //互斥锁
        private Mutex _g_lock = new Mutex();
        //数据循环器
        private LinkedList<T> _dataCycle;
        //当前节点
        private LinkedListNode<T> _current;

        //构造函数
        public AbstractWorkFactory(int parellelTasks)
        {
            _dispatcher = new Dispatcher<T>(this, parellelTasks);
            _dataCycle = new LinkedList<T>();
            _current = null;
        }

        //加锁函数
        internal void Lock()
        {
            // A Mutex belongs to the thread that took it, and that thread can take it again.
            // Nested calls therefore do not block, such as Next locking and then reading NextNode,
            // which locks again. Each WaitOne needs its own ReleaseMutex on the same thread.
            _g_lock.WaitOne();
        }
        //解锁函数
        internal void Unlock()
        {
            _g_lock.ReleaseMutex();
        }

        //添加任务
        public void Add<U>(ICollection<U> tasks) where U : T
        {
            // This overload drops the futures, so callers that need to suspend or resume these
            // works must use the IEnumerable overload.
            Add<U>(tasks.AsEnumerable<U>());
        }

        //添加任务
        public ICollection<IFuture> Add<U>(IEnumerable<U> tasks) where U : T
        {
            // The dispatcher is stopped before the list changes, and while it is stopped NextNode
            // leaves the cursor where it is.
            _dispatcher.Stop();
            Lock();
            ICollection<IFuture> futures = new List<IFuture>() ;
            try
            {
                foreach (U work in tasks)
                {
                    this._dataCycle.AddLast(work);
                    FutureImpl future = new FutureImpl(work);
                    // Each future's resume handler is bound to this factory, so resuming the work
                    // puts it back at the head of the cursor here.
                    future.WorkResumed += new WorkEventHandler(future_WorkResumed);
                    futures.Add(future);
                }
            }
            finally
            {
                Unlock();
            }
            _dispatcher.ReStart();
            _dispatcher.Start();
          
            return futures;
        }

        void future_WorkResumed(object sender, WorkEventArgs args)
        {

            _dispatcher.Stop();
            Lock();
            Work work = args.Result as Work;
            if (work != null)
            {
                // Find compares with Equals from the first node, so the first equal work is the
                // one chosen. A work no longer in the list leaves the cursor unchanged.
                LinkedListNode<T> item = this._dataCycle.Find((T)work);
                if (item != null)
                {
                    // With the cursor on the node before, the next NextNode returns the resumed
                    // work. For the first node Previous is null, and a null cursor also starts at
                    // First.
                    this._current = item.Previous;
                }
            }
            Unlock();
            _dispatcher.ReStart();
            _dispatcher.Start();
        }

        //插入任务
        public ICollection<IFuture> Insert<U>(IEnumerable<U> tasks) where U : T
        {
            _dispatcher.Stop();

            Lock();
            ICollection<IFuture> futures = new List<IFuture>();
            try
            {
                // Builds the new order: the new batch first, then each queued work that is neither
                // cancelled nor already in the batch, in its old order. For example, queue A, B
                // (cancelled), C with batch C, D gives C, D, A.
                LinkedList<T> ts = new LinkedList<T>();
                foreach (U work in tasks)
                {
                    ts.AddLast(work);
                    FutureImpl future = new FutureImpl(work);
                    future.WorkResumed += new WorkEventHandler(future_WorkResumed);
                    futures.Add(future);
                }
                LinkedListNode<T> node = this._dataCycle.First;
                while (node != null)
                {
                    T value = node.Value;
                    if ((!value.IsCanceled) && (!ts.Any<T>(delegate(T ele)
                    {
                        if (value == null)
                            return false;
                        return ele.Equals(value);
                    })))
                    {
                        // A suspended work that is not in the new batch stays queued too.
                        ts.AddLast(node.Value);
                    }
                    LinkedListNode<T> next = node.Next;
                    if (next == node)
                    {
                        break;
                    }
                    node = next;
                }
                this._dataCycle.Clear();
                foreach (T work in ts)
                {
                    this._dataCycle.AddLast(work);
                }
                // The cursor is cleared so the next read starts at the first work of the new
                // order.
                this._current = null;
            }
            finally
            {
                Unlock();
            }
            _dispatcher.ReStart();
            _dispatcher.Start();
            return futures;
        }

        //移除节点
        protected void Remove(LinkedListNode<T> node)
        {
            // The cursor steps back to the node before, so it never stays on a removed node and
            // the next NextNode lands on the node that followed the removed one.
            if (_current == node)
            {
                _current = node.Previous;
            }
            node.List.Remove(node);
        }

        //当前节点
        protected virtual LinkedListNode<T> CurrentNode
        {
            get
            {
                return _current;
            }
        }

        //重置
        protected virtual void Reset()
        {
            // With no cursor, the next NextNode starts at the first node once the dispatcher is
            // not stopped.
            _current = null;
        }

        //下个节点
        protected virtual LinkedListNode<T> NextNode
        {
            get
            {
                Lock();
                if (_dataCycle.Count == 0)
                {
                    _current = null;
                    Unlock();
                    return null;
                }
                // A null cursor moves to First and any other cursor moves to its Next, but only
                // while the dispatcher is not stopped. For example, with list A, B and the cursor
                // on B, one call gives null and the call after gives A.
                if (_current == null)
                {
                    if (!_dispatcher.IsStopped())
                    {
                        _current = _dataCycle.First;
                    }
                }
                else if (!_dispatcher.IsStopped())
                {
                    _current = _current.Next;
                }
                Unlock();
                return _current;
            }
        }

        //当前任务
        protected virtual T Current
        {
            get
            {
                Lock();
                T work = default(T);
                LinkedListNode<T> node = this.CurrentNode;
                if (node != null)
                {
                    work = node.Value;
                }
                Unlock();
                return work;
            }
        }

        //下个任务
        protected virtual T Next
        {
            get
            {
                Lock();
                T work = default(T);
                LinkedListNode<T> node = this.NextNode;
                if (node != null)
                {
                    work = node.Value;
                }
                Unlock();
                return work;
            }
        }

        //是否存在下个任务
        public virtual bool HasNext
        {
            get
            {
                // Read without the mutex, so the count can change right after it is read.
                return !(_dataCycle.Count == 0);
            }
        }

        //读取任务(抽象工厂)
        public abstract Task<T> Read();
    }
}
