namespace Com.ZalnoVel.Service.ThreadPool
{
    /// <summary>
    /// This is the caller's handle to one queued work. WorkResumed fires only when a Resume
    /// succeeds.
    /// </summary>
    public interface IFuture
    {
        /// <summary>
        /// 取消任务
        /// </summary>
        /// <returns>true：已取消，false 任务已取消不在进行任何操作</returns>
        bool Cancel();

        /// <summary>
        /// 任务是否被取消
        /// </summary>
        bool IsCanceled();

        /// <summary>
        /// 暂停任务
        /// </summary>
        /// <returns>true:成功，false：任务无法暂停或任务已暂不存在</returns>
        bool Suspend();

        /// <summary>
        /// 恢复任务
        /// </summary>
        /// <returns>true:成功，false：任务已是恢复状态</returns>
        bool Resume();

        /// <summary>
        /// 是否任务已暂停
        /// </summary>
        bool IsSuspended();

        /// <summary>
        /// 任务变更事件
        /// </summary>
        event WorkEventHandler WorkResumed;
    }
}
