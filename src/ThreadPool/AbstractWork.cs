using System;
using System.Threading;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.ThreadPool
{
    public abstract class AbstractWork : IWork
    {
        //任务状态
        private int state = 0;

        /// <summary>
        /// 取消化任务并返回是否可取消
        /// </summary>
        /// <returns>true:如果这个任务已经取消False:如果这个任务已经在上一步执行</returns> 
        public virtual bool Cancel()
        {
            // Cancel only wins from the idle state 0 or the resumed state 64. A work that has
            // started (1 to 3) or is suspended (128) stays as it is and returns false.
            return Interlocked.CompareExchange(ref state, 8, 0) == 0 ||
                Interlocked.CompareExchange(ref state, 8, 64) == 64;
        }

        /// <summary>
        /// 自任务是否取消
        /// </summary>
        public virtual bool IsCanceled
        {
            get
            {
                return state == 8;
            }
        }

        /// <summary>
        /// 暂停任务
        /// </summary>
        /// <returns>true：任务已暂停；false：任务无法暂停不存在</returns>
        public virtual bool Suspend()
        {
            // Like Cancel, Suspend wins from the idle state 0 or the resumed state 64.
            return Interlocked.CompareExchange(ref state, 128, 0) == 0 ||
                Interlocked.CompareExchange(ref state, 128, 64) == 64;
        }

        /// <summary>
        /// 自任务是否暂停
        /// </summary>
        public virtual bool IsSuspended
        {
            get
            {
                return state == 128;
            }
        }

        /// <summary>
        /// 恢复任务
        /// </summary>
        /// <returns>true：顺利完成；是否已恢复</returns>
        public virtual bool Resume()
        {
            // Resume only moves 128 back to 64, so calling it twice returns false the second time.
            return Interlocked.CompareExchange(ref state, 64, 128) == 128;
        }

        /// <summary>
        /// 指定任务是否已经启动
        /// </summary>
        public virtual bool IsStarted 
        { 
            get
            {
                // States 1, 2 and 3 count as started. 64 and 128 do not.
                return 1 <= state && state <= 3;
            }
        }

        /// <summary>
        /// 预执行方法
        /// 
        /// @return true：已执行异步任务并调用了doExecute方法；false：未在异步任务中执行doExecute方法
        /// </summary>
        public virtual Task<bool> PreExecute()
        {
            // The body runs on a pool thread under lock(this), so it never overlaps Execute on the
            // same work.
            return Task<bool>.Factory.StartNew(() => {
                lock (this)
                {

                    // This claims the work by moving 0 (or 64, resumed) to 1. The old value decides
                    // the branch: 4 or 8 means cancelled, 128 means suspended, 0 means it is now running.
                    int oldState = Interlocked.CompareExchange(ref state, 1, 0);
                    if (oldState == 64 && Interlocked.CompareExchange(ref state, 1, 64) == 64)
                    {
                        oldState = 0;
                    }
                    if (oldState == 4 || oldState == 8)
                    {
                        this.OnCanceled();
                    }
                    else
                    {
                        if (oldState == 128)
                        {
                            this.OnSuspended();
                        }
                        else if (oldState == 0)
                        {
                            // After the claim above, state is 1, so this compare against 0 leaves
                            // state at 1 and returns 1.
                            oldState = Interlocked.CompareExchange(ref state, 3, 0);
                            this.OnStart1();
                            try
                            {
                                if (oldState != 8)
                                {
                                    // This only sets 3 if the state is still 2.
                                    oldState = Interlocked.CompareExchange(ref state, 3, 2);
                                    this.OnStart2();
                                    if (oldState != 8)
                                    {
                                        this.DoExecute();
                                        this.OnSuccess();
                                        return true;
                                    }
                                }
                                this.OnCanceled();
                                return true;
                            }
                            catch (Exception e)
                            {
                                // An exception from OnStart1 is not caught here; only exceptions
                                // from OnStart2 onwards reach OnError.
                                OnError(e);
                            }
                        }
                    }
                    return false;
                }
            });
        }

        /// <summary>
        /// 同步执行任务
        /// </summary>
        /// <returns>任务是否执行成功</returns>
        public virtual bool Execute()
        {
            // This runs synchronously under the same lock as PreExecute. A work that is not in
            // state 0 or 64 (resumed) throws unless it is cancelled (8) or suspended (128).
            lock (this)
            {
                if (state == 8)
                {
                    return false;
                }
                if (state == 128)
                {
                    return false;
                }
                if (state != 0 && state != 64)
                {
                    throw new Exception("同步任务状态与异步任务状态冲突");
                }
                try
                {
                    state = 3;
                    this.DoExecute();
                    OnSuccess();
                    return true;
                }
                catch (Exception e)
                {
                    OnError(e);
                }
                return false;
            }
        }

        /// <summary>
        /// 真正执行任务的方法(应该自动XX方法执行catch异常，调用OnSuccess或这个OnError事)
        /// </summary>
        public abstract void DoExecute();

        /// <summary>
        /// 任务开始执行时进行的方法，此时任务已经开始执行
        /// </summary>
        public virtual void OnStart1() { }

        /// <summary>
        /// 任务开始执行时进行的方法，此时OnStart1方法已调用
        /// </summary>
        public virtual void OnStart2() { }

        /// <summary>
        /// 任务暂停时进行的方法，此时任务没有执行
        /// </summary>
        public virtual void OnSuspended() { }

        /// <summary>
        /// 任务执行成功后调的方法（DoExecute()方法回调OnSuccess方法）
        /// </summary>
        public virtual void OnSuccess() { }

        /// <summary>
        /// 任务执行异常后类用的方法（这种情况会自动调用一个XX方法）
        /// </summary>
        public virtual void OnError(Exception exception) { }

        /// <summary>
        /// 任务执行取消后时进行的方法，此时任务没有执行
        /// </summary>
        public virtual void OnCanceled() { }
    }
}
