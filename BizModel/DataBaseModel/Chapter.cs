using Com.ZalnoVel.Common.Attributes;

namespace Com.ZalnoVel.Model.DataBaseModel
{
    /// <summary>
    /// A chapter of a book and where its package is ("sys" holds the reserved books' chapters).
    /// </summary>
    [DB("biz")]
    [DB("sys")]
    [Table("chapter", "c")]
    public class Chapter : ModelBase
    {
        [Column("i_chapterid", typeof(int))]
        public int ChapterID { get; set; }

        [Column("i_rpid", typeof(int))]
        public int RpID { get; set; }

        [Column("i_bookid", typeof(int))]
        public int BookId { get; set; }

        [Column("b_free", typeof(bool))]
        public bool IsFree { get; set; }

        [Column("b_vip", typeof(bool))]
        public bool IsVip { get; set; }

        /// <summary>1 = downloaded, otherwise 0.</summary>
        [Column("i_download_status", typeof(int))]
        public int DownloadStatus { get; set; }

        [Column("s_decrypt_key", typeof(string))]
        public string DecryptKey { get; set; }

        [Column("s_sha1_key", typeof(string))]
        public string Sha1Key { get; set; }

        [Column("s_down_url", typeof(string))]
        public string DownURL { get; set; }

        /// <summary>Package path relative to GlobleData.SNBStorageFolder ("rpid_bookid\chapterid.snb").</summary>
        [Column("s_snb_path", typeof(string))]
        public string SNBPath { get; set; }

        /// <summary>From the store; locally kept in UserChapter (not a column).</summary>
        public bool IsOrdered { get; set; }

        /// <summary>Copied from UserChapter (not a column).</summary>
        public int ReadProgress { get; set; }
    }
}
