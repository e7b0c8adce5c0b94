/*
 * Exercises chapter price queries, chapter and whole-book orders, and the downloads that follow an
 * order, each against a freshly reset environment with a started store whose account balance the
 * tests set. Every order goes through Order, which runs a Work on the PayBook queue via
 * TestEnv.Run and casts the event result to OrderResult. Chapters flattens an order's chapter list
 * into (ChapterId, Price, IsOrdered) tuples so a whole expected list is compared in one assertion.
 * Download outcomes come back through event callbacks that complete TaskCompletionSource objects,
 * which are awaited with a 30-second limit so a missing event fails the test instead of hanging
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Service.ApiTask;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.EBook;
using Com.ZalnoVel.Service.ThreadPool;
using Xunit;

namespace Com.ZalnoVel.Tests
{
    public class OrderTests
    {
        /// <summary>
        /// Expected plain text of chapters 23 and 24 of book 1002 once they are downloaded and
        /// opened through SnbEngine.OpenTextChapter.
        /// </summary>
        private const string Text23 = "远航号停靠在一座废弃的星港。\n走廊的灯一盏接一盏亮起，仿佛一直在等他们。";
        private const string Text24 = "他们终于找到了信号的来源：一台孤独的导航塔。\n船长关掉了它，转身说：“我们回家。”";

        /// <summary>
        /// For book 1002 the asserted prices are 5 for chapter 23 and 8 for chapter 24.
        /// QueryAllChapters lists only those two, and the "after" query with 24 still returns 24,
        /// so the given id is included. QueryMultiChapters returns a requested free chapter such as
        /// 21 with price 0.
        /// </summary>
        [Fact]
        public async Task PriceQueries()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                await TestEnv.SignInAndSync(1002);
                var all = await Order(new QueryAllChapters(1, 1002));
                Assert.True(all.Succeed);
                Assert.Equal(new[] { (23, 5, 1), (24, 8, 1) }, Chapters(all));
                Assert.Equal(new[] { (24, 8, 1) }, Chapters(await Order(new QueryAllChaptersAfter(1, 1002, 24))));
                Assert.Equal(new[] { (23, 5, 1), (24, 8, 1) }, Chapters(await Order(new QueryAllChaptersAfter(1, 1002, 22))));
                Assert.Equal(new[] { (21, 0, 0), (24, 8, 1) }, Chapters(await Order(new QueryMultiChapters(1, 1002, new[] { 21, 24 }))));
                // An empty id array is rejected with the SID_Error_4001 text rather than returning
                // an empty list.
                var none = await Order(new QueryMultiChapters(1, 1002, new int[0]));
                Assert.False(none.Succeed);
                Assert.Equal(StringHelper.GetStringByID("SID_Error_4001"), none.FailedInfo);
                // An unknown book id, 9999, fails with the SID_Error_2001 text.
                Assert.Equal(StringHelper.GetStringByID("SID_Error_2001"), (await Order(new QueryAllChapters(1, 9999))).FailedInfo);
                // Repeating the first query after the others still yields two chapters, so queries
                // on their own mark nothing as bought.
                Assert.Equal(2, Chapters(await Order(new QueryAllChapters(1, 1002))).Length);
            }
        }

        [Fact]
        public async Task MultiChapterOrderDownloadsAndOpensBoughtChapter()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                string sdid = await TestEnv.SignInAndSync(1002);
                // Before any order, the paid chapter cannot be opened: -3 is the code for a paid
                // chapter without a record or key.
                Assert.Equal(-3, (await SnbEngine.OpenTextChapter(sdid, 1, 1002, 23)).ReturnCode);
                // With the starting balance the order fails with SID_Error_3001 and leaves chapter
                // 23 unordered.
                var poor = await Order(new OrderMultiChapter(1, 1002, 23, 2));
                Assert.False(poor.Succeed);
                Assert.Equal(StringHelper.GetStringByID("SID_Error_3001"), poor.FailedInfo);
                Assert.False(DBService.FetchUserChapterByBizPK(sdid, 1, 1002, 23).IsOrdered);

                // With a balance of 10 the order starting at 23 with count 2 charges only 5 and
                // marks only 23 as ordered. Chapters 23 and 24 together would cost 5 + 8 = 13.
                store.SetBalance("reader", 10);
                var bought = await Order(new OrderMultiChapter(1, 1002, 23, 2));
                Assert.True(bought.Succeed);
                Assert.Equal(5, ((Order)bought.SucceedInfo).PaidPrice);
                Assert.Equal(new[] { (23, 5, 0) }, Chapters(bought));
                Assert.True(DBService.FetchUserChapterByBizPK(sdid, 1, 1002, 23).IsOrdered);
                Assert.False(DBService.FetchUserChapterByBizPK(sdid, 1, 1002, 24).IsOrdered);

                // RunContinuationsAsynchronously keeps the awaiting test code from running inline
                // on the worker thread that raises the callback.
                var queued = new TaskCompletionSource<DownloadResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                var chapter = new TaskCompletionSource<ChapterDownloadResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                // SpecEnded carries the result of queuing the download. ChapterEXDownloaded fires
                // per chapter, and TrySetResult keeps only the first result, which the test
                // expects to be chapter 23.
                var finished = new OrderMultiChapterFinished(1, 1002, 23, 1, new[] { 23, 24 })
                {
                    SpecEnded = (s, e) => queued.TrySetResult((DownloadResult)e.Result),
                    ChapterEXDownloaded = (s, e) => chapter.TrySetResult((ChapterDownloadResult)e.Result)
                };
                await TestEnv.Run(finished, w => ThreadPoolUtils.PayBook(w));
                Assert.True((await queued.Task.WaitAsync(TimeSpan.FromSeconds(30))).Succeed);
                var done = await chapter.Task.WaitAsync(TimeSpan.FromSeconds(30));
                Assert.Equal((23, true), (done.ChapterID, done.IsSuccess));
                // Chapter 24 was not bought, so it gets no download address even though it was
                // listed in the finished order.
                Assert.True(string.IsNullOrEmpty(DBService.BookChapter(1, 1002, 24).DownURL));
                // 10 − 5 = 5 must be reflected both in memory and in the stored current user.
                Assert.Equal(5, ApiPoolData.Instance.Balance);
                Assert.Equal(5, DBService.CurrentUser().Balance);
                Assert.Equal(Text23, (await SnbEngine.OpenTextChapter(sdid, 1, 1002, 23)).ContentStr);
                Assert.Equal(-3, (await SnbEngine.OpenTextChapter(sdid, 1, 1002, 24)).ReturnCode);
            }
        }

        [Fact]
        public async Task WholeBookOrderDownloadsEveryChapter()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                string sdid = await TestEnv.SignInAndSync(1002);
                // A balance of 20 covers the whole book at 5 + 8 = 13, leaving the 7 asserted
                // after the download.
                store.SetBalance("reader", 20);
                var bought = await Order(new OrderAllChapter(1, 1002));
                Assert.True(bought.Succeed);
                Assert.Equal(13, ((Order)bought.SucceedInfo).PaidPrice);
                Assert.Equal(new[] { (23, 5, 0), (24, 8, 0) }, Chapters(bought));
                Assert.True(DBService.FetchUserChapterByBizPK(sdid, 1, 1002, 24).IsOrdered);
                // Once every paid chapter is bought, a second whole-book order fails with
                // SID_Order_PoorForAnyChapter.
                var nothingLeft = await Order(new OrderAllChapter(1, 1002));
                Assert.False(nothingLeft.Succeed);
                Assert.Equal(StringHelper.GetStringByID("SID_Order_PoorForAnyChapter"), nothingLeft.FailedInfo);

                // The bag collects results that may arrive on several worker threads. The waiting
                // task completes once four results are in, one for each of chapters 21 to 24, free
                // ones included; a repeated TrySetResult is ignored.
                var results = new ConcurrentBag<ChapterDownloadResult>();
                var all = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var finished = new OrderWholeBookFinished(1, 1002, 24)
                {
                    ChapterEXDownloaded = (s, e) =>
                    {
                        results.Add((ChapterDownloadResult)e.Result);
                        if (results.Count == 4) all.TrySetResult(true);
                    }
                };
                await TestEnv.Run(finished, w => ThreadPoolUtils.PayBook(w));
                await all.Task.WaitAsync(TimeSpan.FromSeconds(30));
                // Only successful results are compared, and they are sorted because arrival order
                // is not fixed.
                Assert.Equal(new[] { 21, 22, 23, 24 }, results.Where(r => r.IsSuccess).Select(r => r.ChapterID).OrderBy(i => i));
                Assert.Equal(7, ApiPoolData.Instance.Balance);
                Assert.Equal(Text24, (await SnbEngine.OpenTextChapter(sdid, 1, 1002, 24)).ContentStr);
                // Free chapter 21, downloaded along with the paid ones, opens with code 0.
                Assert.Equal(0, (await SnbEngine.OpenTextChapter(sdid, 1, 1002, 21)).ReturnCode);
            }
        }

        /// <summary>No ids, unknown ids and an unbought chapter: nothing is downloaded.</summary>
        [Fact]
        public async Task OrderDownloadFailures()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                string sdid = await TestEnv.SignInAndSync(1002);
                // An empty chapter list fails at the chapter lookup step.
                var empty = await TestEnv.Run(new OrderDownloadMultiChapter(sdid, 1, 1002, 0, new List<int>()), w => ThreadPoolUtils.PayBook(w));
                Assert.Equal(StringHelper.GetStringByID("SID_Download_GetChapterFailed"), ((DownloadResult)empty.Result).FailedInfo);
                // Unknown chapter 99 passes the lookup but fails when the download addresses are
                // fetched.
                var unknown = await TestEnv.Run(new OrderDownloadMultiChapter(sdid, 1, 1002, 0, 99), w => ThreadPoolUtils.PayBook(w));
                Assert.Equal(StringHelper.GetStringByID("SID_Download_GetDownLoadUrlsFailed"), ((DownloadResult)unknown.Result).FailedInfo);

                var chapter = new TaskCompletionSource<ChapterDownloadResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                var unpaid = new OrderDownloadMultiChapter(sdid, 1, 1002, 0, 24) { ChapterEXDownloaded = (s, e) => chapter.TrySetResult((ChapterDownloadResult)e.Result) };
                // The work as a whole reports success while the per-chapter result for unpaid
                // chapter 24 fails. No package file is written and DownloadStatus stays 0.
                Assert.True(((DownloadResult)(await TestEnv.Run(unpaid, w => ThreadPoolUtils.PayBook(w))).Result).Succeed);
                Assert.False((await chapter.Task.WaitAsync(TimeSpan.FromSeconds(30))).IsSuccess);
                Assert.False(File.Exists(Path.Combine(GlobleData.SNBStorageFolder.Path, "1_1002", "24.snb")));
                Assert.Equal(0, DBService.BookChapter(1, 1002, 24).DownloadStatus);
            }
        }

        /// <summary>
        /// Runs the work on the PayBook queue and casts its event result. A result that is not an
        /// OrderResult throws InvalidCastException.
        /// </summary>
        private static async Task<OrderResult> Order(Work work)
        {
            return (OrderResult)(await TestEnv.Run(work, w => ThreadPoolUtils.PayBook(w))).Result;
        }

        /// <summary>
        /// Needs SucceedInfo to hold an Order; with a null SucceedInfo the member access throws
        /// NullReferenceException.
        /// </summary>
        private static (int, int, int)[] Chapters(OrderResult result)
        {
            return ((Order)result.SucceedInfo).Chpaters.Select(c => (c.ChapterId, c.Price, c.IsOrdered)).ToArray();
        }
    }
}
