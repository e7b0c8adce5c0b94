/*
 * Fetches a book's basic details by its SDID string and the numeric RpId and BookId, both cast to
 * uint for the call. On a successful response the "data" object is copied into a new Book and
 * wrapped with the requested BookId. Args.Result is set to null by ConstructArgs in the
 * constructor, so it stays null when the response is not OK.
 */
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.ThreadPool;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.ApiTask
{
    public sealed class RequestBookBasicInfoBySDID : Work
    {
        private int RpId;
        private int BookId;
        private string SDID;

        public RequestBookBasicInfoBySDID(int rd, int bd, string sdid)
        {
            RpId = rd;
            BookId = bd;
            SDID = sdid;
            ConstructArgs();
        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }

        public async override Task Execute()
        {
            HttpRes resp = await ApiPool.Instance.BookGetBasicInfoBySDID((uint)RpId, (uint)BookId, SDID);
            if (resp.IsOk)
            {
                Book aBook = new Book();


                resp.CopyTo("data", aBook);

                RequestBookBasicInfoBySDIDResualt resualt = new RequestBookBasicInfoBySDIDResualt();
                resualt.bookid = BookId;
                resualt.rusualtBook = aBook;
                // Callers can tell success from failure only by Args.Result being non-null.
                Args.Result = resualt;

            }
        }
    }
}
