// Stand-in for the online book store's catalogue and accounts: the data read from store.json, plus the state
// the replacement server keeps in memory for each user (balance, shelf, orders) and each chapter (key, package).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BookServer
{
    /// <summary>The contents of store.json.</summary>
    internal sealed class StoreData
    {
        public string AppId { get; set; }
        public List<StoreUser> Users { get; set; } = new List<StoreUser>();
        public List<StoreCategory> Categories { get; set; } = new List<StoreCategory>();
        public List<StoreToplist> Toplists { get; set; } = new List<StoreToplist>();
        public List<JsonElement> Tips { get; set; } = new List<JsonElement>();
        public List<StoreBook> Books { get; set; } = new List<StoreBook>();
        public List<StoreComment> Comments { get; set; } = new List<StoreComment>();

        public static StoreData Load(string path)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return JsonSerializer.Deserialize<StoreData>(File.ReadAllText(path), options);
        }
    }

    internal sealed class StoreUser
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string UserId { get; set; }
        public string Sdid { get; set; }
        public string NickName { get; set; }
        public int Level { get; set; }
        /// <summary>"rpid_bookid" keys of the books on the shelf at start.</summary>
        public List<string> Shelf { get; set; } = new List<string>();

        [JsonIgnore] public int Balance { get; set; }
        /// <summary>Shelf keys the user deleted (kept so ShelfGetBookList can list them with withdeleted).</summary>
        [JsonIgnore] public HashSet<string> Deleted { get; } = new HashSet<string>();
        /// <summary>"rpid_bookid_chapterid" keys of the chapters the user bought.</summary>
        [JsonIgnore] public HashSet<string> Ordered { get; } = new HashSet<string>();

        public bool HasOrdered(StoreBook book, StoreChapter chapter)
        {
            return Ordered.Contains(book.Key + "_" + chapter.ChapterId);
        }
    }

    internal sealed class StoreCategory
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
    }

    internal sealed class StoreToplist
    {
        public string ToplistId { get; set; }
        public string ToplistName { get; set; }
        public List<string> Books { get; set; } = new List<string>();
    }

    internal sealed class StoreBook
    {
        public int RpId { get; set; }
        public int BookId { get; set; }
        public string Name { get; set; }
        public int AuthorId { get; set; }
        public string AuthorName { get; set; }
        public int CategoryId { get; set; }
        /// <summary>0 finished, 1 in progress.</summary>
        public int Status { get; set; }
        /// <summary>0 public (store) book, 1 author's original book.</summary>
        public int BookType { get; set; }
        public string Description { get; set; }
        public string UpdateTime { get; set; }
        public int ClickCount { get; set; }
        public int RecommandCount { get; set; }
        public int CollectCount { get; set; }
        public List<StoreChapter> Chapters { get; set; } = new List<StoreChapter>();

        [JsonIgnore] public string Key => RpId + "_" + BookId;
        [JsonIgnore] public byte[] Cover { get; set; }

        public StoreChapter Chapter(long chapterId)
        {
            return Chapters.FirstOrDefault(c => c.ChapterId == chapterId);
        }
    }

    internal sealed class StoreChapter
    {
        public int ChapterId { get; set; }
        public string Name { get; set; }
        /// <summary>0 for a free chapter; a paid (VIP) chapter's price otherwise.</summary>
        public int Price { get; set; }
        public string Text { get; set; }

        [JsonIgnore] public bool IsFree => Price <= 0;
        /// <summary>The paid chapter's random decrypt key (null for a free one), made at start.</summary>
        [JsonIgnore] public string DecryptKey { get; set; }
        /// <summary>The chapter package served under /files/.</summary>
        [JsonIgnore] public byte[] File { get; set; }
        [JsonIgnore] public string Sha1 { get; set; }
    }

    internal sealed class StoreComment
    {
        public int RpId { get; set; }
        public int BookId { get; set; }
        public int Type { get; set; }
        public string PosterId { get; set; }
        public string PosterName { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public int Rate { get; set; }
        public string PostTime { get; set; }
    }
}
