using System.Collections.Generic;

namespace Com.ZalnoVel.Model.DataModel
{
    /// <summary>
    /// The shelf that LoadBooks fills, keyed "RpID_BookId".
    /// </summary>
    public class NewShelfViewModel
    {
        public NewShelfViewModel()
        {
            UserBookDict = new Dictionary<string, BookData>();
        }

        public Dictionary<string, BookData> UserBookDict { get; private set; }

        /// <summary>Adds the book unless its key is there already.</summary>
        public void AddBook2Cache(BookData book)
        {
            string key = book.RpID + "_" + book.BookId;
            if (!UserBookDict.ContainsKey(key))
            {
                UserBookDict.Add(key, book);
            }
        }
    }
}
