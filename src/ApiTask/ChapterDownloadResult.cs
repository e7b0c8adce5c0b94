/*
 * Holds one finished chapter download together with its book's progress counts; StateManager fills
 * it in and passes it as the result of its chapter-download event.
 */
namespace Com.ZalnoVel.Service.ApiTask
{
    /// <summary>
    /// 章节下载类型
    /// </summary>
    public enum ChapterDownloadType
    {
        Ordered,
        Demand,
    }

    /// <summary>
    /// 下载章节成功后相关的数据
    /// </summary>
    public class ChapterDownloadResult
    {
        public int RpID { get; set; }

        public int BookId { get; set; }

        public int ChapterID { get; set; }

        public int ChapterCount { get; set; }

        public int LocalChapterCount { get; set; }

        /// <summary>
        /// Successes plus failures so far: for example, 8 local and 2 failed give 10.
        /// </summary>
        public int ChapterCountHasTried { get; set; }

        public bool IsSuccess { get; set; }
    }
}
