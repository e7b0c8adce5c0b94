using System.Collections.Generic;

namespace Com.ZalnoVel.Model.Persistent
{
    /// <summary>A store category (CategoryGetList); no field is read by the library.</summary>
    public class Category
    {
    }

    /// <summary>A sub-category of a CategoryWithNTopItem.</summary>
    public class Subcategories
    {
    }

    /// <summary>A top list (ToplistGetTopList); no field is read by the library.</summary>
    public class Toplist
    {
    }

    /// <summary>A store tip (TipsGetList); no field is read by the library.</summary>
    public class Activity
    {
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
