using Com.ZalnoVel.Common.Crash;
using Com.ZalnoVel.Common.Util;
using System;
using System.Threading;
using Windows.Foundation;
using Windows.System.Threading;

namespace Com.ZalnoVel.Service.ThreadPool
{
    /// <summary>
    /// Runs up to Count jobs at once from the factory. Count is decremented when a job is taken and
    /// restored when it ends.
    /// </summary>
    public class Dispatcher<T>
        where T:Work
    {
        private AbstractWorkFactory<T> channel;
        private long Count = 3;
        private bool isPaused = false;
        //用户暂停：结束的任务不重启调度器 (a user's Pause is kept until Start is called)
        private bool isUserPaused = false;
        private bool isStopped = false;
        public Dispatcher(AbstractWorkFactory<T> channel, int parellelTasks)
        {
            this.channel = channel;
            this.Count = parellelTasks;
        }

        protected AbstractWorkFactory<T> Channel
        {
            get { return channel; }
        }

        /// <summary>
        /// Pause only stops new jobs being taken; running jobs finish.
        /// </summary>
        public void Pause()
        {
            this.channel.Lock();
            this.isPaused = true;
            this.isUserPaused = true;
            this.channel.Unlock();
        }

        public void Stop()
        {
            this.channel.Lock();
            this.isStopped = true;
            this.channel.Unlock();
        }

        /// <summary>
        /// Clears only the stop flag; Start must be called again to resume.
        /// </summary>
        public void ReStart()
        {
            this.channel.Lock();
            this.isStopped = false;
            this.channel.Unlock();
        }

        public bool IsStopped()
        {
            return this.isStopped;
        }

        public bool IsPaused()
        {
            return this.isPaused;
        }

        /// <summary>
        /// Async void, so callers cannot await it or catch its exceptions.
        /// </summary>
        public async void Start()
        {
            isPaused = false;
            isUserPaused = false;
            while (true)
            {
                Work task = null;
                if (this.IsPaused() || this.IsStopped())
                {
                    break;
                }
                // The flags are checked again under the lock because Pause or Stop may have run
                // between the first check and taking the lock.
                this.channel.Lock();
                if (this.IsPaused() || this.IsStopped())
                {
                    this.channel.Unlock();
                    break;
                }
                long count = Interlocked.Read(ref Count);
                // With no free slot or no queued job, the dispatcher marks itself paused, so a
                // finishing job will restart it.
                if (count == 0 || !this.channel.HasNext)
                {
                    this.isPaused = true;
                    this.channel.Unlock();
                    break;
                }
                Interlocked.Add(ref Count, -1);
                // The read is waited for on this thread, which owns the lock and so must unlock it.
                task = this.Channel.Read().Result;
                this.channel.Unlock();
                if (task != null)
                {
                    #region Executer
                    Windows.System.Threading.ThreadPool.RunAsync(async (IAsyncAction operation) =>
                    {
                        // When PreExecute returns false or throws, Execute and PostExecute are skipped,
                        // but FireEvent still runs and the slot is still released.
                        try
                        {
                            bool isContinue = await task.PreExecute();
                            if (isContinue)
                            {
                                try
                                {
                                    await task.Execute();
                                }
                                catch (Exception ex)
                                {
                                    CrashReportTrace.WriteException(ex);
                                }
                                await task.PostExecute();
                            }
                        }
                        catch (Exception ex)
                        {
                            CrashReportTrace.WriteException(ex);
                        }

                        // FireEvent is posted to the UI thread, which can run after the slot is
                        // released and the next job has started.
                        UIDispatcher.BeginInvoke(() =>
                        {
                            task.FireEvent();
                        });
                        // The slot is released and the flags read under the lock, so a Start that has just
                        // found no free slot has marked itself paused by now. A dispatcher that is idle,
                        // not paused by the user and not stopped is restarted, so queued work continues.
                        this.channel.Lock();
                        Interlocked.Add(ref Count, 1);
                        bool isRestart = this.IsPaused() && !this.isUserPaused && !this.IsStopped();
                        this.channel.Unlock();
                        if (isRestart)
                        {
                            this.Start();
                        }
                    });
                    #endregion
                }
                else
                {
                    Interlocked.Add(ref Count, 1);
                    break;
                }
            }
            this.isPaused = true;
        }

    }
}
