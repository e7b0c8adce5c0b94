using System.Collections.ObjectModel;

namespace Com.ZalnoVel.Model.Persistent
{
    /// <summary>A book's rating (CommentGetBookRateInfo).</summary>
    public class BookRate
    {
        public int RpID { get; set; }

        public int BookId { get; set; }

        public int CommentCount { get; set; }

        public int RateCount { get; set; }

        public double AverageRate { get; set; }
    }

    /// <summary>A comment on a book (CommentGetListByBook).</summary>
    public class Comment
    {
        public string PosterId { get; set; }

        public string PosterName { get; set; }

        public string Title { get; set; }

        public string Content { get; set; }

        public int Rate { get; set; }

        public string PostTime { get; set; }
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
