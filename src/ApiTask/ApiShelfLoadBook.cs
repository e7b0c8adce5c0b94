/*
 * Builds a shelf view model for one user from the local database. Execute reads the user's
 * extended book records and wraps each book not yet in the model in a BookData with its cover
 * loaded. It adds that BookData to the model, then returns the model and UserID together as a
 * LoadBookResult with SUCCESS status.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.DataModel;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Service.Database;
using System.Linq;


namespace Com.ZalnoVel.Service.ApiTask
{
    public class LoadBookResult
    {
        public string UserID { get; set; }

        public NewShelfViewModel Model { get; set; }
    }

    ///<summary>
    /// 从本地加载书架
    ///</summary> 
    public class LoadBooks : ThreadPool.Work
    {
        public LoadBooks(string userId)
        {
            this.UserID = userId;
        }
        protected override async void ConstructArgs()
        {
            this.Args = new ThreadPool.WorkEventArgs();

        }

        public string UserID { get; set; }

        /// <summary>
        /// The model lives on the instance, so running Execute again on the same object adds to the
        /// same model.
        /// </summary>
        NewShelfViewModel _model = new NewShelfViewModel();

        /// <summary>
        /// 加载
        /// </summary>
        public async override Task Execute()
        {
            List<BookExt> books = DBService.UserBooksExt(UserID, true).ToList();

            foreach (var book in books)
            {
                // The key joins RpID and BookId with an underscore; RpID 3 and BookId 105 give
                // "3_105". Books whose key is already in UserBookDict are skipped.
                if (!_model.UserBookDict.ContainsKey(book.RpID + "_" + book.BookId))
                {
                    BookData bookData = new BookData();
                    bookData.Update(book);
                    bookData.LoadCover();
                    _model.AddBook2Cache(bookData);
                }
            }

            this.Args.Result = new LoadBookResult() { UserID = UserID, Model = _model };
            this.Args.Status = ThreadPool.WorkStatus.SUCCESS;
        }
    }
}
