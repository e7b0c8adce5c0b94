/*
 * Base for query tasks: stores the book identifiers and, unlike OrderBase, calls ConstructArgs in
 * its own constructor, so Args holds "Error" right after construction.
 */
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.ThreadPool;
using System.Threading.Tasks;
namespace Com.ZalnoVel.Service.ApiTask
{
    public class QueryBase : Work
    {
        public QueryBase(int rpId, int bookId)
        {
            RpId = rpId;
            BookId=bookId;
            // Being a virtual call, any subclass override runs here, before the subclass
            // constructor body.
            ConstructArgs();

        }

        protected int RpId { get; set; }

        protected int BookId { get; set; }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = "Error";
        }

        public async override Task Execute()
        {
        }
    }
}
