using System.Collections.ObjectModel;

namespace Com.ZalnoVel.Model.Persistent
{
    /// <summary>A book's rating (CommentGetBookRateInfo); no field is read by the library.</summary>
    public class BookRate
    {
    }

    /// <summary>A comment on a book; no field is read by the library.</summary>
    public class Comment
    {
    }

    /// <summary>
    /// One page of a book's comments, built by the client.
    /// </summary>
    public class CommentListInBook
    {
        public int TotalCount { get; set; }

        public ObservableCollection<Comment> Comments { get; set; }
    }
}
