namespace Com.ZalnoVel.Service.ApiTask
{
    /// <summary>
    /// 章节信息同步后的结果
    /// </summary>
    public class ChapterInfoSyncResult
    {
        public int RpID { get; set; }

        public int BookId { get; set; }

        public int ChapterCount { get; set; }

        /// <summary>
        /// This holds the local chapter count as reported to OnBookChapterInfoSyncEnded.
        /// </summary>
        public int LocalChapterCount { get; set; }

        public bool IsSuccess { get; set; }
    }
}
