using System;
using System.ComponentModel;
using System.IO;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.DataBaseModel;
using Windows.UI.Xaml.Media.Imaging;

namespace Com.ZalnoVel.Model.DataModel
{
    public enum BookState
    {
        NormalRead,
        HasNewChapter
    }

    /// <summary>
    /// A book as the shelf shows it. Setters do not notify: callers call Notify(name) after a change.
    /// </summary>
    public class BookData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public int RpID { get; set; }

        public int BookId { get; set; }

        public string BookName { get; set; }

        public int LastReadChapterID { get; set; }

        public int LastReadLocation { get; set; }

        public int ChapterCount { get; set; }

        public int LocalChapterCount { get; set; }

        public int TotalReadableChapterCount { get; set; }

        public int UnReadChapterCount { get; set; }

        /// <summary>The unread chapters while the book has news, else 0.</summary>
        public int NewChapterCount
        {
            get { return BookState == BookState.HasNewChapter ? UnReadChapterCount : 0; }
        }

        public int DownloadPercent { get; set; }

        public BookState BookState { get; set; }

        /// <summary>Cover file name relative to GlobleData.CoverStorageFolder.</summary>
        public string CoverLocalPath { get; set; }

        /// <summary>Set by LoadCover; null while the cover file is missing.</summary>
        public BitmapImage Cover { get; set; }

        /// <summary>When the user last read the book.</summary>
        public DateTime LastOperateTime { get; set; }

        public void Notify(string name)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>Takes the book's fields; a null book changes nothing.</summary>
        public void Update(Book book)
        {
            if (book == null)
            {
                return;
            }
            RpID = book.RpID;
            BookId = book.BookId;
            BookName = book.Name;
            CoverLocalPath = book.CoverImageLocalURL;
            ChapterCount = book.ChapterCount;
            LocalChapterCount = book.LocalChapterCount;
            // DBService.UpdateBookLastUpdateTime copies the shelf time into the local time once seen.
            BookState = (book.LocalUpdateTime ?? "") != (book.ShelfUpdateTime ?? "") ? BookState.HasNewChapter : BookState.NormalRead;
        }

        /// <summary>Takes the book and its user's reading data, then notifies every property.</summary>
        public void Update(BookExt book)
        {
            Update(book.Book);
            RpID = book.RpID;
            BookId = book.BookId;
            UserBook ub = book.UserBook;
            if (ub != null)
            {
                LastReadChapterID = ub.LastReadChapterID;
                LastReadLocation = ub.LastChapterReadProgress;
                UnReadChapterCount = ub.UnreadChapterCount;
                TotalReadableChapterCount = ub.TotalReadableChapterCount;
                LastOperateTime = ub.LastReadTime;
            }
            Notify(string.Empty);
        }

        /// <summary>Loads Cover from the cover folder when the file exists.</summary>
        public void LoadCover()
        {
            if (GlobleData.CoverStorageFolder == null || string.IsNullOrEmpty(CoverLocalPath))
            {
                return;
            }
            string path = Path.Combine(GlobleData.CoverStorageFolder.Path, CoverLocalPath.Replace('\\', Path.DirectorySeparatorChar));
            if (File.Exists(path))
            {
                Cover = new BitmapImage(new Uri(path));
                Notify("Cover");
            }
        }
    }
}
