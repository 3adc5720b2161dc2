/*
 * Image helpers for a WPF app, built on System.Drawing. One part builds QR codes with QRCoder for
 * a WhatsApp chat link, a domain-relative barcode link and a phone-upload link, each rounded,
 * padded or scaled and returned as a Bitmap or a WPF BitmapImage. The other part works on bitmaps:
 * film grain, centre or offset crops, aspect-preserving scaling, base64 round-trips, and rotating
 * landscape files to portrait. Every method that returns a Bitmap allocates a new one that the
 * caller owns and must dispose. The input bitmaps are left alone, except in AddFilmGrain, which
 * changes its argument in place.
 */
using QRCoder;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows.Media.Imaging;

namespace SelfUI.Handlers
{
    public static partial class ImageHandler
    {
        /// <summary>
        /// Adds random brightness noise to bmp in place. The first three bytes of each pixel get
        /// the same offset, so the noise has no colour tint. Any fourth (alpha) byte is left as it
        /// is. The code assumes at least three bytes per pixel.
        /// </summary>
        [LogAspect]

        public static void AddFilmGrain(Bitmap bmp, int intensity = 12)
        {
            // A new unseeded Random is made on each call, so the grain pattern differs from run to
            // run.
            Random rng = new Random();

            // Locks in the bitmap's own pixel format so that bytesPerPixel below matches the
            // locked buffer. The bits must be unlocked at the end, or the bitmap stays unusable.
            BitmapData data = bmp.LockBits(
                new Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.ReadWrite,
                bmp.PixelFormat);

            int bytesPerPixel = Image.GetPixelFormatSize(bmp.PixelFormat) / 8;
            // Stride can be wider than Width times bytesPerPixel because of row padding, so the
            // copy covers whole padded rows and rows are located by Stride, not by Width.
            int byteCount = data.Stride * bmp.Height;
            byte[] pixels = new byte[byteCount];
            Marshal.Copy(data.Scan0, pixels, 0, byteCount);

            for (int y = 0; y < bmp.Height; y++)
            {
                int row = y * data.Stride;
                for (int x = 0; x < bmp.Width; x++)
                {
                    int idx = row + x * bytesPerPixel;
                    // Next's upper bound is exclusive, so with intensity 12 the offset falls in
                    // -12..11.
                    int grain = rng.Next(-intensity, intensity);

                    // Clamps to the 0..255 byte range. A byte of 250 with grain 11 becomes 255,
                    // not a wrapped 5.
                    pixels[idx] = (byte)Math.Min(255, Math.Max(0, pixels[idx] + grain));
                    pixels[idx + 1] = (byte)Math.Min(255, Math.Max(0, pixels[idx + 1] + grain));
                    pixels[idx + 2] = (byte)Math.Min(255, Math.Max(0, pixels[idx + 2] + grain));
                }
            }

            // The edited buffer has to be copied back before UnlockBits. Only this copy writes the
            // changes into the bitmap.
            Marshal.Copy(pixels, 0, data.Scan0, byteCount);
            bmp.UnlockBits(data);
        }

        /// <summary>
        /// Builds a wa.me chat link and renders it as a 200×200 WPF image. The phone number is
        /// prefixed with "+" and the message is URL-encoded, so spaces become "+" and reserved
        /// characters are escaped. The light modules are transparent, so the rounded corners and
        /// the background show whatever is behind the image. Each intermediate bitmap is disposed
        /// by the using chain, after the conversion has copied the pixels into a PNG stream.
        /// </summary>
        [LogAspect]
        public static BitmapImage GenerateWhatsAppQR(string phone, string message)
        {
            string encodedMessage = HttpUtility.UrlEncode(message);
            string url = $"https://wa.me/+{phone}?text={encodedMessage}";

            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q, false, false, QRCodeGenerator.EciMode.Default, -1))
            using (QRCode qrCode = new QRCode(qrCodeData))
            using (Bitmap qrBitmap = qrCode.GetGraphic(20, System.Drawing.Color.Black, System.Drawing.Color.Transparent, true))
            using (Bitmap roundedBitmap = MakeCornersRounded(qrBitmap, 100))
            using (Bitmap scaledBitmap = ResizeImage(roundedBitmap, 200, 200))
                return ConvertBitmapToBitmapImage(scaledBitmap);
        }

        /// <summary>
        /// Encodes DomainURL followed by barcode, at 20 pixels per module with quiet zones and
        /// error-correction level Q. Level Q lets a scanner recover from about a quarter of the
        /// symbol being damaged. The rounded QR sits on a white rounded card with an 80-pixel
        /// margin on every side, and the result is stretched to width×height.
        /// </summary>
        [LogAspect]
        public static Bitmap GenerateQRCode(string barcode, int width, int height)
        {
            string encodedBarcode = $"{ApiHandler.DomainURL}{barcode}";

            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(encodedBarcode, QRCodeGenerator.ECCLevel.Q, forceUtf8: false, utf8BOM: false, eciMode: QRCodeGenerator.EciMode.Default, requestedVersion: -1))
            using (QRCode qrCode = new QRCode(qrCodeData))
            using (Bitmap qrBitmap = qrCode.GetGraphic(20, System.Drawing.Color.Black, System.Drawing.Color.White, drawQuietZones: true))
            using (Bitmap roundedBitmap = MakeCornersRounded(qrBitmap, 240))
            {
                int pad = 80;

                // The canvas is a new 32bpp ARGB bitmap, so it starts transparent and stays
                // transparent outside the rounded white card.
                using (Bitmap canvas = new Bitmap(roundedBitmap.Width + pad * 2, roundedBitmap.Height + pad * 2))
                {
                    using (Graphics g = Graphics.FromImage(canvas))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;

                        using (GraphicsPath bgPath = new GraphicsPath())
                        {
                            // AddArc takes the bounding-box size, so a 480 box draws a 240-pixel
                            // corner curve. That matches the 240 corner radius passed to
                            // MakeCornersRounded.
                            int radius = 60 * 8; // 480
                            int w = canvas.Width;
                            int h = canvas.Height;

                            bgPath.AddArc(0, 0, radius, radius, 180, 90);
                            bgPath.AddArc(w - radius, 0, radius, radius, 270, 90);
                            bgPath.AddArc(w - radius, h - radius, radius, radius, 0, 90);
                            bgPath.AddArc(0, h - radius, radius, radius, 90, 90);
                            bgPath.CloseFigure();

                            using (Brush bgBrush = new SolidBrush(System.Drawing.Color.White))
                                g.FillPath(bgBrush, bgPath);
                        }

                        // Gambarkan QR di tengah
                        g.DrawImage(roundedBitmap, new System.Drawing.Point(pad, pad));
                    }
                    // ResizeImage does not keep the aspect ratio. The canvas is square, so any
                    // width and height that differ will distort the code.
                    return ResizeImage(canvas, width, height);
                }
            }
        }

        /// <summary>
        /// Uses the same rendering pipeline as GenerateQRCode. The only difference is the encoded
        /// link, which is DomainURL plus "upload-phone-photos/{id}/{photoCount}".
        /// </summary>
        [LogAspect]
        public static Bitmap GeneratePhoneQRCode(Guid id, int photoCount, int width, int height)
        {
            string encodedBarcode = $"{ApiHandler.DomainURL}upload-phone-photos/{id}/{photoCount}";

            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(encodedBarcode, QRCodeGenerator.ECCLevel.Q, forceUtf8: false, utf8BOM: false, eciMode: QRCodeGenerator.EciMode.Default, requestedVersion: -1))
            using (QRCode qrCode = new QRCode(qrCodeData))
            using (Bitmap qrBitmap = qrCode.GetGraphic(20, System.Drawing.Color.Black, System.Drawing.Color.White, drawQuietZones: true))
            using (Bitmap roundedBitmap = MakeCornersRounded(qrBitmap, 240))
            {
                int pad = 80;

                using (Bitmap canvas = new Bitmap(roundedBitmap.Width + pad * 2, roundedBitmap.Height + pad * 2))
                {
                    using (Graphics g = Graphics.FromImage(canvas))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;

                        using (GraphicsPath bgPath = new GraphicsPath())
                        {
                            int radius = 60 * 8; // 480
                            int w = canvas.Width;
                            int h = canvas.Height;

                            bgPath.AddArc(0, 0, radius, radius, 180, 90);
                            bgPath.AddArc(w - radius, 0, radius, radius, 270, 90);
                            bgPath.AddArc(w - radius, h - radius, radius, radius, 0, 90);
                            bgPath.AddArc(0, h - radius, radius, radius, 90, 90);
                            bgPath.CloseFigure();

                            using (Brush bgBrush = new SolidBrush(System.Drawing.Color.White))
                                g.FillPath(bgBrush, bgPath);
                        }

                        // Gambarkan QR di tengah
                        g.DrawImage(roundedBitmap, new System.Drawing.Point(pad, pad));
                    }
                    return ResizeImage(canvas, width, height);
                }
            }
        }

        /// <summary>
        /// Returns a copy of bitmap clipped to a rounded rectangle with transparent corners. A
        /// TextureBrush tiles the source from the origin, so filling the path paints each pixel at
        /// its original coordinates. cornerRadius is a true radius, so the arc boxes are twice its
        /// size. With 240, the corner boxes are 480 pixels.
        /// </summary>
        [LogAspect]
        public static Bitmap MakeCornersRounded(Bitmap bitmap, int cornerRadius)
        {
            Bitmap roundedBitmap = new Bitmap(bitmap.Width, bitmap.Height);
            using (Graphics g = Graphics.FromImage(roundedBitmap))
            {
                g.Clear(System.Drawing.Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;

                using (GraphicsPath path = new GraphicsPath())
                {
                    path.AddArc(0, 0, cornerRadius * 2, cornerRadius * 2, 180, 90);
                    path.AddArc(bitmap.Width - cornerRadius * 2, 0, cornerRadius * 2, cornerRadius * 2, 270, 90);
                    path.AddArc(bitmap.Width - cornerRadius * 2, bitmap.Height - cornerRadius * 2, cornerRadius * 2, cornerRadius * 2, 0, 90);
                    path.AddArc(0, bitmap.Height - cornerRadius * 2, cornerRadius * 2, cornerRadius * 2, 90, 90);
                    path.CloseFigure();

                    using (Brush brush = new TextureBrush(bitmap))
                        g.FillPath(brush, path);
                }
            }

            return roundedBitmap;
        }

        [LogAspect]
        public static Bitmap CropCenter(Bitmap bmp, int width, int height)
        {
            // Offsets are chosen so the crop is centred. Cropping 600×800 out of 1000×1000 reads
            // from (200, 100). Integer division drops the half pixel when the difference is odd.
            int x = (bmp.Width - width) / 2;
            int y = (bmp.Height - height) / 2;

            Bitmap crop = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(crop))
            {
                g.DrawImage(bmp,
                     new System.Drawing.Rectangle(0, 0, width, height),
                     x, y, width, height,
                     GraphicsUnit.Pixel);
            }

            return crop;
        }

        [LogAspect]
        public static Bitmap CropWithVerticalOffset(Bitmap bmp, int width, int height, float yOffsetRatio = 0.5f)
        {
            int x = (bmp.Width - width) / 2;
            // totalY is the free vertical space. yOffsetRatio 0 takes the top, 1 the bottom and
            // 0.5 the middle. For a source 1000 high, a crop 600 high and ratio 0.25, the crop
            // starts at y = 100.
            int totalY = bmp.Height - height;

            // batasi agar tidak out of bounds
            int y = (int)(totalY * yOffsetRatio);
            // The clamp keeps y within 0..totalY when the ratio is outside 0..1.
            if (y < 0) y = 0;
            if (y > totalY) y = totalY;

            Bitmap crop = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(crop))
            {
                g.DrawImage(bmp,
                     new System.Drawing.Rectangle(0, 0, width, height),
                     x, y, width, height,
                     GraphicsUnit.Pixel);
            }

            return crop;
        }

        [LogAspect]
        public static Bitmap ScaleByHeight(Bitmap bmp, int height)
        {
            // The width keeps the aspect ratio and is truncated. A 1920×1080 image scaled to
            // height 540 becomes 960 wide.
            int width = (int)(bmp.Width * ((float)height / bmp.Height));

            Bitmap canvas = new Bitmap(width, height);

            using (var graphics = System.Drawing.Graphics.FromImage(canvas))
            {
                graphics.DrawImage(bmp, new System.Drawing.Rectangle(0, 0, width, height));
            }

            return canvas;
        }

        [LogAspect]
        public static Bitmap ScaleByWidth(Bitmap bmp, int width)
        {
            // The height keeps the aspect ratio and is truncated. A 1000×750 image scaled to width
            // 400 becomes 300 high.
            int height = (int)(bmp.Height * ((float)width / bmp.Width));

            Bitmap canvas = new Bitmap(width, height);

            using (var graphics = System.Drawing.Graphics.FromImage(canvas))
            {
                graphics.DrawImage(bmp, new System.Drawing.Rectangle(0, 0, width, height));
            }

            return canvas;
        }

        [LogAspect]
        public static Bitmap ScaleToFill(Bitmap bmp, int targetWidth, int targetHeight)
        {
            // Picks the scaling that makes the image cover the whole target, so one side matches
            // and the other is at least as large, apart from truncation. For 4000×3000 into
            // 600×800, 1.33 > 0.75, so it scales by height to about 1066×800.
            float bmpRatio = (float)bmp.Width / bmp.Height;
            float targetRatio = (float)targetWidth / targetHeight;

            return (bmpRatio > targetRatio)
                    ? ScaleByHeight(bmp, targetHeight)
                    : ScaleByWidth(bmp, targetWidth);
        }

        [LogAspect]
        private static Bitmap SetDimentation(string path)
        {
            // Turns landscape images upright. The returned clone is a separate bitmap, so the one
            // loaded from path can be disposed here.
            using (Bitmap tempBitmap = new Bitmap(path))
            {
                if (tempBitmap.Width > tempBitmap.Height)
                    tempBitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);

                return (Bitmap)tempBitmap.Clone();
            }
        }

        [LogAspect]
        private static Bitmap ResizeImage(Bitmap image, int width, int height)
        {
            // Stretches to exactly width×height with bicubic sampling and does not keep the aspect
            // ratio.
            Bitmap resizedImage = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(resizedImage))
            {
                g.SmoothingMode = SmoothingMode.HighQuality;           // Higher quality smoothing
                g.InterpolationMode = InterpolationMode.HighQualityBicubic; // Bicubic interpolation for better edges
                g.DrawImage(image, 0, 0, width, height);
            }
            return resizedImage;
        }

        [LogAspect]
        private static BitmapImage ConvertBitmapToBitmapImage(Bitmap bitmap)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                bitmap.Save(memoryStream, ImageFormat.Png);
                memoryStream.Seek(0, SeekOrigin.Begin);

                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memoryStream;
                // OnLoad makes EndInit decode the whole stream at once. That is why the
                // MemoryStream can be disposed when this method returns while the BitmapImage
                // stays valid.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();

                return bitmapImage;
            }
        }

        [LogAspect]
        public static string ConvertToBase64(string path)
        {
            using (Image image = Image.FromFile(path))
            using (MemoryStream ms = new MemoryStream())
            {
                // Saving in RawFormat re-encodes the image in the format it was loaded from, such
                // as JPEG or PNG. This has to happen while the file image is still open.
                image.Save(ms, image.RawFormat);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        [LogAspect]
        public static Bitmap Base64ToImage(string base64)
        {
            byte[] bytes = Convert.FromBase64String(base64);
            using (var ms = new System.IO.MemoryStream(bytes))
            using (var image = System.Drawing.Image.FromStream(ms))
                return new Bitmap(image);
        }
    }
}
