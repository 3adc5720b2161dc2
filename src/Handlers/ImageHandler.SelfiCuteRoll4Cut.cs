/*
 * Composes a 1200x1800 print sheet for three layouts: five captures in two columns (SelfiCute),
 * three captures repeated on two side-by-side strips (SelfiRoll), and four captures in two
 * staggered columns (Selfi4Cut). Each method follows the same sequence: pick the selected palette
 * and theme, paint the background colour, stretch the theme print over the canvas, draw the
 * filtered captures, add the logo, text and domain line unless previewing, draw stickers by slot,
 * then return the bitmap with a QR image. Any exception inside the drawing block disposes the
 * bitmap and returns a failed response carrying only the message.
 */
using AForge.Imaging.Filters;
using Newtonsoft.Json;
using QRCoder;
using SelfUI.Models;
using SelfUI.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Image = System.Drawing.Image;

namespace SelfUI.Handlers
{
    public static partial class ImageHandler
    {
        /// <summary>
        /// Builds the five-capture sheet: three 548x553 centre-cropped slots in a left column at x
        /// 309 and two taller 548x700 slots in a right column at x 891. On success the caller owns
        /// the returned bitmap and the QR image.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiCute(ImageProcessRequest request)
        {
            // The indexing below reads entries 0 to 4, so the list returned here must hold at
            // least five slots or the first FilterImage call throws and the method returns a
            // failed response.
            List<CapturedModel> captureds = BuildCapturedSlots(request.Captureds, 5);
            // These lookups run before the try, so an exception here reaches the caller instead of
            // becoming a failed response; a missing palette list or no selected palette leaves
            // pallete null, which every later use tolerates.
            PalleteModel pallete = request.SelectedMenu.Pallets?.FirstOrDefault(f => f.IsSelected);
            // Takes the first selected theme across all categories in category order; a second
            // selected theme is ignored.
            ThemeModel theme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes).FirstOrDefault(f => f.IsSelected);
            // Declared outside the try so the catch block can dispose a partly drawn bitmap.
            System.Drawing.Bitmap bitmap = null;
            try
            {
                // Create a new bitmap (1200x1800)
                bitmap = new System.Drawing.Bitmap(1200, 1800);
                // The Graphics is released in the inner finally before the bitmap is handed back,
                // so all drawing is complete while the bitmap itself stays alive.
                var graphics = System.Drawing.Graphics.FromImage(bitmap);

                try
                {
                    // Every capture is loaded and filtered up front, and each is disposed when the
                    // block ends; GetBrush receives null when no palette is selected.
                    using (System.Drawing.Brush brush = GetBrush(pallete?.Foreground))
                    using (var filteredFirst = FilterImage(captureds[0].Path, request.FilterType))
                    using (var filteredSecond = FilterImage(captureds[1].Path, request.FilterType))
                    using (var filteredThird = FilterImage(captureds[2].Path, request.FilterType))
                    using (var filteredFourth = FilterImage(captureds[3].Path, request.FilterType))
                    using (var filteredFifth = FilterImage(captureds[4].Path, request.FilterType))
                    {
                        // Fill with palette background colour
                        if (pallete != null && !string.IsNullOrEmpty(pallete.Background)) graphics.Clear(System.Drawing.ColorTranslator.FromHtml(pallete.Background));

                        // Load and place print background
                        if (!string.IsNullOrEmpty(theme?.Print))
                        {
                            // The theme print is a file path and is drawn over the cleared colour,
                            // so the palette background shows only where the print is transparent
                            // or when no print is set.
                            using (var background = new System.Drawing.Bitmap(theme.Print))
                            {
                                // 👉 Draw background FIRST, stretched to full 1200x1800
                                graphics.DrawImage(background, 0, 0, 1200, 1800);
                            }
                        }

                        // High-quality scaling
                        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                        // Only the three top-row-style slots are centre-cropped to their target
                        // size first; the fourth and fifth captures go to DrawCapturedImage
                        // uncropped at 548x700.
                        using (var firstSlot = CropCenter(filteredFirst, 548, 553))
                        using (var secondSlot = CropCenter(filteredSecond, 548, 553))
                        using (var thirdSlot = CropCenter(filteredThird, 548, 553))
                        {
                            // Left column: the three slots share x 309 and step down by about 590
                            // pixels (310, 900, 1488), with no frame and with a shadow.
                            DrawCapturedImage(graphics, firstSlot, new System.Drawing.Point(309, 310), new System.Drawing.Size(548, 553), drawFrame: false, drawShadow: true);
                            DrawCapturedImage(graphics, secondSlot, new System.Drawing.Point(309, 900), new System.Drawing.Size(548, 553), drawFrame: false, drawShadow: true);
                            DrawCapturedImage(graphics, thirdSlot, new System.Drawing.Point(309, 1488), new System.Drawing.Size(548, 553), drawFrame: false, drawShadow: true);
                            // Right column: two taller slots at x 891, y 532 and y 1267.
                            DrawCapturedImage(graphics, filteredFourth, new System.Drawing.Point(891, 532), new System.Drawing.Size(548, 700), drawFrame: false, drawShadow: true);
                            DrawCapturedImage(graphics, filteredFifth, new System.Drawing.Point(891, 1267), new System.Drawing.Size(548, 700), drawFrame: false, drawShadow: true);
                        }

                        // Preview renders only the photos, background and stickers; logo, text
                        // lines and the QR image are produced only for the real print.
                        if (!request.IsPreview)
                        {
                            // Overlay paper logo
                            using (var paperLogo = new System.Drawing.Bitmap(MainViewModel.Instance.PrintPaperLogo))
                            {
                                // No size is passed, so the logo is drawn at whatever size
                                // DrawOverlay uses by default, anchored at x 891 near the bottom
                                // of the right column.
                                DrawOverlay(
                                            graphics,
                                            paperLogo,
                                            new System.Drawing.Point(891, 1700)
                                        );
                            }

                            // All three text lines share x 1185 near the right edge and the same
                            // 270 argument, differing only in y: request text at 1460, device name
                            // at 883, domain line at 306.
                            DrawTextCentered(graphics, request.Text, _font14, brush, new System.Drawing.PointF(1185, 1460), 270);
                            DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, _font14, brush, new System.Drawing.PointF(1185, 883), 270);

                            // Example: Barcode "AB12" yields DomainName + "/AB12"; a null, empty
                            // or whitespace barcode yields DomainName alone.
                            var barcodeData = string.IsNullOrWhiteSpace(request.Barcode) ? ApiHandler.DomainName : ApiHandler.DomainName + "/" + request.Barcode;
                            DrawTextCentered(graphics, barcodeData, _font14, brush, new System.Drawing.PointF(1185, 306), 270);
                        }

                        // Selected stickers by slot
                        var stikers = request.SelectedMenu.StickerCategories?
                                            .SelectMany(c => c.Stickers)
                                            .Where(f => f.IsSelected && f.SlotIndex.HasValue)
                                            .OrderBy(f => f.SlotIndex.Value)
                                            .ToList() ?? new List<StickerModel>();

                        // The list is sorted by slot, so higher slots are painted later and sit on
                        // top where stickers overlap; stickers with equal slots keep their
                        // category order.
                        foreach (var stiker in stikers)
                        {
                            // Each sticker file is loaded once per sticker and released right
                            // after drawing, even when its slot matches no branch.
                            using (var stickerBitmap = new System.Drawing.Bitmap(stiker.Sticker))
                            {
                                // Slots 0 to 4 each have a fixed 190x190 position; a SlotIndex
                                // outside that range is loaded but never drawn, and two stickers
                                // with the same slot are drawn at the same spot.
                                if (stiker.SlotIndex == 0)
                                    DrawOverlay(graphics, stickerBitmap, new System.Drawing.Point(110, 510), new System.Drawing.Size(190, 190));
                                if (stiker.SlotIndex == 1)
                                    DrawOverlay(graphics, stickerBitmap, new System.Drawing.Point(490, 1070), new System.Drawing.Size(190, 190));
                                if (stiker.SlotIndex == 2)
                                    DrawOverlay(graphics, stickerBitmap, new System.Drawing.Point(110, 1700), new System.Drawing.Size(190, 190));
                                if (stiker.SlotIndex == 3)
                                    DrawOverlay(graphics, stickerBitmap, new System.Drawing.Point(710, 810), new System.Drawing.Size(190, 190));
                                if (stiker.SlotIndex == 4)
                                    DrawOverlay(graphics, stickerBitmap, new System.Drawing.Point(1090, 1500), new System.Drawing.Size(190, 190));
                            }
                        }
                    }
                }
                finally
                {
                    // Disposing here also runs when drawing throws, before control reaches the
                    // catch block.
                    graphics.Dispose();
                }

                // The 130x130 QR is built after drawing and returned separately rather than
                // painted on the sheet; if it throws, the catch disposes the finished bitmap.
                var qrCode = request.IsPreview ? null : GenerateQRCode(request.Barcode, 130, 130);
                return new ImageProcessResponse
                {
                    Success = true,
                    Image = bitmap,
                    QR = qrCode,
                    Message = "Success"
                };
            }
            catch (Exception ex)
            {
                // A failed response never carries a partly drawn image; Image and QR are left at
                // their defaults.
                bitmap?.Dispose();
                return new ImageProcessResponse
                {
                    Success = false,
                    Message = $"Error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Builds the two-strip sheet: three captures drawn twice, once on a left strip at x 300
        /// and once on a right strip at x 900, so the sheet can be cut into two identical strips.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiRoll(ImageProcessRequest request)
        {
            // Only entries 0 to 2 are read, so at least three slots are needed.
            List<CapturedModel> captureds = BuildCapturedSlots(request.Captureds, 3);
            PalleteModel pallete = request.SelectedMenu.Pallets?.FirstOrDefault(f => f.IsSelected);
            ThemeModel theme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes).FirstOrDefault(f => f.IsSelected);

            // Declared outside the try so the catch block can dispose it.
            System.Drawing.Bitmap bitmap = null;
            try
            {
                // 1200x1800
                bitmap = new System.Drawing.Bitmap(1200, 1800);
                // Released in the inner finally before the bitmap is returned.
                var graphics = System.Drawing.Graphics.FromImage(bitmap);

                try
                {
                    // Three captures are filtered once and reused for both strips, so each is
                    // decoded only once.
                    using (System.Drawing.Brush brush = GetBrush(pallete?.Foreground))
                    using (var filteredFirst = FilterImage(captureds[0].Path, request.FilterType))
                    using (var filteredSecond = FilterImage(captureds[1].Path, request.FilterType))
                    using (var filteredThird = FilterImage(captureds[2].Path, request.FilterType))
                    {
                        // Load and place background
                        if (pallete != null && !string.IsNullOrEmpty(pallete.Background)) graphics.Clear(System.Drawing.ColorTranslator.FromHtml(pallete.Background));

                        // Same layering as the five-capture layout: the stretched print covers the
                        // palette colour except where it is transparent.
                        if (!string.IsNullOrEmpty(theme?.Print))
                        {
                            using (var background = new System.Drawing.Bitmap(theme.Print))
                            {
                                // 👉 Draw background FIRST, stretched to full 1200x1800
                                graphics.DrawImage(background, 0, 0, 1200, 1800);
                            }
                        }

                        // High-quality scaling
                        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                        // Each tuple pairs a filtered capture with its position; the right strip
                        // repeats the left one shifted 600 pixels in x, and rows step by 577 (306,
                        // 883, 1460).
                        var capturedImageList = new[]
                        {
                            (filteredFirst, new System.Drawing.Point(300, 306)),
                            (filteredSecond, new System.Drawing.Point(300, 883)),
                            (filteredThird, new System.Drawing.Point(300, 1460)),

                            (filteredFirst, new System.Drawing.Point(900, 306)),
                            (filteredSecond, new System.Drawing.Point(900, 883)),
                            (filteredThird, new System.Drawing.Point(900, 1460))
                        };

                        // All six placements use 530x542 with corner radius 50, no frame and a
                        // shadow.
                        foreach (var (img, pos) in capturedImageList)
                        {
                            DrawCapturedImage(graphics, img, pos,
                                new System.Drawing.Size(530, 542),
                                radius: 50,
                                drawFrame: false, drawShadow: true);
                        }

                        // Logo and text appear on both strips, again only outside preview.
                        if (!request.IsPreview)
                        {
                            // Overlay paper logo on both strips
                            using (var paperLogo = new System.Drawing.Bitmap(MainViewModel.Instance.PrintPaperLogo))
                            {
                                // Logo for the left strip at y 1762.
                                DrawOverlay(
                                    graphics,
                                    paperLogo,
                                    new System.Drawing.Point(300, 1762)
                                );

                                // The same loaded logo bitmap is reused for the right strip, 600
                                // pixels to the right.
                                DrawOverlay(
                                    graphics,
                                    paperLogo,
                                    new System.Drawing.Point(900, 1762)
                                );
                            }

                            // Text is written twice per line, at x 585 and x 1185, which keeps the
                            // 600-pixel strip offset; the y values match the three photo rows.
                            DrawTextCentered(graphics, request.Text, _font14, brush, new System.Drawing.PointF(585, 1460), 270);
                            DrawTextCentered(graphics, request.Text, _font14, brush, new System.Drawing.PointF(1185, 1460), 270);
                            DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, _font14, brush, new System.Drawing.PointF(585, 883), 270);
                            DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, _font14, brush, new System.Drawing.PointF(1185, 883), 270);

                            // Same rule as the other layouts: the barcode is appended after a
                            // slash only when it has visible characters.
                            var barcodeData = string.IsNullOrWhiteSpace(request.Barcode) ? ApiHandler.DomainName : ApiHandler.DomainName + "/" + request.Barcode;
                            DrawTextCentered(graphics, barcodeData, _font14, brush, new System.Drawing.PointF(585, 306), 270);
                            DrawTextCentered(graphics, barcodeData, _font14, brush, new System.Drawing.PointF(1185, 306), 270);
                        }

                        // Selected stickers by slot
                        var stikers = request.SelectedMenu.StickerCategories?
                                            .SelectMany(c => c.Stickers)
                                            .Where(f => f.IsSelected && f.SlotIndex.HasValue)
                                            .OrderBy(f => f.SlotIndex.Value)
                                            .ToList() ?? new List<StickerModel>();

                        // Only slots 0 to 2 are placed in this layout; a sticker with any other
                        // slot is loaded but not drawn.
                        foreach (var stiker in stikers)
                        {
                            using (var stickerBitmap = new System.Drawing.Bitmap(stiker.Sticker))
                            {
                                // Every sticker is drawn on both strips, the second copy 600
                                // pixels to the right of the first.
                                if (stiker.SlotIndex == 0)
                                {
                                    DrawOverlay(graphics, stickerBitmap, new System.Drawing.Point(110, 510), new System.Drawing.Size(190, 190));
                                    DrawOverlay(graphics, stickerBitmap, new System.Drawing.Point(710, 510), new System.Drawing.Size(190, 190));
                                }
                                if (stiker.SlotIndex == 1)
                                {
                                    DrawOverlay(graphics, stickerBitmap, new System.Drawing.Point(490, 1070), new System.Drawing.Size(190, 190));
                                    DrawOverlay(graphics, stickerBitmap, new System.Drawing.Point(1090, 1070), new System.Drawing.Size(190, 190));
                                }
                                if (stiker.SlotIndex == 2)
                                {
                                    // Slot 2 sits at y 1630 here, higher than the five-capture
                                    // layout's 1700.
                                    DrawOverlay(graphics, stickerBitmap, new System.Drawing.Point(110, 1630), new System.Drawing.Size(190, 190));
                                    DrawOverlay(graphics, stickerBitmap, new System.Drawing.Point(710, 1630), new System.Drawing.Size(190, 190));
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Runs whether or not drawing succeeded.
                    graphics.Dispose();
                }

                // Skipped in preview, so QR is null there.
                var qrCode = request.IsPreview ? null : GenerateQRCode(request.Barcode, 130, 130);
                return new ImageProcessResponse
                {
                    Success = true,
                    Image = bitmap,
                    QR = qrCode,
                    Message = "Success"
                };
            }
            catch (Exception ex)
            {
                // Keeps a failed response free of any image.
                bitmap?.Dispose();
                return new ImageProcessResponse
                {
                    Success = false,
                    Message = $"Error: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Builds the four-capture sheet: two columns of 548x800 photos with rounded corners, the
        /// right column set 95 pixels lower than the left.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse Selfi4Cut(ImageProcessRequest request)
        {
            // Entries 0 to 3 are read, so at least four slots are needed.
            List<CapturedModel> captureds = BuildCapturedSlots(request.Captureds, 4);
            PalleteModel pallete = request.SelectedMenu.Pallets?.FirstOrDefault(f => f.IsSelected);
            ThemeModel theme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes).FirstOrDefault(f => f.IsSelected);

            // Declared outside the try for disposal in the catch block.
            System.Drawing.Bitmap bitmap = null;
            try
            {
                // 12x18 cm (ratio 1200x1800)
                bitmap = new System.Drawing.Bitmap(1200, 1800);
                // Released in the inner finally before the bitmap is returned.
                var graphics = System.Drawing.Graphics.FromImage(bitmap);

                try
                {
                    // Four captures are filtered and held until all drawing, stickers included, is
                    // finished.
                    using (System.Drawing.Brush brush = GetBrush(pallete?.Foreground))
                    using (var filteredFirst = FilterImage(captureds[0].Path, request.FilterType))
                    using (var filteredSecond = FilterImage(captureds[1].Path, request.FilterType))
                    using (var filteredThird = FilterImage(captureds[2].Path, request.FilterType))
                    using (var filteredFourth = FilterImage(captureds[3].Path, request.FilterType))
                    {
                        // Load and place background
                        if (pallete != null && !string.IsNullOrEmpty(pallete.Background)) graphics.Clear(System.Drawing.ColorTranslator.FromHtml(pallete.Background));

                        // The print, when set, is stretched over the cleared palette colour.
                        if (!string.IsNullOrEmpty(theme?.Print))
                        {
                            using (var background = new System.Drawing.Bitmap(theme.Print))
                            {
                                // 👉 Draw background FIRST, stretched to full 1200x1800
                                graphics.DrawImage(background, 0, 0, 1200, 1800);
                            }
                        }

                        // High-quality scaling
                        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                        // Left column at x 309 (y 435 and 1270) and right column at x 892 (y 530
                        // and 1365); both columns step 835 pixels between rows.
                        var capturedImageList = new[]
                        {
                            (filteredFirst, new System.Drawing.Point(309, 435)),
                            (filteredSecond, new System.Drawing.Point(309, 1270)),
                            (filteredThird, new System.Drawing.Point(892, 530)),
                            (filteredFourth, new System.Drawing.Point(892, 1365))
                        };

                        // Each capture is drawn at 548x800 with radius 50, no frame and a shadow.
                        foreach (var (img, pos) in capturedImageList)
                        {
                            DrawCapturedImage(graphics, img, pos,
                                new System.Drawing.Size(548, 800),
                                radius: 50,
                                drawFrame: false, drawShadow: true);
                        }

                        // Logo and text lines are added only for the real print.
                        if (!request.IsPreview)
                        {
                            // Overlay paper logo
                            using (var paperLogo = new System.Drawing.Bitmap(MainViewModel.Instance.PrintPaperLogo))
                            {
                                // A single logo at the foot of the left column, drawn at
                                // DrawOverlay's default size.
                                DrawOverlay(
                                    graphics,
                                    paperLogo,
                                    new System.Drawing.Point(309, 1730)
                                );
                            }

                            // Text positions match the five-capture layout: x 1185 with y 1460,
                            // 883 and 306.
                            DrawTextCentered(graphics, request.Text, _font14, brush, new System.Drawing.PointF(1185, 1460), 270);
                            DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, _font14, brush, new System.Drawing.PointF(1185, 883), 270);
                            var barcodeData = string.IsNullOrWhiteSpace(request.Barcode) ? ApiHandler.DomainName : ApiHandler.DomainName + "/" + request.Barcode;
                            DrawTextCentered(graphics, barcodeData, _font14, brush, new System.Drawing.PointF(1185, 306), 270);
                        }

                        // Selected stickers by slot
                        var stikers = request.SelectedMenu.StickerCategories?
                                            .SelectMany(c => c.Stickers)
                                            .Where(f => f.IsSelected && f.SlotIndex.HasValue)
                                            .OrderBy(f => f.SlotIndex.Value)
                                            .ToList() ?? new List<StickerModel>();

                        // Sorted by slot, so later slots are painted over earlier ones where they
                        // overlap.
                        foreach (var stiker in stikers)
                        {
                            // Each sticker file is opened and released per sticker.
                            using (var stickerBitmap = new System.Drawing.Bitmap(stiker.Sticker))
                            {
                                // Stickers here are 150x150 and follow the stagger: right-column
                                // positions sit 100 pixels lower than left-column ones (720 vs
                                // 820, 1570 vs 1670); slots beyond 3 are not drawn.
                                if (stiker.SlotIndex == 0)
                                    DrawOverlay(graphics, stickerBitmap, new System.Drawing.Point(480, 720), new System.Drawing.Size(150, 150));
                                if (stiker.SlotIndex == 1)
                                    DrawOverlay(graphics, stickerBitmap, new System.Drawing.Point(480, 1570), new System.Drawing.Size(150, 150));
                                if (stiker.SlotIndex == 2)
                                    DrawOverlay(graphics, stickerBitmap, new System.Drawing.Point(1080, 820), new System.Drawing.Size(150, 150));
                                if (stiker.SlotIndex == 3)
                                    DrawOverlay(graphics, stickerBitmap, new System.Drawing.Point(1080, 1670), new System.Drawing.Size(150, 150));
                            }
                        }
                    }
                }
                finally
                {
                    // Runs on both the success and the failure path.
                    graphics.Dispose();
                }

                // A 130x130 QR is returned alongside the sheet, or null in preview.
                var qrCode = request.IsPreview ? null : GenerateQRCode(request.Barcode, 130, 130);
                return new ImageProcessResponse
                {
                    Success = true,
                    Image = bitmap,
                    QR = qrCode,
                    Message = "Success"
                };
            }
            catch (Exception ex)
            {
                // Disposes the partial sheet so the failed response holds only the error text.
                bitmap?.Dispose();
                return new ImageProcessResponse
                {
                    Success = false,
                    Message = $"Error: {ex.Message}"
                };
            }
        }
    }
}
