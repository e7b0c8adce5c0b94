// Stand-in for the Windows Runtime's Windows.UI.Xaml.Media.Imaging.BitmapImage (host stand-in, not the real API):
// it holds its source and pixel size and renders nothing.
using System;

namespace Windows.UI.Xaml.Media.Imaging
{
    public sealed class BitmapImage
    {
        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; set; }

        public int PixelWidth { get; set; }

        public int PixelHeight { get; set; }
    }
}
