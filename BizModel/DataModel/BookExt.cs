using Com.ZalnoVel.Model.DataBaseModel;

namespace Com.ZalnoVel.Model.DataModel
{
    /// <summary>
    /// A shelf book: its Book row and the user's UserBook row (either may be null).
    /// </summary>
    public class BookExt
    {
        public BookExt(Book book)
        {
            Book = book;
            if (book != null)
            {
                RpID = book.RpID;
                BookId = book.BookId;
            }
        }

        public Book Book { get; private set; }

        public UserBook UserBook { get; private set; }

        public int RpID { get; private set; }

        public int BookId { get; private set; }

        /// <summary>Attaches the user's reading data; the ids come from it when there is no Book.</summary>
        public void Update(UserBook userBook)
        {
            UserBook = userBook;
            if (Book == null && userBook != null)
            {
                RpID = userBook.RpID;
                BookId = userBook.BookId;
            }
        }
    }
}
