/*
 * Base for order tasks: holds the book identifiers and lets ConstructArgs set Args to an "Error"
 * string result until a subclass's Execute replaces it.
 */
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.ThreadPool;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.Persistent;
namespace Com.ZalnoVel.Service.ApiTask
{
    public class OrderBase : Work
    {
        protected int RpId { get; set; }

        protected int BookId { get; set; }

        public OrderBase(int rpId, int bookId)
        {
            RpId = rpId;
            BookId= bookId;
        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = "Error";
        }

        /// <summary>
        /// Empty here; subclasses override it with the actual order call.
        /// </summary>
        public async override Task Execute()
        {
        }
    }
}
