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
                task = await this.Channel.Read();
                this.channel.Unlock();
                if (task != null)
                {
                    #region Executer
                    var taskexe = task;
                    Windows.System.Threading.ThreadPool.RunAsync(async (IAsyncAction operation) =>
                    {
                        // When PreExecute returns false, Execute and PostExecute are skipped, but
                        // FireEvent still runs and the slot is still released.
                        bool isContinue = await taskexe.PreExecute();
                        if (isContinue)
                        {
                            try
                            {
                                await taskexe.Execute();
                            }
                            catch (Exception ex)
                            {
                                CrashReportTrace.WriteException(ex);
                            }
                            await taskexe.PostExecute();
                        }

                        // FireEvent is posted to the UI thread, which can run after the slot is
                        // released and the next job has started.
                        UIDispatcher.BeginInvoke(() =>
                        {
                            taskexe.FireEvent();
                        });
                        Interlocked.Add(ref Count, 1);
                        // A paused but not stopped dispatcher is restarted when a job finishes, so
                        // queued work continues.
                        if (this.IsPaused() && !this.IsStopped())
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
