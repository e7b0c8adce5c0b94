/*
 * Base for the work that follows a purchase. UpdateBalance fetches the user's balance from the
 * server and writes it both to the stored current user and to ApiPoolData. The two handlers are
 * passed by subclasses to the download work they queue.
 */
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.ThreadPool;
using System;
using System.Threading.Tasks;

using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Common;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class OrderFinishedBase : Work
    {
        protected int RpId { get; set; }

        protected int BookId { get; set; }

        protected int readingchapterID { get; set; }
        /// <summary>
        /// Added to the queued download work's Ended event.
        /// </summary>
        public WorkEventHandler SpecEnded { get; set; }
        public WorkEventHandler ChapterEXDownloaded { get; set; }
        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = "Error";
        }
        public OrderFinishedBase(int rpId, int bookId)
        {
            RpId = rpId;
            BookId = bookId;
        }

        protected async Task UpdateBalance()
        {
            var result = await ApiPool.Instance.OrderGetUserBalance();
            // int.Parse throws if data.balance is not integer text, so nothing below runs and
            // neither copy of the balance changes.
            int balance = int.Parse(result["data.balance"]);
            var user = DBService.CurrentUser();
            user.Balance = balance;
            DBService.UpdateCurrentUser(user);

            ApiPoolData.Instance.Balance = balance;
        }

        public override async Task Execute()
        {

        }
    }
}
