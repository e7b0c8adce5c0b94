/*
 * Maps one row of the "book" table, which both the "biz" and "sys" databases hold, to a model
 * whose properties each name their column and SqlType through ColumnAttribute, with the primary
 * key Id inherited from ModelBase. BookData.Update reads the name, cover file, chapter counts and
 * the two update times to build a shelf entry, and BookExt pairs a Book with the user's UserBook
 * row.
 */
using Com.ZalnoVel.Common.Attributes;

namespace Com.ZalnoVel.Model.DataBaseModel
{
    /// <summary>
    /// A book's store information, shared by all users ("sys" holds the reserved books).
    /// </summary>
    [DB("biz")]
    [DB("sys")]
    [Table("book", "b")]
    public class Book : ModelBase
    {
        /// <summary>
        /// RpID and BookId together identify a book, as in BookExt, UserBook, Chapter and the shelf
        /// key "RpID_BookId".
        /// </summary>
        [Column("i_rpid", typeof(int))]
        public int RpID { get; set; }

        [Column("i_bookid", typeof(int))]
        public int BookId { get; set; }

        /// <summary>
        /// BookData.Update copies this into BookData.BookName.
        /// </summary>
        [Column("s_name", typeof(string))]
        public string Name { get; set; }

        [Column("i_author_id", typeof(int))]
        public int AuthorID { get; set; }

        [Column("s_author_name", typeof(string))]
        public string AuthorName { get; set; }

        [Column("s_cover_image_url", typeof(string))]
        public string CoverImageURL { get; set; }

        /// <summary>Cover file name relative to GlobleData.CoverStorageFolder (local).</summary>
        [Column("s_cover_image_local_url", typeof(string))]
        public string CoverImageLocalURL { get; set; }

        [Column("s_description", typeof(string))]
        public string Description { get; set; }

        [Column("i_status", typeof(int))]
        public int Status { get; set; }

        [Column("i_category_id", typeof(int))]
        public int CategoryID { get; set; }

        [Column("s_category_name", typeof(string))]
        public string CategoryName { get; set; }

        [Column("i_book_type", typeof(int))]
        public int BookType { get; set; }

        /// <summary>0 = text.</summary>
        [Column("i_book_format", typeof(int))]
        public int BookFormat { get; set; }

        /// <summary>-1 = banned.</summary>
        [Column("i_audit_status", typeof(int))]
        public int AuditStatus { get; set; }

        /// <summary>
        /// Declared as text, not DATE_TIME. BookData compares it with LocalUpdateTime as plain
        /// strings and treats null as empty, so null against "" counts as equal and shows no news.
        /// </summary>
        [Column("s_shelf_update_time", typeof(string))]
        public string ShelfUpdateTime { get; set; }

        /// <summary>The ShelfUpdateTime last seen locally; differing means the book has news.</summary>
        [Column("s_local_update_time", typeof(string))]
        public string LocalUpdateTime { get; set; }

        [Column("i_billing_type", typeof(int))]
        public int BillingType { get; set; }

        [Column("i_price", typeof(int))]
        public int Price { get; set; }

        [Column("i_unit_price", typeof(int))]
        public int UnitPrice { get; set; }

        [Column("i_recommand_count", typeof(int))]
        public int RecommandCount { get; set; }

        [Column("i_click_count", typeof(int))]
        public int ClickCount { get; set; }

        [Column("i_collect_count", typeof(int))]
        public int CollectCount { get; set; }

        [Column("i_word_count", typeof(int))]
        public int WordCount { get; set; }

        /// <summary>
        /// BookData.Update copies both ChapterCount and LocalChapterCount without changing them.
        /// </summary>
        [Column("i_chapter_count", typeof(int))]
        public int ChapterCount { get; set; }

        [Column("i_last_update_chapterid", typeof(int))]
        public int LastUpdateChapterID { get; set; }

        [Column("s_last_update_chapter_name", typeof(string))]
        public string LastUpdateChapterName { get; set; }

        /// <summary>
        /// A text column like ShelfUpdateTime, so it holds whatever text it is given rather than a
        /// DateTime.
        /// </summary>
        [Column("s_last_update_chapter_time", typeof(string))]
        public string LastUpdateChapterTime { get; set; }

        /// <summary>
        /// Chapter has its own b_vip column for each chapter.
        /// </summary>
        [Column("b_vip", typeof(bool))]
        public bool IsVip { get; set; }

        [Column("b_deleted", typeof(bool))]
        public bool IsDeleted { get; set; }

        [Column("b_reserved", typeof(bool))]
        public bool IsReserved { get; set; }

        [Column("b_chapter_info_exists", typeof(bool))]
        public bool IsChapterInfoExists { get; set; }

        [Column("i_local_chapter_count", typeof(int))]
        public int LocalChapterCount { get; set; }
    }
}
