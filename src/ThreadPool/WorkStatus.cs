/*
 * Outcome of a work event; FAILURE is another name for ERROR, both 1, so the two cannot be told
 * apart.
 */
namespace Com.ZalnoVel.Service.ThreadPool
{
    public enum WorkStatus
    {
        SUCCESS = 0,
        ERROR = 1,
        FAILURE = ERROR
    }
}
