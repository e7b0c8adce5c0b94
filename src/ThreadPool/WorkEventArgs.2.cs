using System;

namespace Com.ZalnoVel.Service.ThreadPool
{
    /// <summary>
    /// 任务状态
    /// </summary>
    public enum WorkStatus
    {
        SUCCESS,
        FAILURE
    }

    public delegate void WorkEventHandler(object sender, WorkEventArgs args);

    /// <summary>
    /// 线程任务结果通知事件类型
    /// </summary>
    public class WorkEventArgs
    {
        /// <summary>
        /// 构造默认事件，默认值为FAILURE
        /// </summary>
        public WorkEventArgs()
        {
            // A new result reports failure until the job explicitly sets SUCCESS, so a job that
            // exits early is counted as failed.
            this.Status = WorkStatus.FAILURE;
        }

        /// <summary>
        /// 获得事件状态，成功/失败
        /// </summary>
        public virtual WorkStatus Status { get; set; }

        /// <summary>
        /// 获得事件任务执行后的结果
        /// </summary>
        public virtual Object Result { get; set; }
    }
}
