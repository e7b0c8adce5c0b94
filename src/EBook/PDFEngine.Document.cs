using System;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Windows.UI.Xaml.Media.Imaging;

namespace Com.ZalnoVel.Service.EBook
{
	/// <summary>
	/// The document part of PDFEngine, read with PdfPig. Pages are numbered from 0.
	/// </summary>
	public partial class PDFEngine
	{
		private PdfDocument document;

		public PDFEngine(string filename)
		{
			document = PdfDocument.Open(filename);
			this.filename = filename;
			pageCount = GetPageCount();
			loaded = true;
		}

		private int GetPageCount() { return document.NumberOfPages; }

		public override string ExtractPageText(int pageNo)
		{
			Page page = document.GetPage(pageNo + 1);
			return string.Join(" ", page.GetWords().Select(w => w.Text));
		}

		/// <summary>
		/// The renderer is not rebuilt: the bitmap only carries the size of the page (or of pageRect)
		/// at this zoom and rotation.
		/// </summary>
		public override RenderedBitmap RenderBitmap(int pageNo, float zoom, int rotation, Rect<double> pageRect = null)
		{
			Page page = document.GetPage(pageNo + 1);
			double width = pageRect == null ? page.Width : pageRect.iX2 - pageRect.iX1;
			double height = pageRect == null ? page.Height : pageRect.iY2 - pageRect.iY1;
			if (rotation % 180 != 0)
			{
				double w = width; width = height; height = w;
			}
			SizeI size = new SizeI { iWidth = (int)Math.Round(width * zoom), iHeight = (int)Math.Round(height * zoom) };
			return new RenderedBitmap { Size = size, ImageData = new BitmapImage { PixelWidth = size.iWidth, PixelHeight = size.iHeight } };
		}
	}
}
