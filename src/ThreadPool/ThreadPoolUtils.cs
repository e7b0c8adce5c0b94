/*
 * Routes batches of Work items to a fixed set of static work factories, one per kind of job, such
 * as fetching lists, covers, books, chapters, payment and shelf tasks. Each public method checks
 * its input for emptiness and then hands the items to its factory through either Add or Insert;
 * the factory, built with its own parallel-task count, does the scheduling. Two factories are
 * shared by two entry points each: book jobs from SyncBook and DownloadBook, and chapter jobs from
 * SyncChapter and DownloadChapter, draw on the same capacity. The fields are created once, when
 * the class is first used, and hold no other state.
 */
using System.Collections.Generic;
using System.Linq;

namespace Com.ZalnoVel.Service.ThreadPool
{
    public static class ThreadPoolUtils
    {
        /// <summary>
        /// Each factory is a separate instance, so work queued in one category never takes slots
        /// from another. The constructor argument is the parellelTasks value handed to the base
        /// factory, and it is three for most categories.
        /// </summary>
        private static readonly WorkFacotry<Work> reservedBook = new WorkFacotry<Work>(3);

        private static readonly WorkFacotry<Work> common = new WorkFacotry<Work>(3);
        private static readonly WorkFacotry<Work> cover = new WorkFacotry<Work>(3);
        private static readonly WorkFacotry<Work> fetchtoplist = new WorkFacotry<Work>(3);
        private static readonly WorkFacotry<Work> fetchactivity = new WorkFacotry<Work>(3);
        private static readonly WorkFacotry<Work> fetchnewbooks = new WorkFacotry<Work>(3);
        private static readonly WorkFacotry<Work> fetchcategory = new WorkFacotry<Work>(3);
        private static readonly WorkFacotry<Work> fetchbooklist = new WorkFacotry<Work>(3);
        private static readonly WorkFacotry<Work> deleteBook = new WorkFacotry<Work>(3);
        /// <summary>
        /// SyncBook (through Add) and DownloadBook (through Insert) share this factory, so both
        /// kinds of book work compete for the same six slots.
        /// </summary>
        private static readonly WorkFacotry<Work> book = new WorkFacotry<Work>(6);
        /// <summary>
        /// This is the only factory built on the collection variant. It takes CollectionWorkWrapper
        /// items instead of plain Work, and its Add and Insert on an enumerable return
        /// ICollection&lt;IFuture&gt;, which the array overloads of SyncChapter and DownloadChapter
        /// pass back to callers. Those two methods share its fifty slots.
        /// </summary>
        private static readonly CollectionWorkFactory<Work> chapter = new CollectionWorkFactory<Work>(50);

        private static readonly WorkFacotry<Work> pay = new WorkFacotry<Work>(3);
        private static readonly WorkFacotry<Work> payiedDownload = new WorkFacotry<Work>(3);
        /// <summary>
        /// Detail downloads and mergeShelf get the larger parellelTasks value of ten, against three
        /// for most queues.
        /// </summary>
        private static readonly WorkFacotry<Work> detailDownload = new WorkFacotry<Work>(10);

        private static readonly WorkFacotry<Work> shelf = new WorkFacotry<Work>(3);
        private static readonly WorkFacotry<Work> shelfDownload = new WorkFacotry<Work>(3);
        private static readonly WorkFacotry<Work> mergeShelf = new WorkFacotry<Work>(10);
        private static readonly WorkFacotry<Work> collateShelf = new WorkFacotry<Work>(3);

        /// <summary>
        /// This has the smallest parellelTasks value of any factory, two.
        /// </summary>
        private static readonly WorkFacotry<Work> loadBooks = new WorkFacotry<Work>(2);

        /// <summary>
        /// The ICollection overloads treat null and empty alike: both return without touching the
        /// factory. Every paired method below follows this same pattern.
        /// </summary>
        public static void ReservedBook(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            reservedBook.Add(tasks);
        }

        /// <summary>
        /// The array overloads check only Length, so they need a non-null array. An empty call such
        /// as ReservedBook() returns early and queues nothing.
        /// </summary>
        public static void ReservedBook(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            // AsEnumerable hands the array to the factory typed as IEnumerable<Work>.
            reservedBook.Add(tasks.AsEnumerable());
        }

        public static void FetchToplist(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            fetchtoplist.Add(tasks);
        }

        public static void FetchToplist(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            fetchtoplist.Add(tasks.AsEnumerable());
        }

        public static void FetchActivity(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            fetchactivity.Add(tasks);
        }

        public static void FetchActivity(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            fetchactivity.Add(tasks.AsEnumerable());
        }

        public static void FetchNewbooks(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            fetchnewbooks.Add(tasks);
        }

        public static void FetchNewbooks(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            fetchnewbooks.Add(tasks.AsEnumerable());
        }

        public static void FetchCategory(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            fetchcategory.Add(tasks);
        }

        public static void FetchCategory(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            fetchcategory.Add(tasks.AsEnumerable());
        }

        public static void FetchBooklist(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            fetchbooklist.Add(tasks);
        }

        public static void FetchBooklist(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            fetchbooklist.Add(tasks.AsEnumerable());
        }

        public static void Common(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            common.Add(tasks);
        }

        public static void Common(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            common.Add(tasks.AsEnumerable());
        }

        public static void Cover(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            cover.Add(tasks);
        }

        public static void Cover(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            cover.Add(tasks.AsEnumerable());
        }

        /// <summary>
        /// SyncBook and DownloadBook differ only in the factory call they make: Add here, Insert
        /// there, on the same book factory.
        /// </summary>
        public static void SyncBook(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            book.Add(tasks);
        }

        public static void SyncBook(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            book.Add(tasks.AsEnumerable());
        }

        /// <summary>
        /// This form discards whatever chapter.Add returns. Callers that need the futures must use
        /// the array overload.
        /// </summary>
        public static void SyncChapter(ICollection<CollectionWorkWrapper> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            chapter.Add(tasks);
        }

        public static ICollection<IFuture> SyncChapter(params CollectionWorkWrapper[] tasks)
        {
            if (tasks.Length == 0)
            {
                // An empty call returns a fresh empty list rather than null, so callers can
                // iterate the result without a null check.
                return new List<IFuture>();
            }

            return chapter.Add(tasks.AsEnumerable());
        }

        public static void DownloadBook(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            book.Insert(tasks);
        }

        public static void DownloadBook(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            book.Insert(tasks.AsEnumerable());
        }

        /// <summary>
        /// From here on, the methods queue through Insert rather than Add, each on its own factory
        /// except DownloadChapter, which shares chapter with SyncChapter.
        /// </summary>
        public static void PayBook(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            pay.Insert(tasks);
        }

        public static void PayBook(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            pay.Insert(tasks.AsEnumerable());
        }

        public static void DownloadChapter(ICollection<CollectionWorkWrapper> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            chapter.Insert(tasks);
        }

        /// <summary>
        /// This follows the same rule as SyncChapter: empty input yields an empty list, and
        /// otherwise the futures come from chapter.Insert.
        /// </summary>
        public static ICollection<IFuture> DownloadChapter(params CollectionWorkWrapper[] tasks)
        {
            if (tasks.Length == 0)
            {
                return new List<IFuture>();
            }

            return chapter.Insert(tasks.AsEnumerable());
        }

        public static void DownloadPayiedChapter(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            payiedDownload.Insert(tasks);
        }

        public static void DownloadPayiedChapter(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            payiedDownload.Insert(tasks.AsEnumerable());
        }

        public static void ShelfWork(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            shelf.Insert(tasks);
        }

        public static void ShelfWork(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            shelf.Insert(tasks.AsEnumerable());
        }

        public static void ShelfDownloadWork(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            shelfDownload.Insert(tasks);
        }

        public static void ShelfDownloadWork(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            shelfDownload.Insert(tasks.AsEnumerable());
        }

        /// <summary>
        /// Merge-shelf work has only a collection form, so single items must be wrapped in a
        /// collection before they are queued.
        /// </summary>
        public static void MergeShelfWork(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            mergeShelf.Insert(tasks);
        }

        /// <summary>
        /// Deletes have only the array form, so a List&lt;Work&gt; has to be turned into an array
        /// before it is passed here.
        /// </summary>
        public static void DeleteBook(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            deleteBook.Insert(tasks.AsEnumerable());
        }

        public static void DetailDownload(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            detailDownload.Insert(tasks);
        }

        public static void DetailDownload(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            detailDownload.Insert(tasks.AsEnumerable());
        }

        public static void CollateShelf(ICollection<Work> tasks)
        {
            if (tasks == null || tasks.Count == 0)
            {
                return;
            }

            collateShelf.Insert(tasks);
        }

        public static void CollateShelf(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            collateShelf.Insert(tasks.AsEnumerable());
        }

        /// <summary>
        /// LoadBooks queues through Add on the two-slot factory and, like DeleteBook, accepts only
        /// the array form.
        /// </summary>
        public static void LoadBooks(params Work[] tasks)
        {
            if (tasks.Length == 0)
            {
                return;
            }

            loadBooks.Add(tasks.AsEnumerable());
        }
    }
}
