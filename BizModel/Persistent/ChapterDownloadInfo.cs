using System;

namespace Com.ZalnoVel.Model.Persistent
{
    /// <summary>
    /// Where a chapter's package is and its keys. Equal when all four fields are; a null text
    /// equals an empty one, as the database stores null text as "".
    /// </summary>
    public class ChapterDownloadInfo
    {
        public int ChapterId { get; set; }

        public string DownURL { get; set; }

        public string DecryptKey { get; set; }

        public string Sha1Key { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as ChapterDownloadInfo;
            return other != null && ChapterId == other.ChapterId
                && (DownURL ?? "") == (other.DownURL ?? "")
                && (DecryptKey ?? "") == (other.DecryptKey ?? "")
                && (Sha1Key ?? "") == (other.Sha1Key ?? "");
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(ChapterId, DownURL ?? "", DecryptKey ?? "", Sha1Key ?? "");
        }
    }
}
