using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;

namespace SelfUI.BaseFactories
{
    /// <summary>
    /// WPF ve GDI+ görüntüleri arasında dönüşümler.
    /// </summary>
    public static class FileBase
    {
        /// <summary>
        /// WPF BitmapSource'u PNG üzerinden GDI+ Bitmap'e çevirir.
        /// </summary>
        public static Bitmap BitmapFromSource(BitmapSource source)
        {
            using (var stream = new MemoryStream())
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                encoder.Save(stream);
                using (var image = new Bitmap(stream))
                {
                    return new Bitmap(image);
                }
            }
        }
    }
}
