/*
 * Requests one page of a book's chapter list, selected by PageIndex and PageSize. Execute reads
 * the public properties when it runs, so values set after construction take effect. A successful
 * response's "data.entry" array becomes Chapter objects, paired with BookId in a RequestResult. On
 * failure Args.Result stays null from ConstructArgs.
 */
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.ThreadPool;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.ApiTask
{
    public sealed class RequestResult
    {
        public int bookId;
        public ICollection<Chapter> chapterList;
    }
    public sealed class RequestBookChaptersByPageNo : Work
    {
        public int RpId { get; set; }

        public int BookId { get; set; }

        public int PageIndex { get; set; }

        public int PageSize { get; set; }

        private bool isCompressed { get; set; }

        public RequestBookChaptersByPageNo(int rd, int bd, int pageIndex, int pageSize)
        {
            RpId = rd;
            BookId = bd;
            PageIndex = pageIndex;
            PageSize = pageSize;
            isCompressed = true;
            ConstructArgs();
        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }

        public async override Task Execute()
        {
            HttpRes resp = await ApiPool.Instance.BookGetChapterListByPageNo(RpId, BookId, PageIndex, PageSize);
            if (resp.IsOk)
            {
                // Unlike RequestBookChapter, the entries are read straight from the response, with
                // no base64 or zlib decoding step.
                ICollection<Chapter> chapters = resp.ToArray<Chapter>("data.entry");
                RequestResult resualt = new RequestResult();
                resualt.bookId = BookId;
                resualt.chapterList = chapters;
                Args.Result = resualt;
            }
        }
    }
}
