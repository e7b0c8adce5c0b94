namespace Com.ZalnoVel.Service.ThreadPool
{
    //任务变更回调
    public delegate void WorkEventHandler(object sender, WorkEventArgs args);
}
