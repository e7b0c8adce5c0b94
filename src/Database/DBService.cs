/*
 * Keeps the app's local SQLite data for users, settings, the bookshelf, chapter lists and
 * per-device chapter purchases, by building parameterised WHERE fragments and passing them to
 * DBUtils. Book and Chapter rows are found by the pair rpid and bookid (plus chapterid for
 * chapters). UserBook rows link a user to such a pair, and UserChapter rows link a device id
 * (sdid) to one chapter. The sync methods take lists from the server and reconcile the local
 * tables: they add rows that are missing, update rows that changed, and delete local rows the
 * server no longer lists. Device-wide settings sit in a single System row with id 1.
 * UpdateUserBooks is serialised by a private lock.
 */
using SQLitePCL;
using System;
using System.Collections.Generic;
using Windows.ApplicationModel.Core;
using Windows.Storage;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.DataModel;
using Com.ZalnoVel.Model.Persistent;
using System.Text;
using Com.ZalnoVel.Common.Util;
using System.Linq;
using Com.ZalnoVel.Common.Crash;
using System.Threading.Tasks;


namespace Com.ZalnoVel.Service.Database
{
    /// <summary>
    /// 本机数据库的访问服务，主要用于维护开书架界面所使用的数据
    /// </summary>
    public static class DBService
    {
        #region 用户信息相关

        /// <summary>
        /// 获取当前用户信息
        /// </summary>
        public static User CurrentUser()
        {
            // The user id is read from the ApiPoolData singleton, not passed in, so this looks up
            // whichever user the API layer currently holds. Whatever FetchUnique finds, or fails
            // to find, is returned unchanged.
            var userId = ApiPoolData.Instance.UserID;
            var condition = " s_user_id = ?";
            IList<object> parms = new List<object>();
            parms.Add(userId);
            return DBUtils.FetchUnique<User>(condition, parms);
        }

        /// <summary>
        /// 更新用户基本信息
        /// </summary>
        /// <returns>是否更新成功</returns>
        public static bool UpdateCurrentUser(User user)
        {
            // A positive Id means the row already exists in the database. A zero or negative Id
            // makes this an insert, and the method reports success only when Add returns a
            // positive value.
            if (user.Id > 0)
            {
                return DBUtils.Update(user);
            }
            else
            {
                return DBUtils.Add(user) > 0;
            }
        }

        #endregion

        #region 配置信息相关


        /// <summary>
        /// 获取当前用户配置信息
        /// </summary>
        public static Configure GetUserConfig(string userId)
        {
            // A null or empty id returns null before any query runs.
            if (string.IsNullOrEmpty(userId))
            {
                return null;
            }
            var condition = " s_user_id = ?";
            IList<object> parms = new List<object>();
            parms.Add(userId);
            //查询
            var config = DBUtils.FetchUnique<Configure>(condition, parms);
            return config;
        }

        /// <summary>
        /// 更新配置信息
        /// </summary>
        /// <param name="config">配置</param>
        /// <returns>是否更新成功</returns>
        public static bool UpdateUserConfig(Configure config)
        {
            // A configuration without a user id is rejected with false and nothing is written,
            // because GetUserConfig looks rows up only by s_user_id.
            if (config == null || string.IsNullOrEmpty(config.UserId))
            {
                return false;
            }
            if (config.Id > 0)
            {
                //更新
                return DBUtils.Update(config);
            }
            else
            {
                //新建
                return DBUtils.Add(config) > 0;
            }
        }

        #endregion

        #region UserBook相关

        /// <summary>
        /// 是否是预置书籍
        /// </summary>
        public static bool IsReservedBook(Book book)
        {
            // Forwards the book's own key pair; the book must not be null, because its properties
            // are read directly.
            return IsReservedBook(book.RpID, book.BookId);
        }

        /// <summary>
        /// 是否是预置书籍
        /// </summary>
        public static bool IsReservedBook(int _rpId, int _bookId)
        {
            // Placeholders bind by position, so bookId is added before rpId to match the order
            // i_bookid, i_rpid in the condition. A book counts as reserved only when its
            // b_reserved column equals 1.
            var condition = " i_bookid = ? AND i_rpid = ? AND b_reserved = 1";
            IList<object> parms = new List<object>();
            parms.Add(_bookId);
            parms.Add(_rpId);
            // Counting instead of fetching means duplicate Book rows for the same pair still give
            // true.
            var matchCount = DBUtils.Count<Book>(condition, parms);
            return matchCount > 0;
        }

        /// <summary>
        /// 当前用户书籍列表
        /// </summary>
        /// <param name="userId">用户ID</param>
        /// <param name="withReserved">是否包含预置</param>
        /// <returns>当前用户书籍列表</returns>
        public static ICollection<Book> UserBooks(string userId, bool withReserved = true)
        {
            // Selects Book rows that the user links to through a UserBook row that is not
            // soft-deleted. The subquery refers to the outer table as b, so it depends on the Book
            // query giving its table that alias.
            string condition = " EXISTS(SELECT id FROM userbook ub WHERE " +
                            " ub.s_user_id = ? AND ub.i_rpid = b.i_rpid AND ub.i_bookid = b.i_bookid" +
                            " AND ub.b_is_deleted = 0) ";
            // Books flagged deleted on the Book row itself are left out as well, even when the
            // user's link to them is still live.
            condition += " AND b_deleted = 0";
            //添加预置条件
            if (!withReserved)
            {
                // This uses "!= 1" rather than "= 0", so any value of b_reserved other than 1
                // still counts as not reserved.
                condition += " AND b_reserved != 1";
            }
            //条件参数
            IList<object> parms = new List<object>();
            parms.Add(userId);
            ICollection<Book> bs = DBUtils.Fetch<Book>(condition, parms);
            return bs;
        }

        /// <summary>
        /// 当前用户最近阅读的3本book列表
        /// 先按时间逆序取出对应的UserBook,再根据UserBook取出Book列表，BookData
        /// </summary>
        /// <param name="userId">用户ID</param>
        /// <param name="from">起始位置[包含该记录]</param>
        /// <param name="count">读取条数</param>
        /// <returns>当前用户书籍列表</returns>
        public static ICollection<BookData> LatestReadBooks(string userId, int from = 0, int count = 3)
        {
            // "limit ?,?" is the SQLite offset,count form: from is a zero-based offset and count
            // is the number of rows. With the defaults 0 and 3, this gives the three links read
            // most recently, newest first, by d_last_read_time.
            string condition = " s_user_id = ? AND b_is_deleted = 0 order by d_last_read_time desc limit ?,?";
            IList<object> parms = new List<object>();
            parms.Add(userId);
            parms.Add(from);
            parms.Add(count);
            ICollection<UserBook> userbooks = DBUtils.Fetch<UserBook>(condition, parms);
            // The condition and parms objects are reused for the per-link Book lookup. parms is
            // cleared on each pass so that only that link's bookid and rpid are bound.
            condition = " i_bookid = ? AND i_rpid = ?";
            IList<BookData> result = new List<BookData>(userbooks.Count);

            foreach (var item in userbooks)
            {
                parms.Clear();
                parms.Add(item.BookId);
                parms.Add(item.RpID);
                // There is one extra query per UserBook, so a page of three links costs four
                // queries in all.
                Book book = DBUtils.FetchUnique<Book>(condition, parms);
                var bookdata = new BookData();
                //根据book获取BookData
                bookdata.Update(book);
                // The reading position comes from the UserBook link, not from the Book row,
                // because it belongs to the user.
                bookdata.LastReadChapterID = item.LastReadChapterID;
                bookdata.LastReadLocation = item.LastChapterReadProgress;
                //添加结果
                result.Add(bookdata);
            }
            return result;
        }

        /// <summary>
        /// 当前用户书籍列表(包含是否有更新信息
        /// </summary>
        /// <param name="userId">用户ID</param>
        /// <param name="withReserved">是否包含预置</param>
        /// <returns>当前用户书籍列表</returns>
        public static ICollection<BookExt> UserBooksExt(string userId, bool withReserved = true)
        {
            // This is the same Book selection as UserBooks: live links of the user, books not
            // flagged deleted, and reserved books kept unless withReserved is false.
            string condition = " EXISTS(SELECT id FROM userbook ub WHERE " +
                            " ub.s_user_id = ? AND ub.i_rpid = b.i_rpid AND ub.i_bookid = b.i_bookid " +
                            " AND ub.b_is_deleted = 0) ";
            //添加未删除条件
            condition += " AND b_deleted = 0";
            //添加预置条件
            if (!withReserved)
            {
                condition += " AND b_reserved != 1";
            }
            //条件参数
            IList<object> parms = new List<object>();
            parms.Add(userId);
            // Until this point parms holds only userId. It is reused without clearing for the
            // UserBook query below, whose single placeholder is also the user id.
            ICollection<Book> bs = DBUtils.Fetch<Book>(condition, parms);

            //查找用户最近一次访问书籍
            condition = " s_user_id = ? And b_is_deleted = 0";
            // All live links of the user are loaded once, and each book is then matched against
            // them in memory, which avoids one query per book.
            ICollection<UserBook> userbooks = DBUtils.Fetch<UserBook>(condition, parms);

            List<BookExt> result = new List<BookExt>();
            foreach (var item in bs)
            {
                var be = new BookExt(item);
                try
                {
                    // SingleOrDefault throws InvalidOperationException when two live links share
                    // the same rpid and bookid. When no link matches, it returns null, and that
                    // null is what gets passed to BookExt.Update.
                    var userbook = userbooks.SingleOrDefault(ub => ub.BookId == item.BookId && ub.RpID == item.RpID);
                    be.Update(userbook);
                    result.Add(be);
                }
                catch (InvalidOperationException ex)
                {
                    // Logs the exception message together with the rpid and bookid of the
                    // duplicated pair. The exception is then rethrown, so one duplicate makes the
                    // whole call fail and no partial list is returned.
                    CrashReportTrace.WriteMsgLog(string.Format("Exception:{0}\r\n,rpid:{1},bookid{2}", ex.Message, item.RpID, item.BookId), true);
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a BookExt for a single book by combining its Book row with the given user's link,
        /// which may be soft-deleted. It is the one-book form of the pairing that UserBooksExt does
        /// for the whole shelf.
        /// </summary>
        public static BookExt UserUBookExt(string userId, int rpid, int bookid)
        {
            var book = FetchBookByBizPK(rpid, bookid);
            var userbook = UserUBook(userId, rpid, bookid);
            var be = new BookExt(book);
            be.Update(userbook);
            return be;
        }

        /// <summary>
        /// 当前用户书籍列表(包含已删除书籍)
        /// </summary>
        /// <param name="userId">用户ID</param>
        /// <param name="withReserved">是否包含预置</param>
        /// <returns>当前用户书籍列表</returns>
        public static ICollection<Book> UserBooksWithDeleted(string userId, bool withReserved = true)
        {
            // The user's links are counted whether or not they are soft-deleted. Unlike UserBooks,
            // the b_deleted flag on the Book row is not checked here either.
            string condition = " EXISTS(SELECT id FROM userbook ub WHERE " +
                            " ub.s_user_id = ? AND ub.i_rpid = b.i_rpid AND ub.i_bookid = b.i_bookid) ";
            //添加预置条件
            if (!withReserved)
            {
                condition += " AND b_reserved != 1";
            }
            //条件参数
            IList<object> parms = new List<object>();
            parms.Add(userId);
            ICollection<Book> bs = DBUtils.Fetch<Book>(condition, parms);
            return bs;
        }

        /// <summary>
        /// 获取已经删除的书籍
        /// </summary>
        /// <param name="userId">用户ID</param>
        public static ICollection<Book> UserBooksOnlyDeleted(string userId, bool withReserved = true)
        {
            // Only links that the user has soft-deleted (b_is_deleted = 1) qualify. Books whose
            // links are all live are excluded.
            string condition = " EXISTS(SELECT id FROM userbook ub WHERE " +
                            " ub.s_user_id = ? AND ub.i_rpid = b.i_rpid AND ub.i_bookid = b.i_bookid" +
                            " AND ub.b_is_deleted = 1) ";
            //添加预置条件
            if (!withReserved)
            {
                condition += " AND b_reserved != 1";
            }
            //条件参数
            IList<object> parms = new List<object>();
            parms.Add(userId);
            ICollection<Book> bs = DBUtils.Fetch<Book>(condition, parms);
            return bs;
        }

        /// <summary>
        /// 当前用户书籍阅读记录列表
        /// </summary>
        /// <param name="userId">用户ID</param>
        /// <returns>当前用户书籍列表</returns>
        public static ICollection<UserBook> UserUBooks(string userId)
        {
            // Returns every link of the user, soft-deleted ones included. UpdateUserBooks relies
            // on this so that it does not recreate links the user removed.
            string condition = " s_user_id = ? ";      
            //条件参数
            IList<object> parms = new List<object>();
            parms.Add(userId);
            ICollection<UserBook> ubs = DBUtils.Fetch<UserBook>(condition, parms);
            return ubs;
        }

        /// <summary>
        /// 指定用户书籍阅读记录
        /// </summary>
        /// <param name="userId">用户ID</param>
        /// <returns>当前用户书籍列表</returns>
        public static UserBook UserUBook(string userId, int rpId, int bookId)
        {
            // The parameter order userId, bookId, rpId must follow the placeholder order in the
            // condition.
            string condition = " s_user_id = ? AND i_bookid = ? AND i_rpid = ?";
            //条件参数
            IList<object> parms = new List<object>();
            parms.Add(userId);
            parms.Add(bookId);
            parms.Add(rpId);
            UserBook ub = DBUtils.FetchUnique<UserBook>(condition, parms);
            return ub;
        }

        /// <summary>
        /// 删除指定的用书籍
        /// </summary>
        /// <param name="sdid"></param>
        /// <param name="rpId"></param>
        /// <param name="bookId"></param>
        /// <returns></returns>
        public static void RemoveUserBook(string userId, string sdid, int rpId, int bookId)
        {
            // Deletes the device's UserChapter rows for the book first and the user's UserBook
            // link second. These are hard deletes, unlike the b_is_deleted flag used elsewhere.
            // The Book and Chapter rows themselves are not touched.
            IList<object> parms = new List<object>();
            parms.Add(sdid);
            parms.Add(bookId);
            parms.Add(rpId);
            var condition = " s_sdid = ?  AND i_bookid = ? AND i_rpid = ?";
            DBUtils.Delete<UserChapter>(condition, parms);
            // The list is cleared before the second delete, because the UserBook condition binds
            // userId in the first position, where sdid was bound for the UserChapter delete.
            parms.Clear();
            parms.Add(userId);
            parms.Add(bookId);
            parms.Add(rpId);
            condition = " s_user_id = ? AND i_bookid = ? AND i_rpid = ?";
            DBUtils.Delete<UserBook>(condition, parms);
        }

        /// <summary>
        /// 删除用户上传才的书籍
        /// </summary>
        /// <param name="userId">用户Id</param>
        /// <param name="withReserved">是否删除预置</param>
        public static void RemoveUserBooks(string userId, bool withReserved)
        {
            IList<object> parms = new List<object>();
            parms.Add(userId);
            // Links to books that are not reserved always go; true deletes the links to reserved
            // books as well.
            parms.Add(withReserved);
            // The subquery refers to the outer row by the table name UserBook. Because EXISTS
            // needs a matching Book row, a link whose Book row no longer exists is never deleted
            // here.
            var condition = " s_user_id = ? and exists(select id from Book b where b.i_rpid = UserBook.i_rpid and b.i_bookid = UserBook.i_bookid and (b_reserved = 0 or b_reserved = ?))";
            DBUtils.Delete<UserBook>(condition, parms);
        }

        /// <summary>
        /// 取指定的书籍
        /// </summary>
        /// <returns>指定的书籍</returns>
        public static Book FetchBookByBizPK(int rpId, int bookId)
        {
            // Looks the book up by its business key pair, rpid and bookid, not by row Id. Most
            // methods in this class use this lookup before they write to a book.
            var condition = " i_bookid = ? AND i_rpid = ?";
            IList<object> parms = new List<object>();
            parms.Add(bookId);
            parms.Add(rpId);
            Book book = DBUtils.FetchUnique<Book>(condition, parms);
            return book;
        }


        /// <summary>
        /// 批量更新UserBook,根据book的猜测规则复制内容
        /// <see cref="DBService.SaveOrUpdateUserBook"/>
        /// </summary>
        /// <param name="book">从服务端获取的book集合</param>
        public static bool UpdateUserBook(string userId, Book book)
        {
            // A null book returns false without touching the database. Otherwise the book is
            // wrapped in a one-item list so that the locked batch path below handles it.
            if (book == null)
            {
                return false;
            }
            ICollection<Book> books = new List<Book>();
            books.Add(book);
            return UpdateUserBooks(userId, books);
        }

        /// <summary>
        /// 批量更新UserBook(串行执行)
        /// </summary>
        /// <param name="userId">用户ID</param>
        /// <param name="books">服务器返回书籍信息</param>
        /// <returns>更新是否成功</returns>
        public static bool UpdateUserBooks(string userId, ICollection<Book> books)
        {
            // Every write in this method happens under uub_lock. Without the lock, two callers
            // could both find the same link missing and both insert it.
            lock(uub_lock)
            {
                // Incoming books are keyed as "rpid_bookid", for example rpid 3 and bookid 1205
                // give "3_1205". If the same pair appears twice in the input, only the last book
                // with that key is kept.
                IDictionary<string, Book> tarBooks = new Dictionary<string, Book>();
                //更新本地数据库
                foreach (var book in books)
                {
                    // Each server book is merged into its local Book row before any link is
                    // created, so the Book row exists by the time its UserBook link is added.
                    Book localBook = FetchBookByBizPK(book.RpID, book.BookId);
                    SaveOrUpdateUserBook(localBook, book);
                    tarBooks[book.RpID + "_" + book.BookId] = book;
                }
                //获取当前用户的书籍列表列表
                if (!string.IsNullOrEmpty(ApiPoolData.Instance.UserID))
                {
                    // Links for the current ApiPoolData user are removed from the candidate set,
                    // soft-deleted links included. This means a book the user deleted from the
                    // shelf does not get a new link. When no user id is set, Book rows are still
                    // saved but no links are made.
                    var usrBooks = UserUBooks(ApiPoolData.Instance.UserID);
                    foreach (var usrBook in usrBooks)
                    {
                        string key = usrBook.RpID + "_" + usrBook.BookId;
                        if (tarBooks.ContainsKey(key))
                        {
                            tarBooks.Remove(key);
                        }
                    }
                    // Each remaining book gets a new link for the current ApiPoolData user and
                    // device (SDID). Only the key fields are set, and every other field keeps the
                    // UserBook default.
                    IList<UserBook> newUserBooks = new List<UserBook>(tarBooks.Count);
                    foreach (var item in tarBooks.Values)
                    {
                        UserBook ub = new UserBook();
                        ub.Sdid = ApiPoolData.Instance.SDID;
                        ub.UserId = ApiPoolData.Instance.UserID;
                        ub.RpID = item.RpID;
                        ub.BookId = item.BookId;
                        newUserBooks.Add(ub);
                    }
                    DBUtils.BatchAdd(newUserBooks);
                }
                // Returns true once the loop finishes, whatever the individual DBUtils writes
                // reported.
                return true;
            }
        }


        /// <summary>
        /// 检查本地是否书籍，存在则更新，否则则添加
        /// </summary>
        /// <param name="local"></param>
        /// <param name="net"></param>
        private static void SaveOrUpdateUserBook(Book local, Book net)
        {
            // When no local row exists, the server book is inserted as it came from the server.
            if (local == null)
            {
                // When the local row is flagged deleted, that row is removed and the server copy
                // is not inserted in its place. A later sync, which finds no local row, will add
                // the book again.
                DBUtils.Add(net);
            }
            else if (local.IsDeleted)
            {
                //本地记录标记为删除，则删除本地记录
                DBUtils.Delete(local);
            }
            else
            {
                //更新一些重要的信息
                local.Name = net.Name;
                local.AuthorID = net.AuthorID;
                local.AuthorName = net.AuthorName;
                // The local cover path is overwritten with the value the server book carries, so a
                // path saved earlier by UpdateBookCover is replaced on each sync.
                local.CoverImageLocalURL = net.CoverImageLocalURL;
                local.Description = net.Description;
                local.Status = net.Status;
                local.CategoryID = net.CategoryID;
                local.CategoryName = net.CategoryName;
                local.BookType = net.BookType;
                local.BookFormat = net.BookFormat;
                local.AuditStatus = net.AuditStatus;
                // ShelfUpdateTime is copied, but LocalUpdateTime is not. The two stay different
                // until UpdateBookLastUpdateTime aligns them, and that gap is what marks the book
                // as updated.
                local.ShelfUpdateTime = net.ShelfUpdateTime;
                local.BillingType = net.BillingType;
                local.Price = net.Price;
                local.UnitPrice = net.UnitPrice;
                local.RecommandCount = net.RecommandCount;
                local.ClickCount = net.ClickCount;
                local.CollectCount = net.CollectCount;
                local.WordCount = net.WordCount;
                local.ChapterCount = net.ChapterCount;
                local.LastUpdateChapterID = net.LastUpdateChapterID;
                local.LastUpdateChapterName = net.LastUpdateChapterName;
                local.LastUpdateChapterTime = net.LastUpdateChapterTime;
                local.IsVip = net.IsVip;
                // Only the fields assigned above change. Reserved, deleted, chapter-info flags and
                // local update time keep their local values.
                DBUtils.Update(local);
            }
        }

        /// <summary>
        /// 更新书籍封面(存储相对路径)
        /// </summary>
        /// <param name="rpId"></param>
        /// <param name="bookId"></param>
        /// <param name="fileRelPath"></param>
        /// <returns></returns>
        public static bool UpdateBookCover(int rpId, int bookId, string fileRelPath)
        {
            // Unlike the getters, which just return what they find, this throws when the book is
            // missing. It stores the path exactly as given, which is meant to be relative.
            Book book = FetchBookByBizPK(rpId, bookId);
            if (book == null)
            {
                throw new Exception("本地书籍不存在：rpId = " + rpId + ", bookId = " + bookId);
            }
            book.CoverImageLocalURL = fileRelPath;
            return DBUtils.Update(book);
        }

        /// <summary>
        /// 更新书籍信息表中的章节数
        /// </summary>
        /// <param name="rpId"></param>
        /// <param name="bookId"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static bool UpdateBoookChapterCount(int rpId, int bookId, int count, out int oldChapterCount)
        {
            Book book = FetchBookByBizPK(rpId, bookId);
            if (book == null)
            {
                throw new Exception("本地书籍不存在：rpId = " + rpId + ", bookId = " + bookId);
            }
            // The old count is captured before it is overwritten, so a caller can pass it on as
            // oldChapterCount to UpdateUserBookChapterInfo to add only the growth.
            oldChapterCount = book.ChapterCount;
            book.ChapterCount = count;
            //更新已章节为信息是否已经下载
            book.IsChapterInfoExists = true;
            return DBUtils.Update(book);
        }


        #endregion

        #region 章节列表

        /// <summary>
        /// 获取书籍的章节列表
        /// </summary>
        /// <param name="rpId">分销商ＩＤ</param>
        /// <param name="bookId">书城上的ＢｏｏｋＩＤ</param>
        /// <returns>章节列表</returns>
        public static ICollection<Chapter> BookChapters(int rpId, int bookId)
        {
            // The condition has no ORDER BY, so the chapters come back in whatever order DBUtils
            // returns.
            string condition = " i_bookid = ? AND i_rpid = ?";
            IList<object> parms = new List<object>();
            parms.Add(bookId);
            parms.Add(rpId);
            ICollection<Chapter> chapters = DBUtils.Fetch<Chapter>(condition, parms);
            return chapters;
        }

        /// <summary>
        /// 获取免费章节
        /// </summary>
        /// <param name="rpId"></param>
        /// <param name="bookId"></param>
        /// <returns></returns>
        public static ICollection<Chapter> BookFreeChapters(int rpId, int bookId)
        {
            // Free chapters are those with b_free = 1. BookFreeChapterIds turns their ids into a
            // comma-separated string.
            string condition = " i_bookid = ? AND i_rpid = ? AND b_free = 1";
            IList<object> parms = new List<object>();
            parms.Add(bookId);
            parms.Add(rpId);
            ICollection<Chapter> chapters = DBUtils.Fetch<Chapter>(condition, parms);
            return chapters;
        }

        /// <summary>
        /// 获取预制的章节
        /// </summary>
        /// <param name="rpId">分销商ＩＤ</param>
        /// <param name="bookId">书城上的ＢｏｏｋＩＤ</param>
        /// <returns>章节列表</returns>
        public static ICollection<Chapter> SysBookChapters(int rpId, int bookId)
        {
            string condition = " i_bookid = ? AND i_rpid = ?";
            IList<object> parms = new List<object>();
            parms.Add(bookId);
            parms.Add(rpId);
            // The third argument reads from the source named "sys" instead of the default one.
            // AddReservedBooksForUser reads its books from the same source and copies these
            // chapters into the default tables.
            ICollection<Chapter> chapters = DBUtils.Fetch<Chapter>(condition, parms, "sys");
            return chapters;
        }

        /// <summary>
        /// 获取书籍指定章节
        /// </summary>
        /// <param name="rpId">分销商ＩＤ</param>
        /// <param name="bookId">书城上的ＢｏｏｋＩＤ</param>
        /// <returns>章节列表</returns>
        public static Chapter BookChapter(int rpId, int bookId, int chapterId)
        {
            // Has the same condition and result as FetchChapterByBizPK.
            string condition = " i_chapterid = ? AND i_bookid = ? AND i_rpid = ?";
            IList<object> parms = new List<object>();
            parms.Add(chapterId);
            parms.Add(bookId);
            parms.Add(rpId);
            Chapter chapter = DBUtils.FetchUnique<Chapter>(condition, parms);
            return chapter;
        }

        /// <summary>
        /// 获取书籍的已下载章节列表
        /// </summary>
        /// <param name="rpId">分销商ＩＤ</param>
        /// <param name="bookId">书城上的ＢｏｏｋＩＤ</param>
        /// <returns>章节列表</returns>
        public static ICollection<Chapter> DownloadedBookChapters(int rpId, int bookId, bool isDownloaded = true)
        {
            // With isDownloaded false, every status other than 1 matches, so 0 and any other code
            // count as not downloaded.
            string condition = " i_bookid = ? AND i_rpid = ?";
            if (isDownloaded)
            {
                condition += " AND i_download_status = 1";
            }
            else
            {
                condition += " AND i_download_status != 1";
            }
            IList<object> parms = new List<object>();
            parms.Add(bookId);
            parms.Add(rpId);
            ICollection<Chapter> chapters = DBUtils.Fetch<Chapter>(condition, parms);
            return chapters;
        }

        #endregion

        #region UserChapter相关

        #region 查询相关

        /// <summary>
        /// 获取指定书籍指定设备的UserChapter集合
        /// </summary>
        /// <param name="sdid">设备ID</param>
        /// <param name="bookId"></param>
        /// <param name="rpid"></param>
        /// <returns></returns>
        public static ICollection<UserChapter> BookUserChapters(string sdid, int rpId, int bookId)
        {
            // The order sdid, bookId, rpId follows the placeholders. Rows are per device, so
            // another sdid's purchases are not returned.
            string condition = " s_sdid = ? AND i_bookid = ? AND i_rpid = ?";
            IList<object> parms = new List<object>();
            parms.Add(sdid);
            parms.Add(bookId);
            parms.Add(rpId);
            var chapters = DBUtils.Fetch<UserChapter>(condition, parms);
            return chapters;
        }
        #endregion

        #region 更新相关

        /// <summary>
        /// 根据书城返回的最新章节列表更新章节信息
        /// </summary>
        /// <param name="sdid">设备Id</param>
        /// <param name="rpId">发行商Id</param>
        /// <param name="bookId">书籍Id</param>
        /// <param name="chapters">章节</param>
        public static bool UpdateBookChapters(string sdid, int rpId, int bookId, ICollection<Chapter> chapters)
        {
            // A null or empty server list returns false and leaves the local tables as they are,
            // so an empty response cannot wipe a book's chapters.
            if (chapters == null || chapters.Count == 0)
            {
                return false;
            }
            // Local chapters are indexed by ChapterID. Any id still in this map after the pass
            // below belongs to a chapter the server no longer lists.
            var localChapters = BookChapters(rpId, bookId);
            IDictionary<int, Chapter> chapterDict = new Dictionary<int, Chapter>();
            foreach (var item in localChapters)
            {
                chapterDict[item.ChapterID] = item;
            }
            IList<Chapter> newChapters = new List<Chapter>();
            foreach (var item in chapters)
            {
                // A server chapter not held locally is given this book's rpid and bookid before
                // insertion. This sets those fields on the caller's own objects.
                if (!chapterDict.ContainsKey(item.ChapterID))
                {
                    item.RpID = rpId;
                    item.BookId = bookId;
                    //添加新章节
                    newChapters.Add(item);
                }
                else
                {
                    // Chapters that already exist are only removed from the delete set; their
                    // stored fields are not refreshed from the server copy. For example, local
                    // {1,2,3} against server {2,3,4} adds 4 and deletes 1.
                    chapterDict.Remove(item.ChapterID);
                }
            }
            //批量添加
            DBUtils.BatchAdd(newChapters);
            newChapters.Clear();
            //删除本地已经被书城删除的章节
            //直接删除章节列表中对应章节(不删除已下载的SNB)
            DBUtils.BatchDelete(chapterDict.Values);

            // The second pass reconciles this device's UserChapter rows with the same server list,
            // in the same way as the Chapter pass above.
            var userChapters = BookUserChapters(sdid, rpId, bookId);
            IDictionary<int, UserChapter> userChapterDict = new Dictionary<int, UserChapter>();
            foreach (var item in userChapters)
            {
                userChapterDict[item.ChapterID] = item;
            }
            IList<UserChapter> newUserChapters = new List<UserChapter>();
            UserChapter userChapter;
            foreach (var item in chapters)
            {
                // Only paid chapters get a UserChapter row. A free chapter's existing row is never
                // taken out of userChapterDict, so it ends up in the batch delete below.
                if (!item.IsFree)
                {
                    //当前章节是非免费章节
                    if (!userChapterDict.ContainsKey(item.ChapterID))
                    {
                        userChapter = new UserChapter();
                        // A new row takes the server's ordered flag. Existing rows keep their own
                        // flag, because they are only removed from the delete set.
                        userChapter.IsOrdered = item.IsOrdered;
                        userChapter.BookId = bookId;
                        userChapter.RpID = rpId;
                        userChapter.Sdid = sdid;
                        userChapter.ChapterID = item.ChapterID;
                        //添加新章节
                        newUserChapters.Add(userChapter);
                    }
                    else
                    {
                        // Rows left in the map after this loop are for chapters that are missing
                        // from the server list or are now free, and all of them are deleted.
                        userChapterDict.Remove(item.ChapterID);
                    }
                }
            }
            //批量添加
            DBUtils.BatchAdd(newUserChapters);
            newUserChapters.Clear();
            //删除本地已经被书城删除的章节
            //直接删除章节列表中对应章节(不删除已下载的SNB)
            DBUtils.BatchDelete(userChapterDict.Values);
            // Reaching the end returns true whatever the batch operations reported.
            return true;
        }

        /// <summary>
        /// 指定章节的指定用户的信息
        /// </summary>
        /// <param name="rpId">发行商ID</param>
        /// <param name="bookId">书城上的书籍ID</param>
        /// <param name="chapterId">章节ID</param>
        /// <returns></returns>
        public static Chapter FetchChapterByBizPK(int rpId, int bookId, int chapterId)
        {
            // Looks the chapter up by chapterid, bookid and rpid, bound in that order.
            string condition = " i_chapterid = ? AND i_bookid = ? AND i_rpid = ?";
            IList<object> parms = new List<object>();
            parms.Add(chapterId);
            parms.Add(bookId);
            parms.Add(rpId);
            var chapter = DBUtils.FetchUnique<Chapter>(condition, parms);
            return chapter;
        }

        /// <summary>
        /// 指定章节的指定用户的信息
        /// </summary>
        /// <param name="sdid">设备ID</param>
        /// <param name="rpId">发行商ID</param>
        /// <param name="bookId">书城上的书籍ID</param>
        /// <param name="chapterId">章节ID</param>
        /// <returns></returns>
        public static UserChapter FetchUserChapterByBizPK(string sdid, int rpId, int bookId, int chapterId)
        {
            // Binds four placeholders in the order chapterid, sdid, bookid, rpid, so each device
            // has its own row for each chapter.
            string condition = " i_chapterid = ? AND s_sdid = ? AND i_bookid = ? AND i_rpid = ?";
            IList<object> parms = new List<object>();
            parms.Add(chapterId);
            parms.Add(sdid);
            parms.Add(bookId);
            parms.Add(rpId);
            var chapter = DBUtils.FetchUnique<UserChapter>(condition, parms);
            return chapter;
        }

        /// <summary>
        /// 根据返回的章节下载信息，指定章节的指定用户的解密Key信息
        /// </summary>
        /// <param name="sdid">设备ID</param>
        /// <param name="rpId">发行商ID</param>
        /// <param name="bookId">书城上的书籍ID</param>
        /// <param name="infoes">下载信息项目</param>
        /// <param name="withKey">是否包括解密KEY</param>
        /// <returns></returns>
        public static bool SaveBookChapterUrls(string sdid, int rpId, int bookId, ICollection<ChapterDownloadInfo> infoes, bool withKey)
        {
            // The folder for the book's SNB files is "rpid_bookid", for example "3_1205". Chapter
            // 57 then gets the path "3_1205\57.snb".
            var fileRelPath = rpId + "_" + bookId;
            var localChapters = BookChapters(rpId, bookId);
            // Without a local chapter list there is nothing to attach URLs to, so this returns
            // false. UpdateBookChapters has to run first.
            if (localChapters.Count == 0)
            {
                return false;
            }
            IDictionary<int, Chapter> chapterDict = new Dictionary<int, Chapter>();
            foreach (var item in localChapters)
            {
                chapterDict[item.ChapterID] = item;
            }
            IList<Chapter> updatedChapters = new List<Chapter>();
            foreach (var item in infoes)
            {
                // Download info for a chapter that is not in the local list is ignored.
                if (chapterDict.ContainsKey(item.ChapterId))
                {
                    var localChapter = chapterDict[item.ChapterId];
                    // A ChapterDownloadInfo is built from the stored values so that
                    // ChapterDownloadInfo.Equals can compare it with the server item. Which fields
                    // count as a change is decided by that Equals method.
                    var tchapter = new ChapterDownloadInfo
                    {
                        ChapterId = localChapter.ChapterID,
                        DecryptKey = localChapter.DecryptKey,
                        Sha1Key = localChapter.Sha1Key,
                        DownURL = localChapter.DownURL
                    };
                    bool update = false;
                    if (!tchapter.Equals(item))
                    {
                        update = true;
                        localChapter.DownURL = item.DownURL;
                        localChapter.DecryptKey = item.DecryptKey;
                        localChapter.Sha1Key = item.Sha1Key;
                    }
                    // The SNB path is rebuilt from rpid, bookid and chapterid on every call, so a
                    // stored path that differs is corrected even when the download info did not
                    // change.
                    var path = fileRelPath + "\\" + localChapter.ChapterID + ".snb";
                    if (!path.Equals(localChapter.SNBPath))
                    {
                        update = true;
                        localChapter.SNBPath = path;
                    }
                    if (update)
                    {
                        //章节下载信息发生变更
                        updatedChapters.Add(localChapter);
                    }
                }
            }
            // Only chapters whose download info or path changed are written back.
            DBUtils.BatchUpdate(updatedChapters);
            // With withKey false, only the shared Chapter rows are updated, and the per-device
            // decryption keys are left unchanged.
            if (!withKey)
            {
                return true;
            }
            // The result here is the key save's own result.
            return SaveUserChapterDownKeys(sdid, rpId, bookId, infoes);
        }

        /// <summary>
        /// 根据返回的章节下载信息，指定章节的指定用户的解密Key信息
        /// </summary>
        /// <param name="sdid">设备ID</param>
        /// <param name="rpId">发行商ID</param>
        /// <param name="bookId">书城上的书籍ID</param>
        /// <param name="infoes">下载信息项目</param>
        /// <returns></returns>
        public static bool SaveUserChapterDownKeys(string sdid, int rpId, int bookId, ICollection<ChapterDownloadInfo> infoes)
        {
            // Records per-device decryption keys. Having a key is treated as proof of purchase, so
            // each row that is written is marked ordered.
            var localChapters = BookUserChapters(sdid, rpId, bookId);
            IDictionary<int, UserChapter> chapterDict = new Dictionary<int, UserChapter>();
            foreach (var item in localChapters)
            {
                chapterDict[item.ChapterID] = item;
            }
            IList<UserChapter> addChapters = new List<UserChapter>();
            IList<UserChapter> updateChapters = new List<UserChapter>();
            UserChapter addChapter, updateChapter;
            foreach (var item in infoes)
            {
                // An entry with a null or empty key is skipped, so it neither creates a row nor
                // clears the key of an existing one.
                if (!string.IsNullOrEmpty(item.DecryptKey))
                {
                    if (!chapterDict.ContainsKey(item.ChapterId))
                    {
                        addChapter = new UserChapter();
                        addChapter.IsOrdered = true;
                        addChapter.BookId = bookId;
                        addChapter.RpID = rpId;
                        addChapter.Sdid = sdid;
                        addChapter.ChapterID = item.ChapterId;
                        addChapter.DecryptKey = item.DecryptKey;
                        //添加新章节
                        addChapters.Add(addChapter);
                    }
                    else
                    {
                        updateChapter = chapterDict[item.ChapterId];
                        // An existing row is written only when it is not yet marked ordered or its
                        // stored key differs from the incoming key.
                        if (!updateChapter.IsOrdered || !item.DecryptKey.Equals(updateChapter.DecryptKey))
                        {
                            updateChapter.IsOrdered = true;
                            updateChapter.DecryptKey = item.DecryptKey;
                            updateChapters.Add(updateChapter);
                        }
                    }
                }
            }
            DBUtils.BatchAdd(addChapters);
            DBUtils.BatchUpdate(updateChapters);
            // Returns true after both batches, whatever they reported.
            return true;
        }

        /// <summary>
        /// 根据返回订购信息，保存订购为已订购
        /// </summary>
        /// <param name="sdid">设备ID</param>
        /// <param name="rpId">发行商ID</param>
        /// <param name="bookId">书城上的书籍ID</param>
        /// <param name="chapters">订购信息项目</param>
        /// <returns></returns>
        public static bool SaveIsOrderedUserChapter(string sdid, int rpId, int bookId, ICollection<OrderChapter> chapters)
        {
            // Marks purchased chapters for a device. Chapters that have no row yet are added as
            // ordered, whatever the incoming IsOrdered value is.
            var localChapters = BookUserChapters(sdid, rpId, bookId);
            IDictionary<int, UserChapter> chapterDict = new Dictionary<int, UserChapter>();
            foreach (var item in localChapters)
            {
                chapterDict[item.ChapterID] = item;
            }
            IList<UserChapter> addChapters = new List<UserChapter>();
            IList<UserChapter> updateChapters = new List<UserChapter>();
            UserChapter addChapter, updateChapter;
            foreach (var item in chapters)
            {
                if (!chapterDict.ContainsKey(item.ChapterId))
                {
                    addChapter = new UserChapter();
                    addChapter.IsOrdered = true;
                    addChapter.BookId = bookId;
                    addChapter.RpID = rpId;
                    addChapter.Sdid = sdid;
                    addChapter.ChapterID = item.ChapterId;
                    //添加新章节
                    addChapters.Add(addChapter);
                }
                else
                {
                    updateChapter = chapterDict[item.ChapterId];
                    // An existing row is switched to ordered only when the incoming IsOrdered
                    // value is 0. Rows that are already ordered are never switched back.
                    if (!updateChapter.IsOrdered && item.IsOrdered == 0)
                    {
                        updateChapter.IsOrdered = true;
                        updateChapters.Add(updateChapter);
                    }
                }
            }
            DBUtils.BatchAdd(addChapters);
            DBUtils.BatchUpdate(updateChapters);
            return true;
        }

        /// <summary>
        /// 获取书籍可以下载的章节列表
        /// </summary>
        /// <param name="sdid">设备ID</param>
        /// <param name="rpId">发行商ID</param>
        /// <param name="bookId">书城上的书籍ID</param>
        public static ICollection<Chapter> GetChaptersNeedDownload(string sdid, int rpId, int bookId)
        {
            // The result is built from chapters whose download status is not 1. A free chapter is
            // always included; a paid one is included only when this device's UserChapter row is
            // marked ordered.
            IList<Chapter> chapterNeedDownloads = new List<Chapter>();
            var bookChapters = DownloadedBookChapters(rpId, bookId, false);
            IDictionary<int, Chapter> localChapDict = new Dictionary<int, Chapter>();
            foreach (var item in bookChapters)
            {
                localChapDict[item.ChapterID] = item;
            }
            var userChapters = BookUserChapters(sdid, rpId, bookId);
            IDictionary<int, UserChapter> userChapterDict = new Dictionary<int, UserChapter>();
            foreach (var item in userChapters)
            {
                userChapterDict[item.ChapterID] = item;
            }
            UserChapter userChapter;
            foreach (var item in bookChapters)
            {
                if (!item.IsFree)
                {
                    // A paid chapter with no UserChapter row for this device is treated as not
                    // purchased and is left out.
                    userChapter = userChapterDict.ContainsKey(item.ChapterID) ? userChapterDict[item.ChapterID] : null;
                    if (userChapter != null && userChapter.IsOrdered)
                    {
                        chapterNeedDownloads.Add(item);
                    }
                }
                else
                {
                    chapterNeedDownloads.Add(item);
                }
            }
            return chapterNeedDownloads;
        }

        /// <summary>
        /// 更新chapter下载状态,并持久化到数据库
        /// </summary>
        public static async Task<bool> UpdateChapterDownloadStatus(int rpId, int bookId, int chapterId, int downloadStatus)
        {
            // The chapter is loaded by its key pair and chapter id, and its status is rewritten
            // according to the rules below.
            var chapter = FetchChapterByBizPK(rpId, bookId, chapterId);
            if (downloadStatus == 1)
            {
                // A requested status of 1 is accepted only when the SNB file exists at SNBPath
                // inside the SNB storage folder. The method is asynchronous only because of this
                // file check.
                var isExists = await CommonUtil.FileExists(GlobleData.SNBStorageFolder, chapter.SNBPath);
                if (!isExists)
                {
                    // When the file is missing, status 1 is not written. A chapter already marked
                    // 1 is reset to 0, and otherwise nothing is written and true is returned. For
                    // example, a request for 1 on a chapter at 1 whose file was deleted ends with
                    // status 0.
                    if (chapter.DownloadStatus == 1)
                    {
                        chapter.DownloadStatus = 0;
                        return DBUtils.Update(chapter);
                    }
                    return true;
                }
            }
            // Any status other than 1 is written without checking the file.
            chapter.DownloadStatus = downloadStatus;
            return DBUtils.Update(chapter);
        }

        /// <summary>
        /// 获取indexed列表,并赋值上解密Key信息(适用于点击章节进行阅读之前的角标状态）
        /// </summary>
        /// <param name="sdid"></param>
        /// <param name="rpId"></param>
        /// <param name="bookId"></param>
        /// <returns></returns>
        public static ICollection<Chapter> GetBookChaptersWithAuthorization(string sdid, int rpId, int bookId)
        {
            // Works on the full chapter list of the book but indexes only the VIP chapters, so
            // only those are enriched with this device's data.
            ICollection<Chapter> bookChapters = BookChapters(rpId, bookId);
            IDictionary<int, Chapter> chapterDict = new Dictionary<int, Chapter>();
            foreach (var item in bookChapters)
            {
                if (item.IsVip)
                {
                    chapterDict[item.ChapterID] = item;
                }
            }
            Chapter chapter;
            var userChapters = BookUserChapters(sdid, rpId, bookId);
            foreach (var item in userChapters)
            {
                if (chapterDict.ContainsKey(item.ChapterID))
                {
                    chapter = chapterDict[item.ChapterID];
                    // Reading progress is copied for any VIP chapter that has a UserChapter row.
                    // The key and ordered flag are copied only when that row is ordered.
                    chapter.ReadProgress = item.ReadProgress;
                    if (item.IsOrdered)
                    {
                        chapter.DecryptKey = item.DecryptKey;
                        chapter.IsOrdered = true;
                    }
                }
            }
            // Returns the full list, with the VIP entries changed in memory only. Nothing is saved
            // to the database here.
            return bookChapters;
        }

        /// <summary>
        /// 保存阅读进度
        /// </summary>
        /// <param name="sdid">设备ID</param>
        /// <param name="rpId">发行商ID</param>
        /// <param name="bookId">书城上的书籍ID</param>
        /// <param name="chapterId">章节ID</param>
        /// <param name="readProgress">小于1,阅读进度否则章节阅读的页码</param>
        /// <param name="unreadnum">未阅读章节数</param>
        /// <returns></returns>
        public static bool SaveBookReadPropress(string userId, string sdid, int rpId, int bookId, int chapterId,
            int readProgress, int unreadnum)
        {
            // Upserts the user's link for the book with the latest reading position.
            UserBook ub = UserUBook(userId, rpId, bookId);
            //没有图书信息时，添加一条图书信息
            //特殊情况：1、在搜索界面打开图书阅读，但不添加到书架上。
            //          此时，DB通过【UpdateUserBook】自动添加书籍信息，但未添加阅读信息
            if (ub == null)
            {
                // Opening a book that is not on the shelf, for example from search, creates its
                // UserBook here.
                ub = new UserBook();
                ub.IsReaded = true;
                ub.UserId = userId;
                ub.RpID = rpId;
                ub.BookId = bookId;
                ub.LastReadChapterID = chapterId;
                ub.LastChapterReadProgress = readProgress;
                ub.Sdid = sdid;
                ub.UnreadChapterCount = unreadnum;
                // DateTime.Now gives local time. LatestReadBooks orders by this column, so this
                // write is what moves the book to the front of the recent list.
                ub.LastReadTime = DateTime.Now;
                DBUtils.Add(ub);
            }
            else
            {
                ub.IsReaded = true;
                ub.LastReadChapterID = chapterId;
                ub.LastChapterReadProgress = readProgress;
                ub.UnreadChapterCount = unreadnum;
                ub.LastReadTime = DateTime.Now;
                DBUtils.Update(ub);
            }
            // Returns true whatever Add or Update report.
            return true;
        }

        /// <summary>
        /// 保存章节的信息
        /// </summary>
        /// <param name="rpId">发行商ID</param>
        /// <param name="bookId">书城上的书籍ID</param>
        /// <param name="userId">用户ＩＤ</param>
        /// <param name="downloadedCount">下载章节数</param>
        /// <param name="undownloadedCount">未下载章节数</param>
        public static bool SaveBookChapterCountInfo(int rpId, int bookId, string userId, int downloadedCount, int undownloadedCount)
        {
            // When the user has no link for the book, nothing is written and true is returned.
            bool result = true;
            UserBook userBook = UserUBook(userId, rpId, bookId);
            if (userBook != null)
            {
                // An update happens whenever the incoming counts differ from what would be
                // written.
                if (userBook.TotalReadableChapterCount != downloadedCount + undownloadedCount ||
                    userBook.DownloadedReadableChapterCount != downloadedCount)
                {
                    // The total is downloaded plus undownloaded. For example, 12 downloaded and 8
                    // pending store 20 as the total and 12 as downloaded.
                    userBook.TotalReadableChapterCount = downloadedCount + undownloadedCount;
                    userBook.DownloadedReadableChapterCount = downloadedCount;
                    result = DBUtils.Update(userBook);
                }
            }
            return result;
        }

        /// <summary>
        /// 更新书城和本地书架书籍更新状态
        /// 书城书籍更新时间与本地更新时间不一致时，更新本地数据库
        /// </summary>
        /// <param name="rpId">书籍发行商Id</param>
        /// <param name="bookId">书籍id</param>
        public static bool UpdateBookLastUpdateTime(int rpId, int bookId)
        {
            // Copying ShelfUpdateTime into LocalUpdateTime marks the server's latest update as
            // seen by this device. A missing book or equal times give true with no write.
            Book book = FetchBookByBizPK(rpId, bookId);
            bool result = true;
            if (book != null)
            {
                if (book.LocalUpdateTime != book.ShelfUpdateTime)
                {
                    book.LocalUpdateTime = book.ShelfUpdateTime;
                    result = DBUtils.Update(book);
                }
            }
            return result;
        }

        #endregion

        #endregion

        #region 系统基本设置 系统基本信息 登录相关

        /// <summary>
        /// 获取自动登录标志
        /// 自动登录提前打开界面，或者不打开界面(UI判断是否进行该操作)，进行自动登录和数据
        /// 显示~
        /// </summary>
        public static bool GetAutoLoginStatus()
        {
            // Device settings sit in the System row with id 1. This method reads that row
            // directly, and only IsFirstRun guards against the row being absent.
            Model.DataBaseModel.System sysconf = DBUtils.FetchById<Model.DataBaseModel.System>(1);
            return sysconf.AutoLogin;
        }
        /// <summary>
        /// 使用该函数代替原本的UserBusiness类中的GetUserInfo()函数
        /// </summary>
        /// <param name="userID"></param>
        /// <returns></returns>
        public static User GetUserByUserID(string userId)
        {
            // A null or empty id returns null without querying. GetLastLoginUser relies on this
            // when no last user has been stored.
            if (string.IsNullOrEmpty(userId))
            {
                return null;
            }
            var condition = " s_user_id = ?";
            IList<object> parms = new List<object>();
            parms.Add(userId);
            //查询
            var user = DBUtils.FetchUnique<User>(condition, parms);
            return user;
        }

        /// <summary>
        /// 保存最后登录用户的ID
        /// </summary>
        public static bool SaveLastLoginUser(string userId)
        {
            // Reads row 1, changes one field and writes the whole row back. The other settings are
            // saved again with the values just read.
            Model.DataBaseModel.System sysconf = DBUtils.FetchById<Model.DataBaseModel.System>(1);
            sysconf.LastLoginUserID = userId;
            return DBUtils.Update(sysconf);
        }

        /// <summary>
        /// 设置设备信息中自动登录标志
        /// </summary>
        /// <param name="bAutoLogin">自动登录标识</param>
        public static bool SetAutoLoginStatus(bool bAutoLogin)
        {
            // The same read-change-write pattern on row 1 as SaveLastLoginUser, here for the
            // auto-login flag.
            Model.DataBaseModel.System sysconf = DBUtils.FetchById<Model.DataBaseModel.System>(1);
            sysconf.AutoLogin = bAutoLogin;
            return DBUtils.Update(sysconf);
        }
        /// <summary>
        /// 取得最后登录用户的ID
        /// </summary>
        /// <returns></returns>
        public static User GetLastLoginUser()
        {
            Model.DataBaseModel.System sysconf = DBUtils.FetchById<Model.DataBaseModel.System>(1);
            // Resolves the stored id through GetUserByUserID, so an empty stored id gives null.
            return GetUserByUserID(sysconf.LastLoginUserID);
        }
        #endregion

        #region 第一次运行的处理

        /// <summary>
        /// Copies the reserved books from the "sys" source into the default tables and the shelf.
        /// When the source has no books, the method returns at once and nothing is written.
        /// </summary>
        public static void AddReservedBooksForUser(string userId, string sdid)
        {
            var books = DBUtils.FetchAll<Book>("sys");
            if (books.Count == 0) return;
            // UpdateUserBooks creates the links for ApiPoolData.Instance.UserID. The per-book
            // lookups below use the userId argument, so they find those links only when the two
            // ids match.
            UpdateUserBooks(userId, books);

            foreach (var item in books)
            {
                // Each reserved book's chapters are read from "sys" and reconciled into the
                // default Chapter table and this device's UserChapter rows.
                var chapters = SysBookChapters(item.RpID, item.BookId);
                var status = UpdateBookChapters(sdid, item.RpID, item.BookId, chapters);
                //获取用户的Bookuser
                var userbook = UserUBook(userId, item.RpID, item.BookId);
                // Every chapter of a reserved book is counted as readable, so the total is the
                // size of the chapter list from "sys".
                userbook.TotalReadableChapterCount = chapters.Count;
                DBUtils.Update(userbook);
                
                // oldChapterCount defaults to 0. For a fresh link that has never been read, with 0
                // unread, this sets the unread count to the full chapter count.
                UpdateUserBookChapterInfo(userId, item.RpID, item.BookId, chapters.Count);
                // A book whose chapter list was empty does not stop the loop; later reserved books
                // still get their chapters and counts.
                if (!status) continue;
            }
        }

        /// <summary>
        /// 是否是第一次运行本APP
        /// </summary>
        /// <returns></returns>
        public static bool IsFirstRun()
        {
            Model.DataBaseModel.System sysConfig = DBUtils.FetchById<Model.DataBaseModel.System>(1);
            // A missing System row counts as a first run, as does a row whose FirstRun flag is
            // set.
            return sysConfig == null || sysConfig.FirstRun;
        }

        public static bool UpdateFirstRun(bool firstRun)
        {
            // The same read-change-write on row 1. Unlike IsFirstRun, this needs the row to exist.
            Model.DataBaseModel.System sysconf = DBUtils.FetchById<Model.DataBaseModel.System>(1);
            sysconf.FirstRun = firstRun;
            return DBUtils.Update(sysconf);
        }
        #endregion

        #region 订购相关方法
        /// <summary>
        /// Joins the free chapter ids with commas and drops the trailing comma. For example, ids 1,
        /// 2 and 5 give "1,2,5", and a book with no free chapters gives an empty string.
        /// </summary>
        public static string BookFreeChapterIds(int rpId, int bookId)
        {
            var chapters = BookFreeChapters(rpId, bookId);
            var sb = new StringBuilder();
            foreach (var item in chapters)
            {
                sb.Append(item.ChapterID).Append(",");
            }
            if (sb.Length > 0)
            {
                sb.Length = sb.Length - 1;
            }
            return sb.ToString();
        }

        /// <summary>
        /// 更新UserBook中的章节个数信息
        /// </summary>
        /// <param name="rpId"></param>
        /// <param name="bookId"></param>
        /// <param name="chapterCount"></param>
        public static void UpdateUserBookChapterInfo(string userId, int rpId, int bookId, int chapterCount, int oldChapterCount = 0)
        {
            //更新书籍的UnreadChapterCount
            UserBook ub = UserUBook(userId, rpId, bookId);
            if (ub != null)
            {
                // Zero on a book never read is taken as never set, so the whole chapter count is
                // used; otherwise only the growth is added, e.g. 5 unread with 30 to 33 chapters
                // gives 8, and 0 unread gives 3.
                if (ub.UnreadChapterCount == 0 && !ub.IsReaded)
                {
                    ub.UnreadChapterCount = chapterCount;
                }
                else
                {
                    // A shrinking chapter list lowers the count. For example, 5 unread as the list
                    // goes from 33 to 31 chapters gives 3.
                    ub.UnreadChapterCount += chapterCount - oldChapterCount;
                }
                DBUtils.Update(ub);
            }
            else
            {
                // A missing link is an error here, unlike SaveBookChapterCountInfo, which skips a
                // missing link quietly.
                throw new Exception("本地书籍不存在：rpId = " + rpId + ", bookId = " + bookId);
            }
        }
        #endregion

        /// <summary>
        /// This lock is used only by UpdateUserBooks. Because it is static, it serialises callers
        /// across the whole process.
        /// </summary>
        private static readonly object uub_lock = new object();
    }
}
