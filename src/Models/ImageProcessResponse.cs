/*
 * Result of one image-processing job: success flag, message and up to three GDI+ bitmaps.
 */
using System.Drawing;

namespace SelfUI.Models
{
    public class ImageProcessResponse
    {
        public bool Success { get; set; }
        public Bitmap Image { get; set; }
        public Bitmap QR { get; set; }
        public Bitmap PrintableImage { get; set; }
        public string Message { get; set; }
    }
}
