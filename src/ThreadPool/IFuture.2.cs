namespace Com.ZalnoVel.Service.ThreadPool
{
    /// <summary>
    /// 可中断与取消的接口
    /// </summary>
    public interface IFuture
    {
        /// <summary>
        /// 中断
        /// </summary>
        bool Suspend();

        /// <summary>
        /// 取消，取消后不可以执行
        /// </summary>
        bool Cancel();

        /// <summary>
        /// 继续执行
        /// </summary>
        /// <returns></returns>
        bool Resume();

        /// <summary>
        /// 获得一个取消状态
        /// </summary>
        /// <returns></returns>
        bool IsCanceled();

        /// <summary>
        /// 获得一个中断状态
        /// </summary>
        /// <returns></returns>
        bool IsSuspended();
    }
}
