using System.Threading.Tasks;
namespace Com.ZalnoVel.Service.ThreadPool
{
    /// <summary>
    /// This is the contract that the factories and futures drive. The state changes are in
    /// AbstractWork.
    /// </summary>
    public interface IWork
    {
        /// <summary>
        /// 取消任务
        /// </summary>
        /// <returns>true:成功/false</returns>
         bool Cancel();

        /// <summary>
        /// 暂停任务
        /// </summary>
        /// <returns>是否任务已暂停（PS:文课任务不存在）</returns>
         bool Suspend();

        /// <summary>
        /// 回复任务
        /// </summary>
        /// <returns>true：成功；否则true任务已回复</returns>
         bool Resume();

        /// <summary>
        /// 预执行任务
        /// </summary>
         Task<bool> PreExecute();

        /// <summary>
        /// 是否任务取消
        /// </summary>
         bool IsCanceled
        {
            get;
        }

        /// <summary>
        /// 是任务否暂停
        /// </summary>
         bool IsSuspended
        {
            get;
        }

        /// <summary>
        /// 是任务否启动
        /// </summary>
         bool IsStarted
        {
            get;
        }
    }
}
