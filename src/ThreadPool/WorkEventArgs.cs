/*
 * Event data for work events: a result, a further object, and a status that stays FAILURE unless a
 * sender sets it.
 */
using System;

namespace Com.ZalnoVel.Service.ThreadPool
{
    public class WorkEventArgs : EventArgs
    {
        public WorkEventArgs() { Status = WorkStatus.FAILURE; }

        /// <summary>
        /// 结果数据
        /// </summary>
        public object Result { get; set; }

        /// <summary>
        /// 对象数据
        /// </summary>
        public object Object { get; set; }

        /// <summary>
        /// 状态码
        /// </summary>
        public WorkStatus Status { get; set; }
    }
}
