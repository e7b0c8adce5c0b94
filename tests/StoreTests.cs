/*
 * Tests store catalogue requests (categories, top lists, new books, tips, search, book details,
 * chapter lists, download addresses and comments) against a freshly started store holding books
 * 1001 and 1002. Result<T> runs a Work on the given ThreadPoolUtils queue and casts the event
 * result to T. Several cases assert null for an unknown id, which shows that a failed request
 * yields no result object. CommentCounts and NewBooks reduce a result to the values compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Service.ApiTask;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;
using Xunit;

namespace Com.ZalnoVel.Tests
{
    public class StoreTests
    {
        /// <summary>
        /// Cover address expected in the category and top-list summaries. The book list gives a
        /// store-relative png path instead.
        /// </summary>
        private const string Cover1002 = "http://img1.covers.example/1/0001/002/cover.jpg";

        [Fact]
        public async Task Categories()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                // Each tuple is (CategoryId, CategoryName, BookCount).
                var categories = await Result<ICollection<Category>>(new RequestCategory(), ThreadPoolUtils.FetchCategory);
                Assert.Equal(new[] { (1, "都市生活", 1), (2, "科幻未来", 1) }, categories.Select(c => (c.CategoryId, c.CategoryName, c.BookCount)));
                // TB1 holds the category name, TB2 the book titles each followed by "\n", and
                // ImageUrl the cover of the first book.
                var tops = await Result<ICollection<CategoryWithNTopItem>>(new RequestCategoryWithNTop(1, 0), ThreadPoolUtils.FetchCategory);
                Assert.Equal(new[] { "都市生活", "科幻未来" }, tops.Select(c => c.TB1));
                var scifi = tops.Last();
                Assert.Equal(new[] { 1002 }, scifi.Books.Select(b => b.BookId));
                Assert.Equal("星河远航记\n", scifi.TB2);
                Assert.Equal(Cover1002, scifi.ImageUrl);
                // With arguments (5, 2) only the second category is returned.
                var only = await Result<ICollection<CategoryWithNTopItem>>(new RequestCategoryWithNTop(5, 2), ThreadPoolUtils.FetchCategory);
                Assert.Equal("科幻未来", Assert.Single(only).TB1);

                // totalCount is a string. TB1, TB2 and TB3 hold title, author and status.
                var list = await Result<RequestBooklistResult>(new RequestBookListByCategoryID(2, 1, 1, 10), ThreadPoolUtils.FetchBooklist);
                Assert.Equal("1", list.totalCount);
                var item = Assert.Single(list.booklist);
                Assert.Equal(("星河远航记", "苏北辰", "连载中"), (item.TB1, item.TB2, item.TB3));
                Assert.EndsWith("/covers/1_1002.png", item.ImageUrl);
                var city = await Result<RequestBooklistResult>(new RequestBookListByCategoryID(1, 1, 1, 10), ThreadPoolUtils.FetchBooklist);
                Assert.Equal((1001, "已完结"), (Assert.Single(city.booklist).BookId, city.booklist.First().TB3));
                // Unknown category 9 gives a null result rather than an empty list.
                Assert.Null(await Result<RequestBooklistResult>(new RequestBookListByCategoryID(9, 1, 1, 10), ThreadPoolUtils.FetchBooklist));
            }
        }

        [Fact]
        public async Task TopLists()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                var toplists = await Result<ICollection<Toplist>>(new RequestToplist(), ThreadPoolUtils.FetchToplist);
                // ToplistId is a string, unlike the numeric category ids.
                Assert.Equal(new[] { ("1", "点击榜", 2), ("2", "新书榜", 2) }, toplists.Select(t => (t.ToplistId, t.ToplistName, t.BookCount)));
                var tops = await Result<ICollection<ToplistWithNTopItem>>(new RequestToplistWithNTop(1), ThreadPoolUtils.FetchToplist);
                Assert.Equal(new[] { "点击榜", "新书榜" }, tops.Select(t => t.TB1));
                Assert.Equal(new[] { 1002 }, tops.First().Books.Select(b => b.BookId));
                Assert.Equal(("星河远航记\n", Cover1002), (tops.First().TB2, tops.First().ImageUrl));
                // The summary holds one title with argument 1 and both titles with argument 5.
                var full = await Result<ICollection<ToplistWithNTopItem>>(new RequestToplistWithNTop(5), ThreadPoolUtils.FetchToplist);
                Assert.Equal("星河远航记\n青石镇的春天\n", full.First().TB2);

                // totalCount counts both books in list "2", while the page holds only 1002. Here
                // TB3 holds the category name.
                var page = await Result<RequestBooklistResult>(new RequestBookListByToplistID("2", 2, 1), ThreadPoolUtils.FetchBooklist);
                Assert.Equal("2", page.totalCount);
                var item = Assert.Single(page.booklist);
                Assert.Equal((1002, "星河远航记", "科幻未来"), (item.BookId, item.TB1, item.TB3));
            }
        }

        [Fact]
        public async Task NewBooksAndTips()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                // Arguments are page index, page size and type. Page 2 of size 1 holds the second
                // book, 1001.
                Assert.Equal(new[] { 1002, 1001 }, await NewBooks(1, 10, 0));
                Assert.Equal(new[] { 1001 }, await NewBooks(2, 1, 0));
                Assert.Equal(new[] { 1002 }, await NewBooks(1, 10, 1));
                // Type 2 gives null, not an empty collection.
                Assert.Null(await Result<ICollection<BookItem>>(new RequestNewbookList(1, 10, 2), ThreadPoolUtils.FetchNewbooks));
                var tips = await Result<ICollection<Activity>>(new RequestTips(), ThreadPoolUtils.FetchActivity);
                Assert.Equal(new[] { (1, "新书上架", 1, 1002), (2, "春日书单", 1, 1001) }, tips.Select(t => (t.TipId, t.Title, t.RpID, t.BookId)));
                Assert.Equal("《星河远航记》前两章免费阅读。", tips.First().Content);
            }
        }

        [Fact]
        public async Task Search()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                var found = await Result<SearchBooklistResult>(new SearchBook("星河", 1), ThreadPoolUtils.FetchBooklist);
                Assert.Equal(("1", 1002), (found.totalCount, Assert.Single(found.booklist).BookId));
                // Search matches the author as well as the title.
                var byAuthor = await Result<SearchBooklistResult>(new SearchBook("林远", 1), ThreadPoolUtils.FetchBooklist);
                Assert.Equal(1001, Assert.Single(byAuthor.booklist).BookId);
                // The key "1_1001" is left out of the returned list but not out of totalCount,
                // which stays "2".
                var skipped = await Result<SearchBooklistResult>(new SearchBook("", 1, new List<string> { "1_1001" }), ThreadPoolUtils.FetchBooklist);
                Assert.Equal(("2", 1002), (skipped.totalCount, Assert.Single(skipped.booklist).BookId));
                // A search with no match returns an empty list, not null.
                Assert.Empty((await Result<SearchBooklistResult>(new SearchBook("无此书", 1), ThreadPoolUtils.FetchBooklist)).booklist);
            }
        }

        [Fact]
        public async Task BookInfoAndSimilarBooks()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                var info = await Result<RequestBookBasicInfoResualt>(new RequestBookBasicInfo(1, 1002), ThreadPoolUtils.DetailDownload);
                Book book = info.rusualtBook;
                // Price 13 equals the 5 + 8 of paid chapters 23 and 24.
                Assert.Equal((1002, "星河远航记", "苏北辰", 4, 13, true), (info.bookid, book.Name, book.AuthorName, book.ChapterCount, book.Price, book.IsVip));
                var bySdid = await Result<RequestBookBasicInfoBySDIDResualt>(new RequestBookBasicInfoBySDID(1, 1001, "SD0000010001"), ThreadPoolUtils.DetailDownload);
                Assert.Equal((1001, "青石镇的春天", false), (bySdid.bookid, bySdid.rusualtBook.Name, bySdid.rusualtBook.IsVip));
                Assert.Null(await Result<RequestBookBasicInfoResualt>(new RequestBookBasicInfo(1, 9), ThreadPoolUtils.DetailDownload));

                var similar = await Result<RequestSimiliarBooksResult>(new RequestSimiliarBooks(1, 1001), ThreadPoolUtils.DetailDownload);
                Assert.Equal((1001, 1002), (similar.bookid, Assert.Single(similar.bookList).BookId));
            }
        }

        [Fact]
        public async Task ChapterListsAndDownloadAddresses()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                var all = await Result<RequestBookChapterResult>(new RequestBookChapter(1, 1002), ThreadPoolUtils.DetailDownload);
                // Chapters 21 and 22 are free; 23 and 24 are not.
                Assert.Equal(new[] { (21, true), (22, true), (23, false), (24, false) }, all.chapterList.Select(c => (c.ChapterID, c.IsFree)));
                // With four chapters and pages of three, page 1 holds 21–23 and page 2 holds only
                // 24.
                var page = await Result<RequestResult>(new RequestBookChaptersByPageNo(1, 1002, 2, 3), ThreadPoolUtils.DetailDownload);
                Assert.Equal((1002, 24), (page.bookId, Assert.Single(page.chapterList).ChapterID));
                var first = await Result<RequestResult>(new RequestBookChaptersByPageNo(1, 1002, 1, 3), ThreadPoolUtils.DetailDownload);
                Assert.Equal(new[] { 21, 22, 23 }, first.chapterList.Select(c => c.ChapterID));

                // Download addresses need a signed-in user with the book synced.
                await TestEnv.SignInAndSync(1002);
                // Chapter ids are given as one comma-separated string.
                var urls = await TestEnv.Run(new RequestDownUrl(1, 1002, "21,23", 0), w => ThreadPoolUtils.DetailDownload(w));
                Assert.Equal(WorkStatus.SUCCESS, urls.Status);
                var links = (ICollection<ChapterDownloadInfo>)urls.Result;
                Assert.Equal(new[] { 21, 23 }, links.Select(l => l.ChapterId));
                // No key is returned, not even for paid chapter 23.
                Assert.All(links, l => Assert.True(string.IsNullOrEmpty(l.DecryptKey)));
                Chapter paid = DBService.BookChapter(1, 1002, 23);
                // The address is stored on the chapter row, together with a backslash-separated
                // package path relative to the storage folder.
                Assert.Equal((store.Url + "/files/1_1002/23.snb", "1_1002\\23.snb"), (paid.DownURL, paid.SNBPath));
                Assert.Equal(WorkStatus.FAILURE, (await TestEnv.Run(new RequestDownUrl(1, 1002, "99", 0), w => ThreadPoolUtils.DetailDownload(w))).Status);
                // Book 1001 was not synced, so the request fails with a null result.
                var unsynced = await TestEnv.Run(new RequestDownUrl(1, 1001, "11", 0), w => ThreadPoolUtils.DetailDownload(w));
                Assert.Equal((WorkStatus.FAILURE, null), (unsynced.Status, unsynced.Result));
            }
        }

        [Fact]
        public async Task Comments()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                await TestEnv.SignInAndSync(1001);
                var rate = await Result<BookRate>(new BookComment(1, 1001), ThreadPoolUtils.DetailDownload);
                // The store starts with one comment and one rating of 5.0 for book 1001.
                Assert.Equal((1, 1001, 1, 1, 5.0), (rate.RpID, rate.BookId, rate.CommentCount, rate.RateCount, rate.AverageRate));
                Assert.Null(await Result<BookRate>(new BookComment(1, 9), ThreadPoolUtils.DetailDownload));
                // Each pair is (TotalCount, number of comments on the requested page).
                Assert.Equal((1, 1), await CommentCounts(1, 10));

                Assert.Equal(true, await Result<object>(new BookCommentPost(1, 1001, 0, "10001", "好书", "值得一读", "5"), ThreadPoolUtils.DetailDownload));
                // A post with empty content returns null and is not counted; only the first post
                // raises the totals to 2.
                Assert.Null(await Result<object>(new BookCommentPost(1, 1001, 0, "10001", "空", "", "5"), ThreadPoolUtils.DetailDownload));
                Assert.Equal((2, 2), await CommentCounts(1, 10));
                // Page 1 of size 1 holds the comment just posted.
                var posted = (await Result<CommentListInBook>(new BookCommentList(1, 1001, 1, 1), ThreadPoolUtils.DetailDownload)).Comments.Single();
                Assert.Equal(("10001", "青石读者", "好书", "值得一读", 5), (posted.PosterId, posted.PosterName, posted.Title, posted.Content, posted.Rate));
                Assert.Equal((2, 1), await CommentCounts(2, 1));
            }
        }

        /// <summary>
        /// Always reads book 1/1001.
        /// </summary>
        private static async Task<(int, int)> CommentCounts(int pageIndex, int pageSize)
        {
            var list = await Result<CommentListInBook>(new BookCommentList(1, 1001, pageIndex, pageSize), ThreadPoolUtils.DetailDownload);
            return (list.TotalCount, list.Comments.Count);
        }

        private static async Task<int[]> NewBooks(int pageIndex, int pageSize, int type)
        {
            var books = await Result<ICollection<BookItem>>(new RequestNewbookList(pageIndex, pageSize, type), ThreadPoolUtils.FetchNewbooks);
            return books.Select(b => b.BookId).ToArray();
        }

        /// <summary>
        /// The queue methods take Work[], so the work is wrapped in a one-element array.
        /// </summary>
        private static async Task<T> Result<T>(Work work, Action<Work[]> queue)
        {
            return (T)(await TestEnv.Run(work, w => queue(new[] { w }))).Result;
        }
    }
}
