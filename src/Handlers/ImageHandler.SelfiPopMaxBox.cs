/*
 * Builds 1200x1800 print pages from captured photos: SelfiPop lays out two photos as two identical
 * columns, SelfiMax fills the page with one photo, and SelfiBox places four photos in a 2x2 grid.
 * Each of these three picks the selected palette and theme, clears to the palette background,
 * stretches the theme print over the page, then draws the filtered captures into fixed slots.
 * Outside preview it adds the paper logo and rotated text lines and makes a QR bitmap. Selected
 * stickers come last, so they sit on top. Vintage simply forwards to SelfiBoom.
 */
using AForge.Imaging;
using QRCoder;
using SelfUI.Models;
using SelfUI.ViewModel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;

namespace SelfUI.Handlers
{
    public static partial class ImageHandler
    {
        /// <summary>
        /// Two captures, each drawn twice: the left 600-pixel half and the right half get the same
        /// photos, text, logo and stickers, always offset by exactly 600 pixels in x.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiPop(ImageProcessRequest request)
        {
            // Declared outside the try so the catch can dispose a half-drawn page; on success the
            // bitmap passes to the response and is not disposed here.
            Bitmap targetBitmap = null;
            // Any exception (too few captures, a bad colour string, a missing file) ends in a
            // Success=false response carrying the message, with no image and no QR.
            try
            {
                // Indexes 0 and 1 are read below, so the list must hold at least two entries; a
                // shorter list makes the indexer throw and the catch report failure.
                List<CapturedModel> capturedLocations = BuildCapturedSlots(request.Captureds, 2);
                // With no palette list or nothing selected this is null: the background clear is
                // skipped, leaving the new bitmap's transparent pixels, and GetBrush receives
                // null.
                PalleteModel selectedPallet = request.SelectedMenu.Pallets?.FirstOrDefault(f => f.IsSelected);
                // Themes from every category are flattened, so the first selected theme in
                // category order wins.
                ThemeModel selectedTheme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes).FirstOrDefault(f => f.IsSelected);

                targetBitmap = new Bitmap(1200, 1800);
                using (var gTarget = Graphics.FromImage(targetBitmap))
                {
                    using var brushForeground = GetBrush(selectedPallet?.Foreground);

                    // Each capture is loaded and filtered once, though it is drawn in two slots.
                    using var image1 = FilterImage(capturedLocations[0].Path, request.FilterType);
                    using var image2 = FilterImage(capturedLocations[1].Path, request.FilterType);

                    // Order matters: clear first, then the theme print, then the photos, so photos
                    // cover the theme and the theme covers the plain colour.
                    if (selectedPallet != null && !string.IsNullOrEmpty(selectedPallet.Background))
                        gTarget.Clear(ColorTranslator.FromHtml(selectedPallet.Background));

                    // The theme is stretched to the full page whatever its own size.
                    if (!string.IsNullOrEmpty(selectedTheme?.Print))
                    {
                        using var backgroundTop = new Bitmap(selectedTheme.Print);
                        gTarget.DrawImage(backgroundTop, 0, 0, 1200, 1800);
                    }

                    // Set after the backgrounds, so it affects only the slot, overlay and text
                    // drawing that follows.
                    gTarget.SmoothingMode = SmoothingMode.AntiAlias;

                    // x=300 and x=900 are the middles of the two 600-pixel halves; image1 sits at
                    // y=480 and image2 at y=1220 in both halves, which keeps them identical.
                    var slots = new[]
                    {
                        (Image: image1, Center: new Point(300, 480)),
                        (Image: image2, Center: new Point(300, 1220)),
                        (Image: image1, Center: new Point(900, 480)),
                        (Image: image2, Center: new Point(900, 1220))
                    };

                    foreach (var slot in slots)
                        DrawCapturedImage(gTarget, slot.Image, slot.Center, new Size(550, 700));

                    // Preview skips the logo, the text lines and, further down, the QR code.
                    if (!request.IsPreview)
                    {
                        using (var paperLogo = new Bitmap(MainViewModel.Instance.PrintPaperLogo))
                        {
                            DrawOverlay(gTarget, paperLogo, new Point(300, 1730));
                            DrawOverlay(gTarget, paperLogo, new Point(900, 1730));
                        }
                        // Rotated 270 degrees near each half's right edge (x=592 is 8 pixels
                        // inside 600); the y values 1460, 883 and 306 are 577 apart, stacking
                        // three labels along that edge.
                        DrawTextCentered(gTarget, request.Text, _font14, brushForeground, new PointF(592, 1460), 270);
                        DrawTextCentered(gTarget, request.Text, _font14, brushForeground, new PointF(1192, 1460), 270);
                        DrawTextCentered(gTarget, MainViewModel.Instance.Device.DeviceName, _font14, brushForeground, new PointF(592, 883), 270);
                        DrawTextCentered(gTarget, MainViewModel.Instance.Device.DeviceName, _font14, brushForeground, new PointF(1192, 883), 270);

                        // Empty or whitespace Barcode prints DomainName alone; Barcode "AB12"
                        // prints DomainName + "/AB12".
                        string barcode = string.IsNullOrWhiteSpace(request.Barcode) ? ApiHandler.DomainName : $"{ApiHandler.DomainName}/{request.Barcode}";
                        DrawTextCentered(gTarget, barcode, _font14, brushForeground, new PointF(592, 306), 270);
                        DrawTextCentered(gTarget, barcode, _font14, brushForeground, new PointF(1192, 306), 270);
                    }

                    // Only selected stickers with a slot index are kept, ordered by slot; a null
                    // category list gives an empty list. OrderBy is stable, so two stickers
                    // sharing a slot draw in source order, the later on top.
                    var selectedStickers = request.SelectedMenu.StickerCategories?
                        .SelectMany(c => c.Stickers)
                        .Where(f => f.IsSelected && f.SlotIndex != null)
                        .OrderBy(f => f.SlotIndex.Value).ToList() ?? new List<StickerModel>();

                    foreach (var selectedSticker in selectedStickers)
                    {
                        // Loaded for every kept sticker, even when its slot index matches no
                        // position below.
                        using var editSticker = new Bitmap(selectedSticker.Sticker);

                        // Pos-1
                        if (selectedSticker.SlotIndex == 0)
                        {
                            // Slot 0 at x=68 and x=668, the same spot in each half.
                            DrawOverlay(gTarget, editSticker, new Point(68, 830), new Size(150, 150));
                            DrawOverlay(gTarget, editSticker, new Point(668, 830), new Size(150, 150));
                        }
                        // Pos-2
                        if (selectedSticker.SlotIndex == 1)
                        {
                            // Slot 1 at x=532 and x=1132, again 600 apart.
                            DrawOverlay(gTarget, editSticker, new Point(532, 1570), new Size(150, 150));
                            DrawOverlay(gTarget, editSticker, new Point(1132, 1570), new Size(150, 150));
                        }
                    }
                }

                // Built after the Graphics is released; it encodes request.Barcode itself, not the
                // domain-prefixed text printed on the page.
                Bitmap qr = request.IsPreview ? null : GenerateQRCode(request.Barcode, 130, 130);
                return new ImageProcessResponse { Success = true, Image = targetBitmap, QR = qr, Message = "Success" };
            }
            catch (Exception ex) { targetBitmap?.Dispose(); return new ImageProcessResponse { Success = false, Message = $"Error: {ex.Message}" }; }
        }

        /// <summary>
        /// One capture filling most of the page; text and one sticker slot run along the right
        /// edge.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiMax(ImageProcessRequest request)
        {
            Bitmap targetBitmap = null;
            try
            {
                // Only index 0 is read, so one entry is enough.
                List<CapturedModel> capturedLocations = BuildCapturedSlots(request.Captureds, 1);
                PalleteModel selectedPallet = request.SelectedMenu.Pallets?.FirstOrDefault(f => f.IsSelected);
                ThemeModel selectedTheme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes).FirstOrDefault(f => f.IsSelected);

                targetBitmap = new Bitmap(1200, 1800);
                using (var gTarget = Graphics.FromImage(targetBitmap))
                {
                    using var brushForeground = GetBrush(selectedPallet?.Foreground);
                    using var image = FilterImage(capturedLocations[0].Path, request.FilterType);

                    if (selectedPallet != null && !string.IsNullOrEmpty(selectedPallet.Background))
                        gTarget.Clear(ColorTranslator.FromHtml(selectedPallet.Background));

                    if (!string.IsNullOrEmpty(selectedTheme?.Print))
                    {
                        using var backgroundTop = new Bitmap(selectedTheme.Print);
                        gTarget.DrawImage(backgroundTop, 0, 0, 1200, 1800);
                    }

                    gTarget.SmoothingMode = SmoothingMode.AntiAlias;
                    // x=600 is the page's horizontal middle; the 1120x1500 area covers most of the
                    // page.
                    DrawCapturedImage(gTarget, image, new Point(600, 800), new Size(1120, 1500));

                    if (!request.IsPreview)
                    {
                        using (var paperLogo = new Bitmap(MainViewModel.Instance.PrintPaperLogo))
                        {
                            DrawOverlay(gTarget, paperLogo, new Point(600, 1680));
                        }
                        // x=1185 is 15 pixels inside the right edge; the y values match SelfiPop's
                        // 577-pixel spacing.
                        DrawTextCentered(gTarget, request.Text, _font14, brushForeground, new PointF(1185, 1460), 270);
                        DrawTextCentered(gTarget, MainViewModel.Instance.Device.DeviceName, _font14, brushForeground, new PointF(1185, 883), 270);

                        string barcode = string.IsNullOrWhiteSpace(request.Barcode) ? ApiHandler.DomainName : $"{ApiHandler.DomainName}/{request.Barcode}";
                        DrawTextCentered(gTarget, barcode, _font14, brushForeground, new PointF(1185, 306), 270);
                    }

                    var selectedStickers = request.SelectedMenu.StickerCategories?
                        .SelectMany(c => c.Stickers)
                        .Where(f => f.IsSelected && f.SlotIndex != null)
                        .OrderBy(f => f.SlotIndex.Value).ToList() ?? new List<StickerModel>();

                    foreach (var selectedSticker in selectedStickers)
                    {
                        using var editSticker = new Bitmap(selectedSticker.Sticker);
                        // Only slot 0 is drawn; stickers with other slot indexes are loaded and
                        // discarded.
                        if (selectedSticker.SlotIndex == 0)
                        {
                            DrawOverlay(gTarget, editSticker, new Point(1070, 1470), new Size(150, 150));
                        }
                    }
                }

                // Null in preview, exactly as in SelfiPop.
                Bitmap qr = request.IsPreview ? null : GenerateQRCode(request.Barcode, 130, 130);
                return new ImageProcessResponse { Success = true, Image = targetBitmap, QR = qr, Message = "Success" };
            }
            catch (Exception ex) { targetBitmap?.Dispose(); return new ImageProcessResponse { Success = false, Message = $"Error: {ex.Message}" }; }
        }

        /// <summary>
        /// Four captures in a 2x2 grid, with one logo and one text column on the right edge.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiBox(ImageProcessRequest request)
        {
            Bitmap targetBitmap = null;
            try
            {
                // Indexes 0 to 3 are read, so at least four entries are needed.
                List<CapturedModel> capturedLocations = BuildCapturedSlots(request.Captureds, 4);
                PalleteModel selectedPallet = request.SelectedMenu.Pallets?.FirstOrDefault(f => f.IsSelected);
                ThemeModel selectedTheme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes).FirstOrDefault(f => f.IsSelected);

                targetBitmap = new Bitmap(1200, 1800);
                using (var gTarget = Graphics.FromImage(targetBitmap))
                {
                    using var brushForeground = GetBrush(selectedPallet?.Foreground);

                    using var image1 = FilterImage(capturedLocations[0].Path, request.FilterType);
                    using var image2 = FilterImage(capturedLocations[1].Path, request.FilterType);
                    using var image3 = FilterImage(capturedLocations[2].Path, request.FilterType);
                    using var image4 = FilterImage(capturedLocations[3].Path, request.FilterType);

                    if (selectedPallet != null && !string.IsNullOrEmpty(selectedPallet.Background))
                        gTarget.Clear(ColorTranslator.FromHtml(selectedPallet.Background));

                    if (!string.IsNullOrEmpty(selectedTheme?.Print))
                    {
                        using var backgroundTop = new Bitmap(selectedTheme.Print);
                        gTarget.DrawImage(backgroundTop, 0, 0, 1200, 1800);
                    }

                    gTarget.SmoothingMode = SmoothingMode.AntiAlias;

                    // Centres step 550 pixels in x and y; their averages (600, 900) are the page's
                    // centre, and 520-pixel squares leave 30 pixels between neighbouring cells.
                    var slots = new[]
                    {
                        (Image: image1, Center: new Point(325, 625)),
                        (Image: image2, Center: new Point(875, 625)),
                        (Image: image3, Center: new Point(325, 1175)),
                        (Image: image4, Center: new Point(875, 1175))
                    };

                    foreach (var slot in slots)
                        DrawCapturedImage(gTarget, slot.Image, slot.Center, new Size(520, 520));

                    if (!request.IsPreview)
                    {
                        using (var paperLogo = new Bitmap(MainViewModel.Instance.PrintPaperLogo))
                        {
                            // Centred horizontally below the grid, higher than SelfiMax's logo at
                            // y=1680.
                            DrawOverlay(gTarget, paperLogo, new Point(600, 1630));
                        }

                        DrawTextCentered(gTarget, request.Text, _font14, brushForeground, new PointF(1185, 1460), 270);
                        DrawTextCentered(gTarget, MainViewModel.Instance.Device.DeviceName, _font14, brushForeground, new PointF(1185, 883), 270);

                        string barcode = string.IsNullOrWhiteSpace(request.Barcode) ? ApiHandler.DomainName : $"{ApiHandler.DomainName}/{request.Barcode}";
                        DrawTextCentered(gTarget, barcode, _font14, brushForeground, new PointF(1185, 306), 270);
                    }

                    var selectedStickers = request.SelectedMenu.StickerCategories?
                        .SelectMany(c => c.Stickers)
                        .Where(f => f.IsSelected && f.SlotIndex != null)
                        .OrderBy(f => f.SlotIndex.Value).ToList() ?? new List<StickerModel>();

                    foreach (var selectedSticker in selectedStickers)
                    {
                        using var editSticker = new Bitmap(selectedSticker.Sticker);
                        // The four sticker spots mirror about the page centre: 65+1135=1200 and
                        // 365+1435=1800.
                        if (selectedSticker.SlotIndex == 0) DrawOverlay(gTarget, editSticker, new Point(65, 365), new Size(150, 150));
                        if (selectedSticker.SlotIndex == 1) DrawOverlay(gTarget, editSticker, new Point(1135, 365), new Size(150, 150));
                        if (selectedSticker.SlotIndex == 2) DrawOverlay(gTarget, editSticker, new Point(65, 1435), new Size(150, 150));
                        if (selectedSticker.SlotIndex == 3) DrawOverlay(gTarget, editSticker, new Point(1135, 1435), new Size(150, 150));
                    }
                }

                // Same QR rule as the other layouts: none in preview, else 130x130 from
                // request.Barcode.
                Bitmap qr = request.IsPreview ? null : GenerateQRCode(request.Barcode, 130, 130);
                return new ImageProcessResponse { Success = true, Image = targetBitmap, QR = qr, Message = "Success" };
            }
            catch (Exception ex) { targetBitmap?.Dispose(); return new ImageProcessResponse { Success = false, Message = $"Error: {ex.Message}" }; }
        }

        /// <summary>
        /// Same request in, same response out; the layout is entirely SelfiBoom's.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse Vintage(ImageProcessRequest request)
            => SelfiBoom(request);
    }
}
