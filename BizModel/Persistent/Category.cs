using System.Collections.Generic;

namespace Com.ZalnoVel.Model.Persistent
{
    /// <summary>A store category (CategoryGetList).</summary>
    public class Category
    {
        public int CategoryId { get; set; }

        public string CategoryName { get; set; }

        public int BookCount { get; set; }
    }

    /// <summary>A sub-category of a CategoryWithNTopItem.</summary>
    public class Subcategories
    {
    }

    /// <summary>A top list (ToplistGetTopList).</summary>
    public class Toplist
    {
        public string ToplistId { get; set; }

        public string ToplistName { get; set; }

        public int BookCount { get; set; }
    }

    /// <summary>A store tip (TipsGetList), pointing at a book.</summary>
    public class Activity
    {
        public int TipId { get; set; }

        public string Title { get; set; }

        public string Content { get; set; }

        public int RpID { get; set; }

        public int BookId { get; set; }
    }

    /// <summary>
    /// A category with its first books and sub-categories; the client fills all but CategoryName.
    /// </summary>
    public class CategoryWithNTopItem
    {
        public string CategoryName { get; set; }

        public ICollection<BookInList> Books { get; set; }

        public ICollection<Subcategories> Subcates { get; set; }

        public string ImageUrl { get; set; }

        public string TB1 { get; set; }

        public string TB2 { get; set; }
    }

    /// <summary>
    /// A top list with its first books; the client fills all but ToplistName.
    /// </summary>
    public class ToplistWithNTopItem
    {
        public string ToplistName { get; set; }

        public ICollection<BookInList> Books { get; set; }

        public string ImageUrl { get; set; }

        public string TB1 { get; set; }

        public string TB2 { get; set; }
    }
}
