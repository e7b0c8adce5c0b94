namespace Com.ZalnoVel.Model.Persistent
{
    /// <summary>
    /// A book in a store list (category, top list, newest, search). ImageUrl and TB1-TB3 are the
    /// display fields the client fills.
    /// </summary>
    public class BookItem
    {
        public int RpID { get; set; }

        public int BookId { get; set; }

        public string Name { get; set; }

        public string AuthorName { get; set; }

        public string CoverImageURL { get; set; }

        /// <summary>0 = finished, 1 = in progress.</summary>
        public int BookStatus { get; set; }

        public string ClcategoryName { get; set; }

        public string ImageUrl { get; set; }

        public string TB1 { get; set; }

        public string TB2 { get; set; }

        public string TB3 { get; set; }
    }

    /// <summary>
    /// A book inside a category or top list with its first books.
    /// </summary>
    public class BookInList
    {
        public int RpID { get; set; }

        public int BookId { get; set; }

        public string BookName { get; set; }
    }
}
