/*
 * Maps the "userchapter" table in the "biz" database. Each row holds one device's (Sdid) order
 * state, decrypt key and read progress for a chapter, keyed by RpID, BookId and ChapterID.
 * Chapter's IsOrdered and ReadProgress are not columns and are kept here instead.
 */
using Com.ZalnoVel.Common.Attributes;

namespace Com.ZalnoVel.Model.DataBaseModel
{
    /// <summary>
    /// A paid chapter's order state and decrypt key on one device (sdid).
    /// </summary>
    [DB("biz")]
    [Table("userchapter", "uc")]
    public class UserChapter : ModelBase
    {
        [Column("s_sdid", typeof(string))]
        public string Sdid { get; set; }

        [Column("i_rpid", typeof(int))]
        public int RpID { get; set; }

        [Column("i_bookid", typeof(int))]
        public int BookId { get; set; }

        [Column("i_chapterid", typeof(int))]
        public int ChapterID { get; set; }

        [Column("b_ordered", typeof(bool))]
        public bool IsOrdered { get; set; }

        [Column("s_decrypt_key", typeof(string))]
        public string DecryptKey { get; set; }

        [Column("i_read_progress", typeof(int))]
        public int ReadProgress { get; set; }
    }
}
