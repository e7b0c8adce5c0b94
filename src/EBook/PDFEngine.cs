/*
 * Answers FileName and PageCount for PDFs. PageCount returns the cached count once loaded is set
 * and otherwise calls GetPageCount.
 */
using System.Collections.Concurrent;
using Windows.Storage.Streams;
using Windows.UI.Xaml.Media.Imaging;

namespace Com.ZalnoVel.Service.EBook
{
	public partial class PDFEngine : BaseEngine
	{
		private string filename;
		private bool loaded;
		private int pageCount;

		public override string FileName() { return filename; }

		public override int PageCount()
		{
			if (loaded) return pageCount;
			return GetPageCount();
		}

	}

	public class PDFPage
	{
		public RenderedBitmap Image { get; set; }
		public int PageIndex { get; set; }
	}
}
