/*
 * Maps the "userbook" table in the "biz" database. Each row is one user's shelf entry for a book,
 * matched to its Book by RpID and BookId. BookExt.Update attaches it to a shelf book, and
 * BookData.Update copies the last-read chapter and progress, the unread and readable chapter
 * counts and the last read time.
 */
using System;
using Com.ZalnoVel.Common.Attributes;

namespace Com.ZalnoVel.Model.DataBaseModel
{
    /// <summary>
    /// A book on one user's shelf, with that user's reading data.
    /// </summary>
    [DB("biz")]
    [Table("userbook", "ub")]
    public class UserBook : ModelBase
    {
        [Column("s_user_id", typeof(string))]
        public string UserId { get; set; }

        [Column("s_sdid", typeof(string))]
        public string Sdid { get; set; }

        [Column("i_rpid", typeof(int))]
        public int RpID { get; set; }

        [Column("i_bookid", typeof(int))]
        public int BookId { get; set; }

        [Column("b_is_deleted", typeof(bool))]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Unlike Book's text times, this is a DATE_TIME column. BookData shows it as
        /// LastOperateTime.
        /// </summary>
        [Column("d_last_read_time", typeof(DateTime))]
        public DateTime LastReadTime { get; set; }

        [Column("i_last_read_chapterid", typeof(int))]
        public int LastReadChapterID { get; set; }

        /// <summary>
        /// BookData reads this as LastReadLocation.
        /// </summary>
        [Column("i_last_chapter_read_progress", typeof(int))]
        public int LastChapterReadProgress { get; set; }

        [Column("i_unread_chapter_count", typeof(int))]
        public int UnreadChapterCount { get; set; }

        [Column("b_readed", typeof(bool))]
        public bool IsReaded { get; set; }

        [Column("i_total_readable_chapter_count", typeof(int))]
        public int TotalReadableChapterCount { get; set; }

        [Column("i_downloaded_readable_chapter_count", typeof(int))]
        public int DownloadedReadableChapterCount { get; set; }
    }
}
