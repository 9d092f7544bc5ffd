// Stand-in for WPF's images (PresentationCore): a BitmapImage reads its file when initialization
// ends, as WPF's OnLoad cache option does, and knows its pixel size.
using System.ComponentModel;
using System.IO;

namespace System.Windows.Media
{
    public abstract class ImageSource : Freezable
    {
        // Mono's Freezable leaves Freeze unimplemented, so an image answers that it cannot be frozen.
        protected override bool FreezeCore(bool isChecking) => false;
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption { Default = 0, OnLoad = 1 }

    public abstract class BitmapSource : ImageSource
    {
        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }
    }

    public class BitmapImage : BitmapSource, ISupportInitialize
    {
        private bool initializing;
        public BitmapImage() { }
        public Uri UriSource { get; set; }
        public BitmapCacheOption CacheOption { get; set; }

        public void BeginInit()
        {
            if (initializing) throw new InvalidOperationException("BeginInit was already called.");
            initializing = true;
        }

        public void EndInit()
        {
            if (!initializing) throw new InvalidOperationException("BeginInit must be called first.");
            initializing = false;
            if (UriSource == null) throw new InvalidOperationException("A UriSource is required.");
            if (!UriSource.IsAbsoluteUri || !UriSource.IsFile) throw new NotSupportedException("The stand-in reads only absolute file URIs.");
            using (FileStream stream = new FileStream(UriSource.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (System.Drawing.Image image = System.Drawing.Image.FromStream(stream))
            {
                PixelWidth = image.Width;
                PixelHeight = image.Height;
            }
        }

        protected override Freezable CreateInstanceCore() => new BitmapImage();
    }
}
