/*
 * Outcome of an order or query task: success flag, failure message, or a payload (an Order in
 * these tasks).
 */
namespace Com.ZalnoVel.Service.ApiTask
{
    public class OrderResult
    {
        public bool Succeed { get; set; }

        public string FailedInfo { get; set; }

        public object SucceedInfo { get; set; }
    }
}
