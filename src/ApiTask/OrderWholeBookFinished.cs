/*
 * After a whole-book purchase, refreshes the balance, reads the book's format and queues an
 * OrderDownloadWholeBook for the current SDID with the reading chapter. SpecEnded and
 * ChapterEXDownloaded are forwarded to the download work when set.
 */
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.ThreadPool;
using System;
using System.Threading.Tasks;

using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.Persistent;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class OrderWholeBookFinished : OrderFinishedBase
    {
        /// <summary>
        /// Passed to the download work as the reader's current chapter.
        /// </summary>
        protected int ReadingChapter { get; set; }

        public OrderWholeBookFinished(int rpId, int bookId, int readingchapter)
            :base(rpId, bookId)
        {
            ReadingChapter = readingchapter;
        }

        public async override Task Execute()
        {
            // Runs first, so the new balance is stored before the download is queued.
            await UpdateBalance();
            string SDID = ApiPoolData.Instance.SDID;
            int bookFormat = DBService.FetchBookByBizPK(this.RpId, this.BookId).BookFormat;

            WorkEventHandler ended = this.SpecEnded;
            OrderDownloadWholeBook work = new OrderDownloadWholeBook(SDID, this.RpId, this.BookId, ReadingChapter, bookFormat);
            if (ended != null)
            {
                work.Ended += ended;
            }
            if (this.ChapterEXDownloaded != null)
            {
                work.ChapterEXDownloaded = this.ChapterEXDownloaded;
            }
            // Execute returns once the work is handed over; further progress reaches the caller
            // only through the forwarded handlers.
            ThreadPoolUtils.PayBook(work);
        }   
    }
}
