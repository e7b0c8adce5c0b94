/*
 * Checks the local persistence layer: DBService's user, settings, shelf, chapter and progress
 * operations, the generic DBUtils mapping behind Add, Fetch, FetchById, Update and BatchAdd, and
 * the work items that load the shelf, log in the default user and copy the bundled book files.
 * Each test starts from TestEnv.FreshAsync, which returns the data directory, and some set
 * ApiPoolData.Instance.UserID or SDID as part of their setup before writing rows. Reopen
 * initialises DBUtils again on the same database files, so assertions made after it read what was
 * written to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Service;
using Com.ZalnoVel.Service.ApiTask;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.EBook;
using Com.ZalnoVel.Service.ThreadPool;
using Windows.Storage;
using Xunit;

namespace Com.ZalnoVel.Tests
{
    public class DatabaseTests
    {
        private const string DefaultUser = "__Zalnovel_Default__";

        /// <summary>
        /// Re-runs DBUtils.InitAsync on the two files under dir, keyed "biz" and "sys"; the chapter
        /// table lives in biz.db, as the unique-index test opens that file directly.
        /// </summary>
        private static Task Reopen(string dir) => DBUtils.InitAsync(new Dictionary<string, string>
            { { "biz", Path.Combine(dir, "biz.db") }, { "sys", Path.Combine(dir, "sys.db") } });

        /// <summary>
        /// Books built here share RpID 1, so their shelf keys read as RpID and BookId joined by an
        /// underscore, for example "1_1001".
        /// </summary>
        private static Book NewBook(int bookId, string name) => new Book { RpID = 1, BookId = bookId, Name = name };

        /// <summary>User, settings, shelf, chapters, progress and first run are stored and survive reopening the files.</summary>
        [Fact]
        public async Task LocalDatabaseKeepsItsRowsAcrossReopen()
        {
            string dir = await TestEnv.FreshAsync();
            ApiPoolData.Instance.UserID = "u1";
            ApiPoolData.Instance.SDID = "S1";
            // A fresh database counts as first run until UpdateFirstRun(false) is saved.
            Assert.True(DBService.IsFirstRun());
            Assert.True(DBService.UpdateCurrentUser(new User { UserId = "u1", Sdid = "S1", Balance = 7 }));
            Assert.True(DBService.UpdateUserConfig(new Configure { UserId = "u1" }));
            // A Configure without a UserId is expected to be refused.
            Assert.False(DBService.UpdateUserConfig(new Configure()));
            DBService.SaveLastLoginUser("u1");
            DBService.SetAutoLoginStatus(true);
            DBService.UpdateFirstRun(false);
            DBService.UpdateUserBooks("u1", new List<Book> { NewBook(1001, "青石镇的春天"), NewBook(1002, "星河远航记") });
            // Chapter 11 is free, 12 is neither free nor ordered, 13 is ordered; after reopening,
            // all three are listed but only 11 and 13 count as needing download.
            DBService.UpdateBookChapters("S1", 1, 1001, new List<Chapter> { new Chapter { ChapterID = 11, IsFree = true },
                new Chapter { ChapterID = 12 }, new Chapter { ChapterID = 13, IsOrdered = true } });
            // Writing a shorter list and then removing 1002 explicitly leaves only 1001 expected
            // on the shelf after reopening.
            DBService.UpdateUserBooks("u1", new List<Book> { NewBook(1001, "青石镇的春天") });
            // After the ids come the last chapter read and the location in it (checked as 13 and
            // 40 below); the last argument is what LoadBooks later reports as the unread count.
            DBService.SaveBookReadPropress("u1", "S1", 1, 1001, 13, 40, 1);
            DBService.RemoveUserBook("u1", "S1", 1, 1002);

            await Reopen(dir);
            User user = DBService.CurrentUser();
            Assert.Equal(("S1", 7), (user.Sdid, user.Balance));
            Assert.Equal(user.Id, DBService.GetUserByUserID("u1").Id);
            Assert.Equal("u1", DBService.GetLastLoginUser().UserId);
            Assert.NotNull(DBService.GetUserConfig("u1"));
            Assert.Null(DBService.GetUserConfig("u2"));
            Assert.True(DBService.GetAutoLoginStatus());
            Assert.False(DBService.IsFirstRun());
            // Auto-login and first-run updates together leave exactly one System row, so those
            // writes update a single settings row rather than adding one each.
            Assert.Equal(1, DBUtils.Count<Model.DataBaseModel.System>());
            Assert.Equal("青石镇的春天", Assert.Single(DBService.UserBooks("u1")).Name);
            Assert.Equal(new[] { 11, 12, 13 }, DBService.BookChapters(1, 1001).Select(c => c.ChapterID).OrderBy(i => i));
            Assert.Equal(new[] { 11, 13 }, DBService.GetChaptersNeedDownload("S1", 1, 1001).Select(c => c.ChapterID).OrderBy(i => i));
            var read = Assert.Single(DBService.LatestReadBooks("u1"));
            Assert.Equal(("青石镇的春天", 13, 40), (read.BookName, read.LastReadChapterID, read.LastReadLocation));

            // Removing the user's last book also empties that user's chapter links for it.
            DBService.RemoveUserBook("u1", "S1", 1, 1001);
            Assert.Empty(DBService.UserBooks("u1"));
            Assert.Empty(DBService.BookUserChapters("S1", 1, 1001));
        }

        /// <summary>The default user's first login puts the reserved book on the shelf once; a reload adds new books.</summary>
        [Fact]
        public async Task DefaultUserFirstLoginAddsReservedBookOnce()
        {
            await TestEnv.FreshAsync();
            // IsFirstLogin is set so DefaultUserLogin takes its first-login path and puts the
            // reserved book on the shelf.
            DBService.UpdateCurrentUser(new User { UserId = DefaultUser, IsFirstLogin = true });
            var shelf = BookShelfService.Instance;
            // The second pass checks the login is repeatable: still one reserved book 9_1 with two
            // chapters, and IsFirstLogin already cleared.
            for (int run = 0; run < 2; run++)
            {
                await TestEnv.Run(new DefaultUserLogin(), w => ThreadPoolUtils.Common(w));
                Assert.Equal(DefaultUser, ApiPoolData.Instance.UserID);
                Assert.Equal("山居笔记", Assert.Single(shelf.UserBookDict, p => p.Key == "9_1").Value.BookName);
                Assert.False(DBService.GetUserByUserID(DefaultUser).IsFirstLogin);
                Assert.Single(DBService.UserUBooks(DefaultUser));
                Assert.Equal(2, DBService.BookChapters(9, 1).Count);
            }
            UserBook ub = DBService.UserUBook(DefaultUser, 9, 1);
            // Both counts equal the two chapters of the reserved book.
            Assert.Equal((2, 2), (ub.TotalReadableChapterCount, ub.UnreadChapterCount));

            var reserved = shelf.UserBookDict["9_1"];
            DBService.UpdateUserBook(DefaultUser, NewBook(1001, "青石镇的春天"));
            // ReloadDB is expected to add 1_1001 from the database and keep the existing 9_1 entry
            // as the very same object, which Assert.Same checks.
            await shelf.ReloadDB();
            Assert.Equal(new[] { "1_1001", "9_1" }, shelf.UserBookDict.Keys.OrderBy(k => k));
            Assert.Same(reserved, shelf.UserBookDict["9_1"]);
        }

        /// <summary>LoadBooks gives the user's undeleted shelf books with their reading data and covers.</summary>
        [Fact]
        public async Task LoadBooksReadsTheShelfFromTheDatabase()
        {
            await TestEnv.FreshAsync();
            // A one-byte file in the cover folder gives the book whose CoverImageLocalURL is
            // "c.jpg" a local cover to load.
            File.WriteAllBytes(Path.Combine(GlobleData.CoverStorageFolder.Path, "c.jpg"), new byte[] { 1 });
            // A book on u2's shelf, written while the session user is u2, must not appear in u1's
            // result.
            ApiPoolData.Instance.UserID = "u2";
            DBService.UpdateUserBook("u2", NewBook(1004, "别人的书"));
            ApiPoolData.Instance.UserID = "u1";
            // The deleted link is excluded, so only 1_1001 and 1_1002 come back.
            var gone = NewBook(1003, "已下架");
            gone.IsDeleted = true;
            var covered = NewBook(1001, "青石镇的春天");
            covered.CoverImageLocalURL = "c.jpg";
            DBService.UpdateUserBooks("u1", new List<Book> { covered, NewBook(1002, "星河远航记"), gone });
            DBService.SaveBookReadPropress("u1", "S1", 1, 1002, 22, 5, 3);

            var args = await TestEnv.Run(new LoadBooks("u1"), w => ThreadPoolUtils.LoadBooks(w));
            Assert.Equal(WorkStatus.SUCCESS, args.Status);
            var result = Assert.IsType<LoadBookResult>(args.Result);
            Assert.Equal("u1", result.UserID);
            var books = result.Model.UserBookDict;
            Assert.Equal(new[] { "1_1001", "1_1002" }, books.Keys.OrderBy(k => k));
            Assert.NotNull(books["1_1001"].Cover);
            // Chapter 22 and unread count 3 come from the progress saved for 1002.
            Assert.Equal(("星河远航记", 22, 3), (books["1_1002"].BookName, books["1_1002"].LastReadChapterID, books["1_1002"].UnReadChapterCount));
        }

        /// <summary>The native book files copied into the SNB folder make the reserved chapters readable.</summary>
        [Fact]
        public async Task CopiedNativeBookDataOpensAsText()
        {
            await TestEnv.FreshAsync();
            DBService.UpdateCurrentUser(new User { UserId = DefaultUser, IsFirstLogin = true });
            await TestEnv.Run(new DefaultUserLogin(), w => ThreadPoolUtils.Common(w));
            // Before the native files are copied, opening chapter 1 of the reserved book returns
            // code -2 instead of content.
            Assert.Equal(-2, (await SnbEngine.OpenTextChapter("000000", 9, 1, 1)).ReturnCode);

            var source = new StorageFolder(Path.Combine(TestEnv.Assets, "NativeBook"));
            await TestEnv.Run(new CopyNativeBookData(source, GlobleData.SNBStorageFolder), w => ThreadPoolUtils.Common(w));
            // Byte equality of one copied chapter file shows the copy keeps file contents and the
            // 9_1 folder layout under the SNB folder.
            Assert.Equal(File.ReadAllBytes(Path.Combine(source.Path, "9_1", "2.snb")),
                File.ReadAllBytes(Path.Combine(GlobleData.SNBStorageFolder.Path, "9_1", "2.snb")));
            var first = await SnbEngine.OpenTextChapter("000000", 9, 1, 1);
            Assert.Equal((0, "山中无事，清晨推窗，云就落在屋檐下。"), (first.ReturnCode, first.ContentStr));
            Assert.Equal("傍晚下山取水，溪声一路相伴，月亮已经升起来了。", (await SnbEngine.OpenTextChapter("000000", 9, 1, 2)).ContentStr);
        }

        /// <summary>Every column type binds in column order: Add sets Id from the new row id, FetchById and Update round-trip.</summary>
        [Fact]
        public async Task ColumnsRoundTripThroughAddFetchAndUpdate()
        {
            await TestEnv.FreshAsync();
            // Every column of a gets a non-default value, so a value bound to the wrong column
            // shows up in the strict comparison.
            var a = new UserBook { UserId = "u1", Sdid = "S1", RpID = 2, BookId = 3, IsDeleted = true, LastReadTime = new DateTime(2024, 5, 6, 7, 8, 9),
                LastReadChapterID = 4, LastChapterReadProgress = 5, UnreadChapterCount = 6, TotalReadableChapterCount = 7, DownloadedReadableChapterCount = 8 };
            var b = new UserBook { UserId = "u2", Sdid = "S2", RpID = 9, IsReaded = true, LastReadTime = new DateTime(2023, 1, 2, 3, 4, 5) };
            // On an empty table Add returns the new row id and writes it into Id: 1 for a, then 2
            // for b.
            Assert.Equal((1, 1), (DBUtils.Add(a), a.Id));
            Assert.Equal((2, 2), (DBUtils.Add(b), b.Id));
            Assert.Equivalent(a, DBUtils.FetchById<UserBook>(1), strict: true);

            // String, bool, date and int fields are changed, IsDeleted and IsReaded flipped;
            // checking b afterwards shows Update touched only row 1.
            a.UserId = "u3";
            a.Sdid = "S3";
            a.IsDeleted = false;
            a.IsReaded = true;
            a.LastReadTime = new DateTime(2025, 12, 31, 23, 59, 58);
            a.DownloadedReadableChapterCount = 10;
            Assert.True(DBUtils.Update(a));
            Assert.Equivalent(a, DBUtils.FetchById<UserBook>(1), strict: true);
            Assert.Equivalent(b, DBUtils.FetchById<UserBook>(2), strict: true);
        }

        /// <summary>FetchUnique gives null for no row, the row for one, and throws for two.</summary>
        [Fact]
        public async Task FetchUniqueThrowsOnTwoRows()
        {
            await TestEnv.FreshAsync();
            Assert.Null(DBService.GetUserByUserID("dup"));
            DBService.UpdateCurrentUser(new User { UserId = "dup", Level = 1 });
            Assert.Equal(1, DBService.GetUserByUserID("dup").Level);
            // This second UpdateCurrentUser leaves two rows for "dup", and the lookup is then
            // expected to throw a plain Exception.
            DBService.UpdateCurrentUser(new User { UserId = "dup", Level = 2 });
            Assert.Throws<Exception>(() => DBService.GetUserByUserID("dup"));
        }

        /// <summary>A batch whose third insert breaks a unique index reports false and leaves none of its rows; the next batch commits.</summary>
        [Fact]
        public async Task BatchAddRollsBackWhenAnInsertFails()
        {
            string dir = await TestEnv.FreshAsync();
            // A second connection to biz.db adds a unique index on rpid, bookid and chapterid, so
            // the batch's third insert, a repeat of chapter 11, breaks it.
            using (var other = new Sqlite.Database(Path.Combine(dir, "biz.db")))
            using (var stmt = other.PrepareStatement("CREATE UNIQUE INDEX ux_chapter ON chapter(i_rpid, i_bookid, i_chapterid)"))
            {
                Assert.True(stmt.Execute());
            }
            Chapter Ch(int id) => new Chapter { RpID = 1, BookId = 1001, ChapterID = id };
            Assert.False(DBUtils.BatchAdd(new List<Chapter> { Ch(11), Ch(12), Ch(11) }));
            // Zero rows: chapters 11 and 12, inserted before the failure, are rolled back with the
            // batch.
            Assert.Equal(0, DBUtils.Count<Chapter>());

            Assert.True(DBUtils.BatchAdd(new List<Chapter> { Ch(13) }));
            // Reopening shows the committed batch of chapter 13 reached the file.
            await Reopen(dir);
            Assert.Equal(13, Assert.Single(DBService.BookChapters(1, 1001)).ChapterID);
        }

        /// <summary>A date query parameter is bound in the stored format.</summary>
        [Fact]
        public async Task DateParameterMatchesTheStoredDate()
        {
            await TestEnv.FreshAsync();
            var time = new DateTime(2024, 5, 6, 7, 8, 9);
            DBUtils.Add(new UserBook { UserId = "u1", LastReadTime = time });
            // The DateTime parameter matches only if bound in the same text format the column was
            // written in.
            Assert.Equal("u1", Assert.Single(DBUtils.Fetch<UserBook>(" d_last_read_time = ?", new List<object> { time })).UserId);
        }

        /// <summary>A paid chapter already stored gets one UserChapter under the synced book's ids, however often it syncs.</summary>
        [Fact]
        public async Task StoredChapterGetsItsUserChapterOnce()
        {
            await TestEnv.FreshAsync();
            // Chapter 12 is stored before any sync; syncing the same list twice must still give
            // one UserChapter, under the S1 book ids.
            DBUtils.Add(new Chapter { RpID = 1, BookId = 1001, ChapterID = 12 });
            for (int sync = 0; sync < 2; sync++)
            {
                DBService.UpdateBookChapters("S1", 1, 1001, new List<Chapter> { new Chapter { ChapterID = 12 } });
            }
            Assert.Equal(12, Assert.Single(DBService.BookUserChapters("S1", 1, 1001)).ChapterID);
        }

        /// <summary>With reserved, RemoveUserBooks takes the user's reserved and other books.</summary>
        [Fact]
        public async Task RemoveUserBooksWithReservedRemovesAll()
        {
            await TestEnv.FreshAsync();
            ApiPoolData.Instance.UserID = "u1";
            var reserved = NewBook(1001, "青石镇的春天");
            reserved.IsReserved = true;
            DBService.UpdateUserBooks("u1", new List<Book> { reserved, NewBook(1002, "星河远航记") });
            // Passing true removes the reserved book 1001 as well as 1002.
            DBService.RemoveUserBooks("u1", true);
            Assert.Empty(DBService.UserUBooks("u1"));
        }

        /// <summary>A read book whose shelf link is flagged deleted is not among the latest read.</summary>
        [Fact]
        public async Task LatestReadBooksSkipDeletedLinks()
        {
            await TestEnv.FreshAsync();
            ApiPoolData.Instance.UserID = "u1";
            DBService.UpdateUserBooks("u1", new List<Book> { NewBook(1001, "青石镇的春天"), NewBook(1002, "星河远航记") });
            DBService.SaveBookReadPropress("u1", "S1", 1, 1001, 11, 0, 0);
            DBService.SaveBookReadPropress("u1", "S1", 1, 1002, 21, 0, 0);
            // Both books have progress; the 1002 link is then marked deleted through a plain
            // DBUtils.Update, so only 1001 is listed.
            UserBook ub = DBService.UserUBook("u1", 1, 1002);
            ub.IsDeleted = true;
            DBUtils.Update(ub);
            Assert.Equal("青石镇的春天", Assert.Single(DBService.LatestReadBooks("u1")).BookName);
        }

        /// <summary>Status 1 is kept only when the chapter's SNB file exists; otherwise a stored 1 drops to 0.</summary>
        [Fact]
        public async Task DownloadStatusOneNeedsTheSnbFile()
        {
            await TestEnv.FreshAsync();
            // Chapter 11 starts stored with status 1 but no file, chapter 12 with the default;
            // after both are set to 1, neither counts as downloaded.
            DBUtils.Add(new Chapter { RpID = 1, BookId = 1001, ChapterID = 11, DownloadStatus = 1, SNBPath = "1_1001\\11.snb" });
            DBUtils.Add(new Chapter { RpID = 1, BookId = 1001, ChapterID = 12, SNBPath = "1_1001\\12.snb" });
            Assert.True(await DBService.UpdateChapterDownloadStatus(1, 1001, 11, 1));
            Assert.True(await DBService.UpdateChapterDownloadStatus(1, 1001, 12, 1));
            Assert.Empty(DBService.DownloadedBookChapters(1, 1001));

            // Once 12.snb exists under the SNB folder at the chapter's relative path, status 1
            // sticks for chapter 12.
            string folder = Path.Combine(GlobleData.SNBStorageFolder.Path, "1_1001");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "12.snb"), new byte[] { 1 });
            Assert.True(await DBService.UpdateChapterDownloadStatus(1, 1001, 12, 1));
            Assert.Equal(12, Assert.Single(DBService.DownloadedBookChapters(1, 1001)).ChapterID);
        }

        /// <summary>Unread count: zero on a book never read takes the whole count, else adds the growth; no UserBook throws. Readable counts follow the download.</summary>
        [Fact]
        public async Task UserBookChapterCountsFollowChaptersAndDownloads()
        {
            await TestEnv.FreshAsync();
            ApiPoolData.Instance.UserID = "u1";
            DBService.UpdateUserBook("u1", NewBook(1001, "青石镇的春天"));
            // With no UserBook for 1002 the update throws.
            Assert.Throws<Exception>(() => DBService.UpdateUserBookChapterInfo("u1", 1, 1002, 3));
            // Never read, so unread becomes the whole first count, 30. After progress saves unread
            // 5, the first count grows from 30 to 33, adding 3 for an unread count of 8.
            DBService.UpdateUserBookChapterInfo("u1", 1, 1001, 30, 28);
            Assert.Equal(30, DBService.UserUBook("u1", 1, 1001).UnreadChapterCount);
            DBService.SaveBookReadPropress("u1", "S1", 1, 1001, 25, 0, 5);
            DBService.UpdateUserBookChapterInfo("u1", 1, 1001, 33, 30);
            Assert.Equal(8, DBService.UserUBook("u1", 1, 1001).UnreadChapterCount);

            // Readings after each call: (5, 5) gives 10 total and 5 downloaded; (10, 5) gives 15
            // total and 10 downloaded.
            Assert.True(DBService.SaveBookChapterCountInfo(1, 1001, "u1", 5, 5));
            UserBook ub = DBService.UserUBook("u1", 1, 1001);
            Assert.Equal((10, 5), (ub.TotalReadableChapterCount, ub.DownloadedReadableChapterCount));
            Assert.True(DBService.SaveBookChapterCountInfo(1, 1001, "u1", 10, 5));
            ub = DBService.UserUBook("u1", 1, 1001);
            Assert.Equal((15, 10), (ub.TotalReadableChapterCount, ub.DownloadedReadableChapterCount));
        }
    }
}
