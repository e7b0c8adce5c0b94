/*
 * Declares what a document engine provides: a rendered bitmap of a page at a given zoom and
 * rotation with an optional page region, the page's text, the page count and the file name. It
 * also defines the plain value types that these calls return.
 */
using Windows.UI.Xaml.Media.Imaging;

namespace Com.ZalnoVel.Service.EBook
{
	public abstract class BaseEngine
	{
		public abstract RenderedBitmap RenderBitmap(int pageNo, float zoom, int rotation, Rect<double> pageRect = null);

		public abstract string ExtractPageText(int pageNo);

		public abstract int PageCount();

		public abstract string FileName();
	}

	public class SizeI
	{
		public int iWidth { get; set; }

		public int iHeight { get; set; }
	}

	public class Rect<T>
	{
		public T iX1 { get; set; }

		public T iY1 { get; set; }

		public T iX2 { get; set; }

		public T iY2 { get; set; }
	}

	public class RenderedBitmap
	{
		public BitmapImage ImageData { get; set; }
		public SizeI Size { get; set; }
		public bool IsOutOfDate { get; set; }

	}
}
