/*
 * After a multi-chapter purchase, refreshes the balance, trims the chapter list to at most
 * ChapterNum ids, reads the book's format from the local database and queues an
 * OrderDownloadMultiChapter through ThreadPoolUtils.PayBook. SpecEnded and ChapterEXDownloaded are
 * handed on to that download work.
 */
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.ThreadPool;
using System;
using System.Threading.Tasks;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Common;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class OrderMultiChapterFinished : OrderFinishedBase
    {
        protected int ChapterId { get; set; }

        protected int ChapterNum { get; set; }

        protected int[] Chapters { get; set; }

        public OrderMultiChapterFinished(int rpId, int bookId, int chapterId, int chapterNum, int[] chapters)
            : base(rpId, bookId)
        {
            ChapterId = chapterId;
            ChapterNum = chapterNum;
            Chapters = chapters;
        }

        public async override Task Execute()
        {
            // Awaited first, so a balance failure stops before any download is queued.
            await UpdateBalance();

            // Example: five ids with ChapterNum 3 keeps the first three in order; a list of three
            // or fewer passes unchanged.
            if (Chapters.Length > ChapterNum)
            {
                int[] firstChapters = new int[ChapterNum];
                Array.Copy(Chapters, firstChapters, ChapterNum);
                Chapters = firstChapters;
            }

            string SDID = ApiPoolData.Instance.SDID;
            // The book must already be stored locally, since the fetched record is dereferenced
            // directly.
            int bookFormat = DBService.FetchBookByBizPK(this.RpId, this.BookId).BookFormat;

            WorkEventHandler ended = this.SpecEnded;
            OrderDownloadMultiChapter work = new OrderDownloadMultiChapter(SDID, this.RpId, this.BookId, bookFormat, Chapters);
            if (ended != null)
            {
                // Ended is added with +=, while ChapterEXDownloaded below is assigned, replacing
                // any handler the work already had.
                work.Ended += ended;
            }
            if (this.ChapterEXDownloaded != null)
            {
                work.ChapterEXDownloaded = this.ChapterEXDownloaded;
            }
            ThreadPoolUtils.PayBook(work);
        }

    }
}
