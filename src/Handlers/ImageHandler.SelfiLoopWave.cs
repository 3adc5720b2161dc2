/*
 * Composes two six-frame photo-strip print layouts on a 1200x1800 canvas from a capture request,
 * and returns the bitmap in an ImageProcessResponse. Both methods paint in the same order: palette
 * background, stretched theme print, filtered photos, then (outside preview) logo, rotated texts
 * and QR code, and finally selected stickers. Later steps paint over earlier ones. SelfiLoop draws
 * six distinct captures in a 2x3 grid. SelfiWave draws three captures twice, with the right column
 * shifted down. Any exception becomes a failed response, and the partly drawn bitmap is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using QRCoder;
using SelfUI.Models;
using SelfUI.ViewModel;

namespace SelfUI.Handlers
{
    public static partial class ImageHandler
    {
        [LogAspect]
        public static ImageProcessResponse SelfiLoop(ImageProcessRequest request)
        {
            // Declared outside the try so the catch can dispose it. On success it is not disposed
            // here, because ownership passes to the caller through the response.
            Bitmap bmp = null;
            try
            {
                // The code indexes entries 0 to 5. If fewer than six come back, the indexing
                // throws and the catch turns it into a failed response.
                var captuers = BuildCapturedSlots(request.Captureds, 6);
                var pallete = request.SelectedMenu.Pallets?.FirstOrDefault(f => f.IsSelected);
                var theme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes).FirstOrDefault(f => f.IsSelected);

                // With no palette background and no theme print, the canvas stays at the Bitmap
                // default, which is transparent.
                bmp = new Bitmap(1200, 1800); // Print Size
                using Graphics g = Graphics.FromImage(bmp);

                using Brush brush = GetBrush(pallete?.Foreground);
                // These using declarations dispose the filtered photos when the try block exits.
                // Their pixels are already copied onto bmp by then.
                using var bmp1 = FilterImage(captuers[0].Path, request.FilterType);
                using var bmp2 = FilterImage(captuers[1].Path, request.FilterType);
                using var bmp3 = FilterImage(captuers[2].Path, request.FilterType);
                using var bmp4 = FilterImage(captuers[3].Path, request.FilterType);
                using var bmp5 = FilterImage(captuers[4].Path, request.FilterType);
                using var bmp6 = FilterImage(captuers[5].Path, request.FilterType);
                // ColorTranslator.FromHtml throws on an unparseable colour string, which ends in
                // the catch.
                if (pallete != null && !string.IsNullOrEmpty(pallete.Background))
                    g.Clear(ColorTranslator.FromHtml(pallete.Background));
                // The theme print is stretched to the full print size, so it covers the cleared
                // background wherever it is opaque.
                if (!string.IsNullOrEmpty(theme?.Print))
                {
                    using var printBmp = new Bitmap(theme.Print);
                    g.DrawImage(printBmp, 0, 0, 1200, 1800);
                }
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The columns are 583 px apart (548 width + 35 gap) and the rows 577 px apart (542
                // height + 35 gap): 306, 883, 1460.
                var images = new (Bitmap, Point)[]
                {
                    (bmp1, new Point(309, 306)),
                    (bmp2, new Point(309, 883)),
                    (bmp3, new Point(309, 1460)),
                    (bmp4, new Point(892, 306)),
                    (bmp5, new Point(892, 883)),
                    (bmp6, new Point(892, 1460))
                };

                foreach (var (image, point) in images)
                    DrawCapturedImage(g, image, point, new Size(548, 542), 50, false, true);

                // Preview renders leave out the logo, the three text lines and the QR code, and
                // show only the photos and stickers.
                if (!request.IsPreview)
                {
                    using var bmpSyvera = new Bitmap(MainViewModel.Instance.PrintPaperLogo);
                    DrawOverlay(g, bmpSyvera, new Point(300, 1762));
                    DrawOverlay(g, bmpSyvera, new Point(900, 1762));
                    // The three text anchors share x 1185 and the 270 argument, and their y values
                    // match the row tops 1460, 883 and 306.
                    DrawTextCentered(g, request.Text, _font14, brush, new PointF(1185, 1460), 270);
                    DrawTextCentered(g, MainViewModel.Instance.Device.DeviceName, _font14, brush, new PointF(1185, 883), 270);
                    // An empty or whitespace barcode prints the bare domain. Otherwise the barcode
                    // is appended as a path segment, e.g. "domain/ABC".
                    var print_url = string.IsNullOrWhiteSpace(request.Barcode) ? ApiHandler.DomainName : $"{ApiHandler.DomainName}/{request.Barcode}";
                    DrawTextCentered(g, print_url, _font14, brush, new PointF(1185, 306), 270);
                }

                // Null sticker categories yield an empty list. Sorting by SlotIndex fixes the
                // paint order, so a higher slot is drawn over a lower one where they overlap. Two
                // stickers with the same slot are both drawn.
                var stickers = request.SelectedMenu.StickerCategories?.SelectMany(c => c.Stickers).Where(f => f.IsSelected && f.SlotIndex.HasValue).OrderBy(f => f.SlotIndex.Value).ToList() ?? new List<StickerModel>();
                foreach (var selectedSticker in stickers)
                {
                    using var bmpSticker = new Bitmap(selectedSticker.Sticker);
                    // Each slot draws the sticker twice, 600 px apart horizontally (110 and 710,
                    // 490 and 1090). Slot indexes other than 0 to 2 are skipped.
                    switch (selectedSticker.SlotIndex)
                    {
                        case 0:
                            DrawOverlay(g, bmpSticker, new Point(110, 510), new Size(190, 190));
                            DrawOverlay(g, bmpSticker, new Point(710, 510), new Size(190, 190));
                            break;
                        case 1:
                            DrawOverlay(g, bmpSticker, new Point(490, 1070), new Size(190, 190));
                            DrawOverlay(g, bmpSticker, new Point(1090, 1070), new Size(190, 190));
                            break;
                        case 2:
                            DrawOverlay(g, bmpSticker, new Point(110, 1630), new Size(190, 190));
                            DrawOverlay(g, bmpSticker, new Point(710, 1630), new Size(190, 190));
                            break;
                        default:
                            break;
                    }
                }
                // The QR code is generated at 130x130 from the raw barcode and is returned
                // separately, not drawn onto the canvas.
                var qr = request.IsPreview ? null : GenerateQRCode(request.Barcode, 130, 130);

                return new ImageProcessResponse { Success = true, Image = bmp, QR = qr, Message = "Success" };
            }
            catch (Exception ex)
            {
                // This runs for any failure after the canvas exists, including failures from the
                // helper calls.
                bmp?.Dispose();
                return new ImageProcessResponse { Success = false, Message = $"Error: {ex.Message}" };
            }
        }

        [LogAspect]
        public static ImageProcessResponse SelfiWave(ImageProcessRequest request)
        {
            Bitmap bmp = null;
            try
            {
                // Only entries 0 to 2 are used below, though six are requested.
                var captuers = BuildCapturedSlots(request.Captureds, 6);
                var pallete = request.SelectedMenu.Pallets?.FirstOrDefault(f => f.IsSelected);
                var theme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes).FirstOrDefault(f => f.IsSelected);

                bmp = new Bitmap(1200, 1800); // Print Size
                using Graphics g = Graphics.FromImage(bmp);

                using Brush brush = GetBrush(pallete?.Foreground);
                using var bmp1 = FilterImage(captuers[0].Path, request.FilterType);
                using var bmp2 = FilterImage(captuers[1].Path, request.FilterType);
                using var bmp3 = FilterImage(captuers[2].Path, request.FilterType);

                if (pallete != null && !string.IsNullOrEmpty(pallete.Background))
                    g.Clear(ColorTranslator.FromHtml(pallete.Background));
                if (!string.IsNullOrEmpty(theme?.Print))
                {
                    using var printBmp = new Bitmap(theme.Print);
                    g.DrawImage(printBmp, 0, 0, 1200, 1800);
                }
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The three captures are each drawn twice. The left column rows are 565 px apart
                // (530 + 35): 300, 865, 1430. The right column repeats them shifted 70 px lower
                // (370, 935, 1500), which gives the staggered layout.
                var images = new (Bitmap, Point)[]
                {
                    (bmp1, new Point(309, 300)),
                    (bmp2, new Point(309, 865)),
                    (bmp3, new Point(309, 1430)),
                    (bmp1, new Point(892, 370)),
                    (bmp2, new Point(892, 935)),
                    (bmp3, new Point(892, 1500))
                };

                foreach (var (image, point) in images)
                    DrawCapturedImage(g, image, point, new Size(548, 530), 50, false, true);

                // The text anchors are the same as in SelfiLoop, so they do not follow this
                // layout's row positions. Only one logo is drawn here.
                if (!request.IsPreview)
                {
                    using var bmpSyvera = new Bitmap(MainViewModel.Instance.PrintPaperLogo);
                    DrawOverlay(g, bmpSyvera, new Point(309, 1747));
                    DrawTextCentered(g, request.Text, _font14, brush, new PointF(1185, 1460), 270);
                    DrawTextCentered(g, MainViewModel.Instance.Device.DeviceName, _font14, brush, new PointF(1185, 883), 270);
                    var print_url = string.IsNullOrWhiteSpace(request.Barcode) ? ApiHandler.DomainName : $"{ApiHandler.DomainName}/{request.Barcode}";
                    DrawTextCentered(g, print_url, _font14, brush, new PointF(1185, 306), 270);
                }

                var stickers = request.SelectedMenu.StickerCategories?.SelectMany(c => c.Stickers).Where(f => f.IsSelected && f.SlotIndex.HasValue).OrderBy(f => f.SlotIndex.Value).ToList() ?? new List<StickerModel>();
                foreach (var selectedSticker in stickers)
                {
                    using var bmpSticker = new Bitmap(selectedSticker.Sticker);
                    // Sticker pairs follow the same 70-px stagger as the photos: the right copy
                    // sits 60 to 70 px lower than the left one, e.g. slot 0 at y 450 and 510.
                    switch (selectedSticker.SlotIndex)
                    {
                        case 0:
                            DrawOverlay(g, bmpSticker, new Point(130, 450), new Size(190, 190));
                            DrawOverlay(g, bmpSticker, new Point(710, 510), new Size(190, 190));
                            break;
                        case 1:
                            DrawOverlay(g, bmpSticker, new Point(490, 1020), new Size(190, 190));
                            DrawOverlay(g, bmpSticker, new Point(1070, 1080), new Size(190, 190));
                            break;
                        case 2:
                            DrawOverlay(g, bmpSticker, new Point(130, 1590), new Size(190, 190));
                            DrawOverlay(g, bmpSticker, new Point(710, 1660), new Size(190, 190));
                            break;
                        default:
                            break;
                    }
                }
                // As in SelfiLoop, the QR code is skipped for previews, so QR is null in that
                // response.
                var qr = request.IsPreview ? null : GenerateQRCode(request.Barcode, 130, 130);

                return new ImageProcessResponse { Success = true, Image = bmp, QR = qr, Message = "Success" };
            }
            catch (Exception ex)
            {
                // The failed response carries only the exception message. Image and QR stay null.
                bmp?.Dispose();
                return new ImageProcessResponse { Success = false, Message = $"Error: {ex.Message}" };
            }
        }

    }
}
