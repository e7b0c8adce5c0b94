// Stand-in for the online book store's API: the calls of the client's ApiPool, each computed from store.json and
// the state the replacement server keeps in memory. Method names are the ApiPool method names (matched ignoring case).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace BookServer
{
    public sealed partial class BookStore
    {
        private const string DeviceType = "W8Metro";

        #region <  Session and login  >

        private object GetSystemTokenAndSetStatus(Call c)
        {
            string token = NewToken();
            sessions[token] = new Session();
            Dictionary<string, object> reply = Ok(new { systemtoken = token });
            reply["token"] = token;
            return reply;
        }

        private object GetUserChallenge(Call c)
        {
            string challenge = NewToken();
            userChallenges.Add(challenge);
            Dictionary<string, object> reply = Ok();
            reply["token"] = challenge;
            return reply;
        }

        private object GetUserToken(Call c)
        {
            if (!userChallenges.Remove(c.Str("token") ?? ""))
            {
                throw new StoreError(1003, "登录挑战无效或已使用");
            }
            StoreUser user = data.Users.FirstOrDefault(u => u.UserName == c.Str("username") && u.Password == c.Str("passwd"));
            if (user == null)
            {
                throw new StoreError(1002, "用户名或密码错误");
            }
            return SignIn(user, null, false);
        }

        /// <summary>Opens a session; userid, sdid, token (and balance) both at the root and in data.</summary>
        private Dictionary<string, object> SignIn(StoreUser user, string sn, bool withBalance)
        {
            string token = NewToken();
            sessions[token] = new Session { User = user, Sn = sn };
            var fields = new Dictionary<string, object> { ["userid"] = user.UserId, ["sdid"] = user.Sdid, ["token"] = token };
            if (withBalance)
            {
                fields["balance"] = user.Balance;
            }
            Dictionary<string, object> reply = Ok(fields);
            foreach (KeyValuePair<string, object> field in fields)
            {
                reply[field.Key] = field.Value;
            }
            return reply;
        }

        /// <summary>Issues the device certificate: self-signed RSA-2048, subject CN=sdid, OU=devicetype, O=appid, SERIALNUMBER=sn.</summary>
        private object ClientLogin(Call c)
        {
            StoreUser user = c.User();
            string sn = c.Str("sn");
            if (string.IsNullOrEmpty(sn))
            {
                throw new StoreError(4001, "参数错误");
            }
            var name = new X500DistinguishedNameBuilder();
            name.Add("2.5.4.3", user.Sdid);
            name.Add("2.5.4.11", DeviceType);
            name.Add("2.5.4.10", data.AppId);
            name.Add("2.5.4.5", sn);
            RSA rsa = RSA.Create(2048);
            var request = new CertificateRequest(name.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            string password = NewToken();
            byte[] pfx;
            using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10)))
            {
                pfx = cert.Export(X509ContentType.Pkcs12, password);
            }
            devices[sn] = new Device { User = user, DeviceType = DeviceType, Key = c.Str("key"), PublicKey = rsa };
            return Ok(new
            {
                pfxbase64 = Convert.ToBase64String(pfx),
                pfxpasswd = Convert.ToBase64String(Encoding.UTF8.GetBytes(password))
            });
        }

        private object UserGetInfo(Call c)
        {
            StoreUser user = c.User();
            return Ok(new { username = user.UserName, nickname = user.NickName, level = user.Level, balance = user.Balance });
        }

        private object GetDeviceChallenge(Call c)
        {
            string challenge = NewToken();
            deviceChallenges.Add(challenge);
            return Ok(challenge);
        }

        /// <summary>Checks the challenge was issued and unused, and the answer is its signature by the sn's certificate key.</summary>
        private object DeviceLogin(Call c)
        {
            string challenge = c.Str("challenge") ?? "";
            if (!deviceChallenges.Remove(challenge))
            {
                throw new StoreError(1003, "挑战无效或已使用");
            }
            string sn = c.Str("sn") ?? "";
            bool valid = devices.TryGetValue(sn, out Device device) && device.User.Sdid == c.Str("sdid")
                && device.DeviceType == c.Str("devicetype") && data.AppId == c.Str("appid");
            try
            {
                valid = valid && device.PublicKey.VerifyData(Encoding.UTF8.GetBytes(challenge),
                    Convert.FromBase64String(c.Str("answer") ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (FormatException)
            {
                valid = false;
            }
            if (!valid)
            {
                throw new StoreError(1004, "设备证书校验失败");
            }
            return SignIn(device.User, sn, true);
        }

        private object ClientConnectRegister(Call c)
        {
            connections.Add(c.Str("guid") + " " + c.Flag("isoffline") + " " + c.Session?.User?.Sdid);
            return Ok();
        }

        private object UserFeedBack(Call c)
        {
            if (string.IsNullOrWhiteSpace(c.Str("content")))
            {
                throw new StoreError(4001, "参数错误");
            }
            feedback.Add(c.Str("productid") + " " + c.Str("sdid") + ": " + c.Str("content"));
            return Ok();
        }

        #endregion

        #region <  Shelf and book info  >

        private object ShelfGetBookList(Call c)
        {
            StoreUser user = c.User();
            bool withDeleted = c.Flag("withdeleted");
            List<Dictionary<string, object>> entry = user.Shelf
                .Where(k => books.ContainsKey(k) && (withDeleted || !user.Deleted.Contains(k)))
                .Take(Count(c.Num("count")))
                .Select(k =>
                {
                    Dictionary<string, object> book = BookJson(books[k], c.BaseUrl);
                    book["isdeleted"] = user.Deleted.Contains(k);
                    return book;
                }).ToList();
            return Ok(new { entry });
        }

        private object ShelfAdd(Call c)
        {
            StoreUser user = c.User();
            StoreBook book = FindBook(c);
            if (user.Shelf.Contains(book.Key) && !user.Deleted.Remove(book.Key))
            {
                throw new StoreError(2003, "书籍已在书架");
            }
            if (!user.Shelf.Contains(book.Key))
            {
                user.Shelf.Add(book.Key);
            }
            return Ok();
        }

        private object ShelfDeleteBook(Call c)
        {
            StoreUser user = c.User();
            StoreBook book = FindBook(c);
            if (user.Shelf.Contains(book.Key))
            {
                user.Deleted.Add(book.Key);
            }
            return Ok();
        }

        private object BookGetBasicInfo(Call c)
        {
            return Ok(BookJson(FindBook(c), c.BaseUrl));
        }

        private object BookGetBasicInfoBySDID(Call c)
        {
            return Ok(BookJson(FindBook(c), c.BaseUrl));
        }

        private object BookGetBasicInfoList(Call c)
        {
            List<Dictionary<string, object>> entry = (c.Str("rpbookids") ?? "").Split(',')
                .Select(k => k.Trim()).Where(books.ContainsKey).Select(k => BookJson(books[k], c.BaseUrl)).ToList();
            return Ok(new { entry });
        }

        #endregion

        #region <  Chapters and downloads  >

        private object BookGetAllChapterInfo(Call c)
        {
            StoreBook book = FindBook(c);
            return Ok(Pack(c, "entry", book.Chapters.Select(ch => ChapterJson(book, ch, c.Session?.User)).ToList()));
        }

        private object BookGetChapterListByPageNo(Call c)
        {
            StoreBook book = FindBook(c);
            return Ok(Paged(book.Chapters.Select(ch => ChapterJson(book, ch, c.Session?.User)), c));
        }

        /// <summary>The book's paid chapters for the session's user; isordered 1 = bought, 0 = not.</summary>
        private object BookGetVipchapterInfo(Call c)
        {
            StoreUser user = c.User();
            StoreBook book = FindBook(c);
            var list = book.Chapters.Where(ch => !ch.IsFree).Select(ch => new
            {
                chapterid = ch.ChapterId,
                chaptername = ch.Name,
                isordered = user.HasOrdered(book, ch) ? 1 : 0,
                price = ch.Price
            });
            return Ok(Pack(c, "vipchapterinfolist", Page(list, c).ToList()));
        }

        /// <summary>Free chapters and the paid chapters the user bought (with their keys).</summary>
        private object BookGetDownloadInfo(Call c)
        {
            StoreUser user = c.User();
            StoreBook book = FindBook(c);
            var list = book.Chapters.Where(ch => ch.IsFree || user.HasOrdered(book, ch))
                .Select(ch => DownloadInfo(book, ch, c.BaseUrl, true)).ToList();
            return Ok(Pack(c, "downloadchapterinfo", list));
        }

        /// <summary>Links of the requested chapters that exist; never a key.</summary>
        private object GetSNBDownURLs(Call c)
        {
            StoreBook book = FindBook(c);
            List<long> ids = Ids(c.Str("chapterids"));
            var entry = ids.Select(book.Chapter).Where(ch => ch != null).Select(ch => DownloadInfo(book, ch, c.BaseUrl, false)).ToList();
            if (ids.Count > 0 && entry.Count == 0)
            {
                throw new StoreError(2002, "章节不存在");
            }
            return Ok(new { entry });
        }

        /// <summary>Keys of the requested chapters: empty for free ones, 3002 when a paid one is not bought.</summary>
        private object BookGetContentDownKeys(Call c)
        {
            StoreUser user = c.User();
            StoreBook book = FindBook(c);
            var entry = Ids(c.Str("chapterids")).Select(id => FindChapter(book, id)).Select(ch =>
                ch.IsFree || user.HasOrdered(book, ch) ? DownloadInfo(book, ch, c.BaseUrl, true)
                    : throw new StoreError(3002, "章节未订购")).ToList();
            return Ok(new { entry });
        }

        #endregion

        #region <  Orders  >

        private object OrderGetUnpaidChapterInfo(Call c)
        {
            StoreUser user = c.User();
            StoreBook book = FindBook(c);
            return OrderReply(book, user, Unpaid(book, user, 0), 0);
        }

        /// <summary>The unpaid chapters from the given one on (the given one included).</summary>
        private object OrderGetUnpaidChapterInfoNew(Call c)
        {
            StoreUser user = c.User();
            StoreBook book = FindBook(c);
            return OrderReply(book, user, Unpaid(book, user, c.Num("chapterid")), 0);
        }

        private object OrderGetMultiChapterInfo(Call c)
        {
            StoreUser user = c.User();
            StoreBook book = FindBook(c);
            List<long> ids = Ids(c.Str("chapterids"));
            if (ids.Count == 0)
            {
                throw new StoreError(4001, "参数错误");
            }
            return OrderReply(book, user, ids.Select(id => FindChapter(book, id)).ToList(), 0);
        }

        private object OrderAllChapter(Call c)
        {
            StoreUser user = c.User();
            StoreBook book = FindBook(c);
            return Buy(book, user, Unpaid(book, user, 0));
        }

        private object OrderMultiChapterNew(Call c)
        {
            StoreUser user = c.User();
            StoreBook book = FindBook(c);
            long count = c.Num("chapternum");
            if (count <= 0)
            {
                throw new StoreError(4001, "参数错误");
            }
            return Buy(book, user, Unpaid(book, user, c.Num("chapterid")).Take(Count(count)).ToList());
        }

        private object OrderGetUserBalance(Call c)
        {
            return Ok(new { balance = c.User().Balance });
        }

        /// <summary>The user's unbought paid chapters in reading order, from chapter fromId on (0: all).</summary>
        private static List<StoreChapter> Unpaid(StoreBook book, StoreUser user, long fromId)
        {
            int from = fromId == 0 ? 0 : book.Chapters.IndexOf(FindChapter(book, fromId));
            return book.Chapters.Skip(from).Where(ch => !ch.IsFree && !user.HasOrdered(book, ch)).ToList();
        }

        /// <summary>Buys the chapters in order while the balance pays for them; 3001 when it pays for none.</summary>
        private static object Buy(StoreBook book, StoreUser user, List<StoreChapter> wanted)
        {
            var bought = new List<StoreChapter>();
            int paid = 0;
            foreach (StoreChapter ch in wanted)
            {
                if (ch.Price > user.Balance - paid)
                {
                    break;
                }
                paid += ch.Price;
                user.Ordered.Add(book.Key + "_" + ch.ChapterId);
                bought.Add(ch);
            }
            if (wanted.Count > 0 && bought.Count == 0)
            {
                throw new StoreError(3001, "余额不足");
            }
            user.Balance -= paid;
            return OrderReply(book, user, bought, paid);
        }

        /// <summary>Order data: paidprice, totalprice (still unpaid), balance, entry (isordered 1 = paid chapter not bought, 0 = bought or free).</summary>
        private static object OrderReply(StoreBook book, StoreUser user, List<StoreChapter> chapters, int paid)
        {
            var entry = chapters.Select(ch => new
            {
                rpid = book.RpId,
                bookid = book.BookId,
                chapterid = ch.ChapterId,
                chaptername = ch.Name,
                price = ch.Price,
                isordered = !ch.IsFree && !user.HasOrdered(book, ch) ? 1 : 0
            }).ToList();
            return Ok(new
            {
                rpid = book.RpId,
                bookid = book.BookId,
                bookname = book.Name,
                paidprice = paid,
                totalprice = entry.Where(e => e.isordered == 1).Sum(e => e.price),
                chaptercount = entry.Count,
                balance = user.Balance,
                entry
            });
        }

        #endregion

        #region <  Store browsing  >

        private object CategoryGetList(Call c)
        {
            return Ok(new { entry = data.Categories.Select(cat => CategoryJson(cat, null, 0)).ToList() });
        }

        private object CategoryGetListWithNTop(Call c)
        {
            long id = c.Num("cateid");
            return Ok(new
            {
                entry = data.Categories.Where(cat => id <= 0 || cat.CategoryId == id)
                    .Select(cat => CategoryJson(cat, c.BaseUrl, Count(c.Num("booksize")))).ToList()
            });
        }

        private object CategoryGetBookList(Call c)
        {
            StoreCategory category = data.Categories.FirstOrDefault(cat => cat.CategoryId == c.Num("cateid"))
                ?? throw new StoreError(4001, "参数错误");
            return Ok(Paged(BooksIn(category).Select(b => BookJson(b, c.BaseUrl)), c));
        }

        private object ToplistGetTopList(Call c)
        {
            return Ok(new { entry = data.Toplists.Select(t => new { toplistid = t.ToplistId, toplistname = t.ToplistName, bookcount = t.Books.Count }).ToList() });
        }

        private object ToplistGetTopListWithNTop(Call c)
        {
            int size = Count(c.Num("booksize"));
            var lists = data.Toplists.Select(t => new
            {
                toplistid = t.ToplistId,
                toplistname = t.ToplistName,
                books = t.Books.Where(books.ContainsKey).Take(size).Select(k => BookJson(books[k], c.BaseUrl)).ToList()
            }).ToList();
            return Ok(new { entry = new[] { new { lists } } });
        }

        private object ToplistGetBookList(Call c)
        {
            StoreToplist list = data.Toplists.FirstOrDefault(t => t.ToplistId == c.Str("toplistid"))
                ?? throw new StoreError(4001, "参数错误");
            return Ok(Paged(list.Books.Where(books.ContainsKey).Select(k => BookJson(books[k], c.BaseUrl)), c));
        }

        private object GetNewestPulicBookList(Call c)
        {
            return Ok(Paged(data.Books.OrderByDescending(b => b.UpdateTime, StringComparer.Ordinal).Select(b => BookJson(b, c.BaseUrl)), c));
        }

        private object GetNewestAuthorBookList(Call c)
        {
            return Ok(Paged(data.Books.Where(b => b.BookType == 1).OrderByDescending(b => b.UpdateTime, StringComparer.Ordinal)
                .Select(b => BookJson(b, c.BaseUrl)), c));
        }

        private object SearchBook(Call c)
        {
            string key = (c.Str("key") ?? "").Trim();
            return Ok(Paged(data.Books.Where(b => key.Length == 0 || b.Name.Contains(key, StringComparison.OrdinalIgnoreCase)
                || b.AuthorName.Contains(key, StringComparison.OrdinalIgnoreCase) || (b.Description ?? "").Contains(key, StringComparison.OrdinalIgnoreCase))
                .Select(b => BookJson(b, c.BaseUrl)), c));
        }

        /// <summary>Books like "rpid_bookid": the same category first, then the others; at most count.</summary>
        private object RecommandIntellibookList(Call c)
        {
            if (!books.TryGetValue(c.Str("rpbook") ?? "", out StoreBook book))
            {
                throw new StoreError(2001, "书籍不存在");
            }
            return Ok(Paged(data.Books.Where(b => b != book).OrderBy(b => b.CategoryId == book.CategoryId ? 0 : 1)
                .Take(Count(c.Num("count"))).Select(b => BookJson(b, c.BaseUrl)), c));
        }

        private object TipsGetList(Call c)
        {
            return Ok(new { entry = data.Tips });
        }

        #endregion

        #region <  Comments  >

        private object CommentGetBookRateInfo(Call c)
        {
            StoreBook book = FindBook(c);
            List<StoreComment> comments = CommentsOf(book).ToList();
            List<int> rates = comments.Where(m => m.Rate > 0).Select(m => m.Rate).ToList();
            return Ok(new
            {
                rpid = book.RpId,
                bookid = book.BookId,
                commentcount = comments.Count,
                ratecount = rates.Count,
                averagerate = rates.Count == 0 ? 0 : Math.Round(rates.Average(), 1)
            });
        }

        private object CommentGetListByBook(Call c)
        {
            return Ok(Paged(CommentsOf(FindBook(c)).OrderByDescending(m => m.PostTime, StringComparer.Ordinal), c));
        }

        private object CommentPost(Call c)
        {
            StoreUser user = c.User();
            StoreBook book = FindBook(c);
            if (string.IsNullOrWhiteSpace(c.Str("content")))
            {
                throw new StoreError(4001, "参数错误");
            }
            int.TryParse(c.Str("rate"), out int rate);
            data.Comments.Add(new StoreComment
            {
                RpId = book.RpId,
                BookId = book.BookId,
                Type = (int)c.Num("type"),
                PosterId = string.IsNullOrEmpty(c.Str("posterid")) ? user.UserId : c.Str("posterid"),
                PosterName = user.NickName,
                Title = c.Str("title") ?? "",
                Content = c.Str("content"),
                Rate = Math.Clamp(rate, 0, 5),
                PostTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            });
            return Ok();
        }

        private IEnumerable<StoreComment> CommentsOf(StoreBook book)
        {
            return data.Comments.Where(m => m.RpId == book.RpId && m.BookId == book.BookId);
        }

        #endregion

        #region <  Helpers  >

        private StoreBook FindBook(Call c)
        {
            return books.TryGetValue(c.Num("rpid") + "_" + c.Num("bookid"), out StoreBook book) ? book
                : throw new StoreError(2001, "书籍不存在");
        }

        private static StoreChapter FindChapter(StoreBook book, long chapterId)
        {
            return book.Chapter(chapterId) ?? throw new StoreError(2002, "章节不存在");
        }

        private IEnumerable<StoreBook> BooksIn(StoreCategory category)
        {
            return data.Books.Where(b => b.CategoryId == category.CategoryId);
        }

        /// <summary>"1,2,3" as ids (blank parts skipped).</summary>
        private static List<long> Ids(string text)
        {
            return (text ?? "").Split(',').Select(s => long.TryParse(s.Trim(), out long id) ? id : -1).Where(id => id >= 0).ToList();
        }

        /// <summary>A count argument: 0 or less means no limit.</summary>
        private static int Count(long n)
        {
            return n <= 0 ? int.MaxValue : (int)Math.Min(n, int.MaxValue);
        }

        private static IEnumerable<T> Page<T>(IEnumerable<T> items, Call c)
        {
            long size = c.Num("pagesize"), index = Math.Max(1, c.Num("pageindex"));
            return size <= 0 ? items : items.Skip((int)Math.Min((index - 1) * size, int.MaxValue)).Take(Count(size));
        }

        /// <summary>{totalcount, entry} of the page asked (pageindex 1-based, pagesize 0 = all).</summary>
        private static object Paged<T>(IEnumerable<T> items, Call c)
        {
            List<T> all = items.ToList();
            return new { totalcount = all.Count, entry = Page(all, c).ToList() };
        }

        /// <summary>data of the compressed replies: Base64 of zlib of the UTF-8 JSON {key: list} (plain when compressed is false).</summary>
        private static object Pack(Call c, string key, object list)
        {
            var inner = new Dictionary<string, object> { [key] = list };
            if (c.Str("compressed") != null && !c.Flag("compressed"))
            {
                return inner;
            }
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal))
                {
                    z.Write(JsonSerializer.SerializeToUtf8Bytes(inner, Json));
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        private Dictionary<string, object> BookJson(StoreBook b, string baseUrl)
        {
            StoreChapter last = b.Chapters.LastOrDefault();
            List<StoreChapter> paid = b.Chapters.Where(ch => !ch.IsFree).ToList();
            string category = data.Categories.FirstOrDefault(cat => cat.CategoryId == b.CategoryId)?.CategoryName;
            return new Dictionary<string, object>
            {
                ["rpid"] = b.RpId,
                ["bookid"] = b.BookId,
                ["name"] = b.Name,
                ["bookname"] = b.Name,
                ["authorid"] = b.AuthorId,
                ["authorname"] = b.AuthorName,
                ["description"] = b.Description,
                ["status"] = b.Status,
                ["bookstatus"] = b.Status,
                ["categoryid"] = b.CategoryId,
                ["categoryname"] = category,
                ["clcategoryname"] = category,
                ["booktype"] = b.BookType,
                ["bookformat"] = 0,
                ["auditstatus"] = 0,
                ["isdeleted"] = false,
                ["isvip"] = paid.Count > 0,
                ["billingtype"] = paid.Count > 0 ? 1 : 0,
                ["price"] = paid.Sum(ch => ch.Price),
                ["unitprice"] = paid.Count > 0 ? paid.Min(ch => ch.Price) : 0,
                ["chaptercount"] = b.Chapters.Count,
                ["wordcount"] = b.Chapters.Sum(ch => ch.Text.Length),
                ["lastupdatechapterid"] = last?.ChapterId ?? 0,
                ["lastupdatechaptername"] = last?.Name,
                ["lastupdatechaptertime"] = b.UpdateTime,
                ["shelfupdatetime"] = b.UpdateTime,
                ["clickcount"] = b.ClickCount,
                ["recommandcount"] = b.RecommandCount,
                ["collectcount"] = b.CollectCount,
                ["coverimageurl"] = baseUrl + "/covers/" + b.Key + ".png"
            };
        }

        private static object ChapterJson(StoreBook book, StoreChapter ch, StoreUser user)
        {
            return new
            {
                rpid = book.RpId,
                bookid = book.BookId,
                chapterid = ch.ChapterId,
                name = ch.Name,
                chaptername = ch.Name,
                chapterindex = book.Chapters.IndexOf(ch) + 1,
                wordcount = ch.Text.Length,
                price = ch.Price,
                isfree = ch.IsFree,
                isvip = !ch.IsFree,
                isordered = !ch.IsFree && user != null && user.HasOrdered(book, ch),
                updatetime = book.UpdateTime
            };
        }

        private static object DownloadInfo(StoreBook book, StoreChapter ch, string baseUrl, bool withKey)
        {
            return new
            {
                chapterid = ch.ChapterId,
                downurl = baseUrl + FilePath(book, ch),
                decryptkey = withKey ? ch.DecryptKey ?? "" : "",
                sha1key = ch.Sha1
            };
        }

        private object CategoryJson(StoreCategory cat, string baseUrl, int bookSize)
        {
            return new
            {
                categoryid = cat.CategoryId,
                categoryname = cat.CategoryName,
                bookcount = BooksIn(cat).Count(),
                books = baseUrl == null ? null : BooksIn(cat).Take(bookSize).Select(b => BookJson(b, baseUrl)).ToList(),
                subcategories = new object[0]
            };
        }

        #endregion
    }
}
