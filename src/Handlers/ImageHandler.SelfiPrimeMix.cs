/*
 * Builds 1200×1800 print sheets from captured photos for two layouts: SelfiPrime places four
 * filtered photos in two identical columns, and SelfiMix places nine filtered photos in a 3×3
 * grid. Both paint in the same order: palette background, then the selected theme print stretched
 * over the whole sheet, then the photos, then (outside preview) the logo and rotated text, and
 * finally the selected stickers on top. After the Graphics is released, a QR bitmap is made for
 * non-preview requests and returned next to the sheet. On any exception the partly drawn sheet is
 * disposed and a failure response carries the message.
 */
using SelfUI.Models;
using SelfUI.ViewModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.NetworkInformation;
using System.Web;
using System.Windows.Forms;

namespace SelfUI.Handlers
{
    public static partial class ImageHandler
    {
        /// <summary>
        /// Photos appear twice, once in each half of the sheet, and each sticker is drawn at the
        /// matching spot in both halves.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiPrime(ImageProcessRequest request)
        {
            // Declared outside the try so the catch block can dispose a half-drawn canvas.
            Bitmap response = null;
            try
            {
                // Eight slots are requested, but only slots[0] to slots[3] are read below.
                var slots = BuildCapturedSlots(request.Captureds, 8);

                // Null when no palette is selected or the list is null; the background clear is
                // then skipped and the brush is built from a null colour.
                var pallet = request.SelectedMenu.Pallets?.FirstOrDefault(f => f.IsSelected);
                // Takes the first selected theme across all categories; if ThemeCategories is null
                // the result is null and no print is drawn.
                var theme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes)?.FirstOrDefault(f => f.IsSelected);

                // A new Bitmap(w, h) starts fully transparent, so without a palette background the
                // empty areas stay transparent.
                response = new Bitmap(1200, 1800);
                using (Graphics gr = Graphics.FromImage(response))
                {
                    using (var brush = GetBrush(pallet?.Foreground))
                    // ✅ Filtreleri sırayla uygula
                    using (var img1 = FilterImage(slots[0].Path, request.FilterType))
                    using (var img2 = FilterImage(slots[1].Path, request.FilterType))
                    using (var img3 = FilterImage(slots[2].Path, request.FilterType))
                    using (var img4 = FilterImage(slots[3].Path, request.FilterType))
                    {
                        // Clearing must happen before the theme print, otherwise it would erase
                        // it.
                        if (pallet != null && !string.IsNullOrEmpty(pallet.Background))
                            gr.Clear(ColorTranslator.FromHtml(pallet.Background));

                        // The theme is stretched to the full 1200×1800 canvas, so its transparent
                        // areas let the palette background show through.
                        if (!string.IsNullOrEmpty(theme?.Print))
                            using (Image printImage = new Bitmap(theme.Print))
                                gr.DrawImage(printImage, 0, 0, 1200, 1800);

                        // Set after the background layers so it applies to the photos, text and
                        // stickers drawn next.
                        gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                        // Rows are 433 px apart (229, 662, 1095, 1528) and the right column is 587
                        // px to the right of the left one, so img1 to img4 form the same strip
                        // twice.
                        var destRects = new (Bitmap Img, Point Dest)[]
                        {
                            (img1, new Point(306, 229)),
                            (img2, new Point(306, 662)),
                            (img3, new Point(306, 1095)),
                            (img4, new Point(306, 1528)),
                            (img1, new Point(893, 229)),
                            (img2, new Point(893, 662)),
                            (img3, new Point(893, 1095)),
                            (img4, new Point(893, 1528))
                        };

                        foreach (var (img, pt) in destRects)
                            DrawCapturedImage(gr, img, pt, new Size(562, 408), 50, false, true);

                        // Previews leave out the logo, the text and the QR code.
                        if (!request.IsPreview)
                        {
                            // The logo is read from its path on every call and disposed once both
                            // copies are drawn.
                            using (var logoBmp = new Bitmap(MainViewModel.Instance.PrintPaperLogo))
                            {
                                DrawOverlay(gr, logoBmp, new Point(300, 1762));
                                DrawOverlay(gr, logoBmp, new Point(900, 1762));
                            }

                            // All three lines share x = 1188 and are rotated 270°, so they run
                            // along the right edge at y = 1460, 883 and 306.
                            DrawTextCentered(gr, request.Text, _font14, brush, new PointF(1188, 1460), 270f);
                            DrawTextCentered(gr, MainViewModel.Instance.Device.DeviceName, _font14, brush, new PointF(1188, 883), 270f);
                            // With no barcode only the domain is printed; with barcode "AB12" it
                            // becomes DomainName + "/AB12".
                            var barcodeText = string.IsNullOrWhiteSpace(request.Barcode)
                                ? ApiHandler.DomainName
                                : ApiHandler.DomainName + "/" + request.Barcode;
                            DrawTextCentered(gr, barcodeText, _font14, brush, new PointF(1188, 306), 270f);
                        }

                        // Sticker overlays
                        var selectedStickers = (request.SelectedMenu.StickerCategories?
                            .SelectMany(c => c.Stickers)
                            .Where(f => f.IsSelected && f.SlotIndex.HasValue)
                            .OrderBy(f => f.SlotIndex.Value)
                            .ToList()) ?? new List<StickerModel>();
                        // Stickers are drawn after everything else so they sit on top; several
                        // stickers with the same slot index are all drawn, and indices other than
                        // 0 to 3 draw nothing.
                        foreach (var item in selectedStickers)
                        {
                            using (var sticker = new Bitmap(item.Sticker))
                            {
                                // Each pair is 600 px apart horizontally, one copy per half of the
                                // sheet; slots 1 and 3 sit on the right side of their half and
                                // slots 0 and 2 on the left.
                                if (item.SlotIndex == 0)
                                {
                                    DrawOverlay(gr, sticker, new Point(68, 391), new Size(150, 150));
                                    DrawOverlay(gr, sticker, new Point(668, 391), new Size(150, 150));
                                }
                                if (item.SlotIndex == 1)
                                {
                                    DrawOverlay(gr, sticker, new Point(532, 823), new Size(150, 150));
                                    DrawOverlay(gr, sticker, new Point(1132, 823), new Size(150, 150));
                                }
                                if (item.SlotIndex == 2)
                                {
                                    DrawOverlay(gr, sticker, new Point(68, 1257), new Size(150, 150));
                                    DrawOverlay(gr, sticker, new Point(668, 1257), new Size(150, 150));
                                }
                                if (item.SlotIndex == 3)
                                {
                                    DrawOverlay(gr, sticker, new Point(532, 1689), new Size(150, 150));
                                    DrawOverlay(gr, sticker, new Point(1132, 1689), new Size(150, 150));
                                }
                            }
                        }
                    }
                }

                // Made after the Graphics is disposed and returned separately rather than drawn
                // onto the sheet.
                Bitmap barcode = request.IsPreview ? null : GenerateQRCode(request.Barcode, 130, 130);

                // The caller receives the canvas and QR bitmaps and is responsible for disposing
                // them.
                return new ImageProcessResponse
                {
                    Success = true,
                    Image = response,
                    QR = barcode,
                    Message = "Success",
                };
            }
            catch (Exception ex)
            {
                // A failure in loading, filtering, drawing or QR generation all end here, and the
                // half-drawn canvas is released before the error response is returned.
                response?.Dispose();
                return new ImageProcessResponse
                {
                    Success = false,
                    Message = "Error: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Nine photos fill a 3×3 grid once; the setup, layering order and error handling follow
        /// SelfiPrime.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiMix(ImageProcessRequest request)
        {
            Bitmap response = null;
            try
            {
                // All nine slots are read, so the slot list must have at least nine entries with a
                // Path.
                var slots = BuildCapturedSlots(request.Captureds, 9);

                var pallet = request.SelectedMenu.Pallets?.FirstOrDefault(f => f.IsSelected);
                var theme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes)?.FirstOrDefault(f => f.IsSelected);

                response = new Bitmap(1200, 1800);
                using (Graphics gr = Graphics.FromImage(response))
                {
                    using (var brush = GetBrush(pallet?.Foreground))
                    using (var img1 = FilterImage(slots[0].Path, request.FilterType))
                    using (var img2 = FilterImage(slots[1].Path, request.FilterType))
                    using (var img3 = FilterImage(slots[2].Path, request.FilterType))
                    using (var img4 = FilterImage(slots[3].Path, request.FilterType))
                    using (var img5 = FilterImage(slots[4].Path, request.FilterType))
                    using (var img6 = FilterImage(slots[5].Path, request.FilterType))
                    using (var img7 = FilterImage(slots[6].Path, request.FilterType))
                    using (var img8 = FilterImage(slots[7].Path, request.FilterType))
                    using (var img9 = FilterImage(slots[8].Path, request.FilterType))
                    {
                        if (pallet != null && !string.IsNullOrEmpty(pallet.Background))
                            gr.Clear(ColorTranslator.FromHtml(pallet.Background));

                        if (!string.IsNullOrEmpty(theme?.Print))
                            using (Image printImage = new Bitmap(theme.Print))
                                gr.DrawImage(printImage, 0, 0, 1200, 1800);

                        gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                        // Filled column by column: img1 to img3 go down the left column, img4 to
                        // img6 the middle and img7 to img9 the right; columns sit at x 212, 600
                        // and 989 and rows at y 414, 899 and 1384 (485 px apart).
                        var destRects = new (Bitmap Img, Point Dest)[]
                        {
                            (img1, new Point(212, 414)),
                            (img2, new Point(212, 899)),
                            (img3, new Point(212, 1384)),
                            (img4, new Point(600, 414)),
                            (img5, new Point(600, 899)),
                            (img6, new Point(600, 1384)),
                            (img7, new Point(989, 414)),
                            (img8, new Point(989, 899)),
                            (img9, new Point(989, 1384)),
                        };

                        foreach (var (img, pt) in destRects)
                            DrawCapturedImage(gr, img, pt, new Size(354, 450), 50, false, true);

                        if (!request.IsPreview)
                        {
                            // Only one centred logo, unlike the two copies in SelfiPrime.
                            using (var logoBmp = new Bitmap(MainViewModel.Instance.PrintPaperLogo))
                                DrawOverlay(gr, logoBmp, new Point(600, 1700));

                            // Same rotated text as SelfiPrime, but at x = 1180 instead of 1188.
                            DrawTextCentered(gr, request.Text, _font14, brush, new PointF(1180, 1460), 270f);
                            DrawTextCentered(gr, MainViewModel.Instance.Device.DeviceName, _font14, brush, new PointF(1180, 883), 270f);

                            var barcodeText = string.IsNullOrWhiteSpace(request.Barcode)
                                ? ApiHandler.DomainName
                                : ApiHandler.DomainName + "/" + request.Barcode;
                            DrawTextCentered(gr, barcodeText, _font14, brush, new PointF(1180, 306), 270f);
                        }

                        // Sticker overlays
                        var selectedStickers = (request.SelectedMenu.StickerCategories?
                            .SelectMany(c => c.Stickers)
                            .Where(f => f.IsSelected && f.SlotIndex.HasValue)
                            .OrderBy(f => f.SlotIndex.Value)
                            .ToList()) ?? new List<StickerModel>();
                        // Each selected sticker is drawn once at 130×130; indices outside 0 to 8
                        // draw nothing.
                        foreach (var item in selectedStickers)
                        {
                            using (var bmp = new Bitmap(item.Sticker))
                            {
                                // Sticker positions go row by row: slots 0 to 2 at y = 560, slots
                                // 3 to 5 at y = 1060 and shifted 200 px left, and slots 6 to 8 at
                                // y = 1560.
                                if (item.SlotIndex == 0) DrawOverlay(gr, bmp, new Point(320, 560), new Size(130, 130));
                                if (item.SlotIndex == 1) DrawOverlay(gr, bmp, new Point(700, 560), new Size(130, 130));
                                if (item.SlotIndex == 2) DrawOverlay(gr, bmp, new Point(1080, 560), new Size(130, 130));
                                if (item.SlotIndex == 3) DrawOverlay(gr, bmp, new Point(120, 1060), new Size(130, 130));
                                if (item.SlotIndex == 4) DrawOverlay(gr, bmp, new Point(500, 1060), new Size(130, 130));
                                if (item.SlotIndex == 5) DrawOverlay(gr, bmp, new Point(880, 1060), new Size(130, 130));
                                if (item.SlotIndex == 6) DrawOverlay(gr, bmp, new Point(320, 1560), new Size(130, 130));
                                if (item.SlotIndex == 7) DrawOverlay(gr, bmp, new Point(700, 1560), new Size(130, 130));
                                if (item.SlotIndex == 8) DrawOverlay(gr, bmp, new Point(1080, 1560), new Size(130, 130));
                            }
                        }
                    }
                }

                // A preview returns a null QR, so callers must handle QR being null.
                Bitmap barcode = request.IsPreview ? null : GenerateQRCode(request.Barcode, 130, 130);

                return new ImageProcessResponse
                {
                    Success = true,
                    Image = response,
                    QR = barcode,
                    Message = "Success",
                };
            }
            catch (Exception ex)
            {
                // Any exception up to and including QR generation disposes the canvas, so no Image
                // is returned with a failure.
                response?.Dispose();
                return new ImageProcessResponse
                {
                    Success = false,
                    Message = "Error: " + ex.Message
                };
            }
        }
    }
}
