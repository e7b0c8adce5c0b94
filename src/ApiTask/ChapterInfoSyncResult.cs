/*
 * Carries the outcome of syncing one book's chapter information: the RpID and book id it belongs
 * to, whether it succeeded, and the remote, local and readable chapter counts.
 */
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class ChapterInfoSyncResult
    {
        public int RpID { get; set; }
        public int BookId { get; set; }

        public bool IsSuccess { get; set; }
        public int ChapterCount { get; set; }
        public int LocalChapterCount { get; set; }
        public int TotalReadableChapterCount { get; set; }
    }
}
