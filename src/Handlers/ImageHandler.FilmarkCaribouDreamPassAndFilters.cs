/*
 * Composes photo-booth print sheets from captured photos. Filmark, CaribouStyle and SelfiDream
 * each fetch a fixed number of capture slots, pass every capture through FilterImage and paint the
 * results onto a 1200x1800 canvas over an optional theme background, then add logos, texts,
 * stickers and a QR bitmap. PassPhoto instead draws into a small 315x405 working bitmap and scales
 * it into a large printable copy and a smaller preview copy. Preview requests leave out logos,
 * texts and the QR, and any exception becomes a failed ImageProcessResponse after the partly drawn
 * canvas is disposed. FilterImage runs AForge filters in place on a copy of each photo file.
 */
using AForge.Imaging;
using AForge.Imaging.Filters;
using QRCoder;
using SelfUI.Enums;
using SelfUI.Helpers;
using SelfUI.Models;
using SelfUI.ViewModel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using static SelfUI.BaseFactories.FileBase;

namespace SelfUI.Handlers
{
    public static partial class ImageHandler
    {
        // =====================================================================
        // FILMARK
        // Captures: SLOT0, SLOT1, SLOT2 → 520x520  (3 photos stacked vertically)
        // Print sticker slots: 0, 1, 2
        // =====================================================================
        [LogAspect]
        public static ImageProcessResponse Filmark(ImageProcessRequest request)
        {
            // Declared outside the try so the catch can dispose a half-drawn canvas; on success
            // the caller owns it through the response.
            Bitmap image = null;
            try
            {
                // Slots 0 to 2 are read by index below, so the returned list needs at least three
                // entries or the render fails.
                var slots = BuildCapturedSlots(request.Captureds, 3);
                // Takes the first selected theme across all categories; a null ThemeCategories
                // gives a null theme and the background step is skipped.
                var theme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes).FirstOrDefault(f => f.IsSelected);

                image = new Bitmap(1200, 1800);
                using Graphics graphics = Graphics.FromImage(image);
                using var brush = new SolidBrush(Color.Black);

                // Each FilterImage call returns a new bitmap owned here, released by the using
                // declaration once the method leaves the try.
                using var photo1 = FilterImage(slots[0].Path, request.FilterType);
                using var photo2 = FilterImage(slots[1].Path, request.FilterType);
                using var photo3 = FilterImage(slots[2].Path, request.FilterType);

                // Theme background
                if (!string.IsNullOrEmpty(theme?.Print))
                {
                    using var bg = new Bitmap(theme.Print);
                    // Drawn first and stretched to the full canvas, so everything painted
                    // afterwards covers it.
                    graphics.DrawImage(bg, 0, 0, 1200, 1800);
                }

                graphics.SmoothingMode = SmoothingMode.AntiAlias;

                // Three captured slots — stacked vertically
                var capturedPositions = new (Bitmap img, Point pos)[]
                {
                    (photo1, new Point(300, 300)),
                    (photo2, new Point(300, 860)),
                    (photo3, new Point(300, 1420))
                };
                // The three 520x520 photos share x=300 and step down by 560 (300, 860, 1420),
                // leaving 40 pixels between frames.
                foreach (var (img, pos) in capturedPositions)
                    DrawCapturedImage(graphics, img, pos, new Size(520, 520));

                // Preview renders skip logos, texts and the QR; the stickers below are drawn in
                // both modes.
                if (!request.IsPreview)
                {
                    // Overlay logos
                    using var printPaper = new Bitmap(MainViewModel.Instance.PrintPaperLogo);
                    using var subGroup = new Bitmap(MainViewModel.Instance.SubGroupLogo);
                    DrawOverlay(graphics, printPaper, new Point(122, 1735));
                    DrawOverlay(graphics, subGroup, new Point(477, 1735));

                    // Texts
                    DrawTextCentered(graphics, request.Text, _font16, brush, new PointF(24, 1600), 270);
                    DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, _font16, brush, new PointF(24, 1035), 270);

                    // With a blank barcode the printed text is the bare domain; otherwise the
                    // barcode is appended as a path, e.g. barcode ABC gives DomainName/ABC.
                    string qrUrl = string.IsNullOrWhiteSpace(request.Barcode) ? ApiHandler.DomainName : $"{ApiHandler.DomainName}/{request.Barcode}";
                    DrawTextCentered(graphics, qrUrl, _font16, brush, new PointF(24, 470), 270);
                }

                // Stickers
                var stickers = request.SelectedMenu.StickerCategories?
                    .SelectMany(c => c.Stickers)
                    .Where(f => f.IsSelected && f.SlotIndex.HasValue)
                    .OrderBy(f => f.SlotIndex!.Value)
                    .ToList() ?? new List<StickerModel>();

                // Ordering by slot means a higher index paints last where positions overlap;
                // several selected stickers with the same index all draw at that slot in their
                // original order. A sticker whose index matches no branch still has its file
                // loaded but draws nothing.
                foreach (var stk in stickers)
                {
                    using var ov = new Bitmap(stk.Sticker);
                    if (stk.SlotIndex == 0) DrawOverlay(graphics, ov, new Point(110, 450), new Size(190, 190));
                    if (stk.SlotIndex == 1) DrawOverlay(graphics, ov, new Point(490, 1010), new Size(190, 190));
                    if (stk.SlotIndex == 2) DrawOverlay(graphics, ov, new Point(110, 1560), new Size(190, 190));
                }

                // The null-forgiving operator only silences the compiler; Barcode reaches
                // GenerateQRCode unchanged. Preview responses carry a null QR.
                var qr = request.IsPreview ? null : GenerateQRCode(request.Barcode!, 130, 130);
                return new ImageProcessResponse { Success = true, Image = image, QR = qr, Message = "Success" };
            }
            catch (Exception ex)
            {
                // Releases the partial canvas so a failed render does not return or hold it;
                // photos and graphics already created are disposed by their using declarations as
                // the exception leaves the try.
                image?.Dispose();
                return new ImageProcessResponse { Success = false, Message = $"Error: {ex.Message}" };
            }
        }

        // =====================================================================
        // CARIBOU STYLE
        // Captures: SLOT0, SLOT1 → 520x520  (2 photos, 4 print positions mirrored)
        // Print sticker slots: 0, 1
        // =====================================================================
        [LogAspect]
        public static ImageProcessResponse CaribouStyle(ImageProcessRequest request)
        {
            Bitmap image = null;
            try
            {
                // Only two captures are used; each is drawn twice to fill four print positions.
                var slots = BuildCapturedSlots(request.Captureds, 2);
                var theme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes).FirstOrDefault(f => f.IsSelected);

                image = new Bitmap(1200, 1800);
                using Graphics graphics = Graphics.FromImage(image);
                using var brush = new SolidBrush(Color.Black);

                using var photo1 = FilterImage(slots[0].Path, request.FilterType);
                using var photo2 = FilterImage(slots[1].Path, request.FilterType);

                // Theme background
                if (!string.IsNullOrEmpty(theme?.Print))
                {
                    using var bg = new Bitmap(theme.Print);
                    graphics.DrawImage(bg, 0, 0, 1200, 1800);
                }

                graphics.SmoothingMode = SmoothingMode.AntiAlias;

                // 4 print slots: top-left, bottom-left, top-right, bottom-right (mirrored)
                var capturedPositions = new (Bitmap img, Point pos)[]
                {
                    (photo1, new Point(300,  300)),  // SLOT0 top-left
                    (photo2, new Point(300,  1420)), // SLOT1 bottom-left
                    (photo1, new Point(900,  300)),  // SLOT0 top-right
                    (photo2, new Point(900,  1420)), // SLOT1 bottom-right
                };
                // The right column repeats the left with x shifted by 600 (300 to 900), giving two
                // identical 600-wide strips on one sheet; logos, texts and stickers below use the
                // same 600 offset.
                foreach (var (img, pos) in capturedPositions)
                    DrawCapturedImage(graphics, img, pos, new Size(520, 520));

                if (!request.IsPreview)
                {
                    // Overlay logos
                    using var printPaper = new Bitmap(MainViewModel.Instance.PrintPaperLogo);
                    using var subGroup = new Bitmap(MainViewModel.Instance.SubGroupLogo);
                    DrawOverlay(graphics, printPaper, new Point(122, 1735));
                    DrawOverlay(graphics, subGroup, new Point(477, 1735));
                    // Positions 722 and 1077 are the left-strip logo positions 122 and 477 plus
                    // 600.
                    DrawOverlay(graphics, printPaper, new Point(722, 1735));
                    DrawOverlay(graphics, subGroup, new Point(1077, 1735));

                    // Texts (X: 578 and 1178)
                    DrawTextCentered(graphics, request.Text, _font16, brush, new PointF(578, 1569));
                    // Each text is drawn once per strip, at x 578 and 1178; unlike Filmark and
                    // SelfiDream these calls pass no trailing 270 argument.
                    DrawTextCentered(graphics, request.Text, _font16, brush, new PointF(1178, 1569));
                    DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, _font16, brush, new PointF(578, 1000));
                    DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, _font16, brush, new PointF(1178, 1000));

                    string qrUrl = string.IsNullOrWhiteSpace(request.Barcode) ? ApiHandler.DomainName : $"{ApiHandler.DomainName}/{request.Barcode}";
                    DrawTextCentered(graphics, qrUrl, _font16, brush, new PointF(578, 431));
                    DrawTextCentered(graphics, qrUrl, _font16, brush, new PointF(1178, 431));
                }

                // Stickers
                var stickers = request.SelectedMenu.StickerCategories?
                    .SelectMany(c => c.Stickers)
                    .Where(f => f.IsSelected && f.SlotIndex.HasValue)
                    .OrderBy(f => f.SlotIndex!.Value)
                    .ToList() ?? new List<StickerModel>();

                // Each sticker file is loaded once and drawn on both strips, at x 110 and 710;
                // indexes other than 0 and 1 draw nothing here.
                foreach (var stk in stickers)
                {
                    using var ov = new Bitmap(stk.Sticker);
                    if (stk.SlotIndex == 0)
                    {
                        DrawOverlay(graphics, ov, new Point(110, 450), new Size(190, 190));
                        DrawOverlay(graphics, ov, new Point(710, 450), new Size(190, 190));
                    }
                    if (stk.SlotIndex == 1)
                    {
                        DrawOverlay(graphics, ov, new Point(110, 1560), new Size(190, 190));
                        DrawOverlay(graphics, ov, new Point(710, 1560), new Size(190, 190));
                    }
                }

                var qr = request.IsPreview ? null : GenerateQRCode(request.Barcode!, 130, 130);
                return new ImageProcessResponse { Success = true, Image = image, QR = qr, Message = "Success" };
            }
            catch (Exception ex)
            {
                image?.Dispose();
                return new ImageProcessResponse { Success = false, Message = $"Error: {ex.Message}" };
            }
        }

        // =====================================================================
        // SELFI DREAM
        // Captures: SLOT0, SLOT1, SLOT2, SLOT3 → 520x520  (4 photos, 4 print positions)
        // Print sticker slots: 0, 1, 2, 3
        // =====================================================================
        [LogAspect]
        public static async Task<ImageProcessResponse> SelfiDream(ImageProcessRequest request)
        {
            Bitmap image = null;
            try
            {
                // Build slots — SelfiDream has 4 slots (0,1,2,3)
                var slots = BuildCapturedSlots(request.Captureds, 4);
                var theme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes).FirstOrDefault(f => f.IsSelected);

                image = new Bitmap(1200, 1800);
                using Graphics graphics = Graphics.FromImage(image);
                using var brush = new SolidBrush(Color.Black);

                // Theme background
                if (!string.IsNullOrEmpty(theme?.Print))
                {
                    using var bg = new Bitmap(theme.Print);
                    graphics.DrawImage(bg, 0, 0, 1200, 1800);
                }

                // Filtering follows the background here rather than preceding it; the sheet comes
                // out the same because photos are painted only after both steps.
                using var photo1 = FilterImage(slots[0].Path, request.FilterType);
                using var photo2 = FilterImage(slots[1].Path, request.FilterType);
                using var photo3 = FilterImage(slots[2].Path, request.FilterType);
                using var photo4 = FilterImage(slots[3].Path, request.FilterType);

                graphics.SmoothingMode = SmoothingMode.AntiAlias;

                // 4 photos in 4 positions
                var capturedPositions = new (Bitmap img, Point pos)[]
                {
                    (photo1, new Point(300, 300)),
                    (photo2, new Point(300, 860)),
                    (photo3, new Point(300, 1420)),
                    (photo4, new Point(900, 300))
                };
                // Three photos fill the left column as in Filmark and the fourth opens the right
                // column at (900, 300).
                foreach (var (img, pos) in capturedPositions)
                    DrawCapturedImage(graphics, img, pos, new Size(520, 520));

                if (!request.IsPreview)
                {
                    // Overlay logos
                    using var printPaper = new Bitmap(MainViewModel.Instance.PrintPaperLogo);
                    using var subGroup = new Bitmap(MainViewModel.Instance.SubGroupLogo);
                    DrawOverlay(graphics, printPaper, new Point(122, 1735));
                    DrawOverlay(graphics, subGroup, new Point(477, 1735));

                    // Texts
                    DrawTextCentered(graphics, request.Text, _font16, brush, new PointF(24, 1600), 270);
                    DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, _font16, brush, new PointF(24, 1035), 270);

                    string qrUrl = string.IsNullOrWhiteSpace(request.Barcode) ? ApiHandler.DomainName : $"{ApiHandler.DomainName}/{request.Barcode}";
                    DrawTextCentered(graphics, qrUrl, _font16, brush, new PointF(24, 470), 270);
                }

                // Stickers
                var stickers = request.SelectedMenu.StickerCategories?
                    .SelectMany(c => c.Stickers)
                    .Where(f => f.IsSelected && f.SlotIndex.HasValue)
                    .OrderBy(f => f.SlotIndex!.Value)
                    .ToList() ?? new List<StickerModel>();

                // Sticker slots follow the photos: slots 0 to 2 share x=110 down the left column
                // (y 450, 1010, 1560) and slot 3 sits at (710, 450) beside the fourth photo.
                foreach (var stk in stickers)
                {
                    using var ov = new Bitmap(stk.Sticker);
                    if (stk.SlotIndex == 0) DrawOverlay(graphics, ov, new Point(110, 450), new Size(190, 190));
                    if (stk.SlotIndex == 1) DrawOverlay(graphics, ov, new Point(110, 1010), new Size(190, 190));
                    if (stk.SlotIndex == 2) DrawOverlay(graphics, ov, new Point(110, 1560), new Size(190, 190));
                    if (stk.SlotIndex == 3) DrawOverlay(graphics, ov, new Point(710, 450), new Size(190, 190));
                }

                var qr = request.IsPreview ? null : GenerateQRCode(request.Barcode!, 130, 130);
                return new ImageProcessResponse { Success = true, Image = image, QR = qr, Message = "Success" };
            }
            catch (Exception ex)
            {
                image?.Dispose();
                return new ImageProcessResponse { Success = false, Message = $"Error: {ex.Message}" };
            }
        }

        // =====================================================================
        // PASS PHOTO
        // Captures: SLOT0 & SLOT1 → 502x596  (2 identical passport photos)
        // No Print stickers for this style
        // =====================================================================
        [LogAspect]
        public static async Task<ImageProcessResponse> PassPhoto(
            ImageProcessRequest request,
            string decupeCode,
            string countryCode,
            string deviceName)
        {
            // Declared outside the try so the catch can dispose it.
            Bitmap printableBitmap = null;
            try
            {
                var slots = BuildCapturedSlots(request.Captureds, 2);
                var theme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes).FirstOrDefault(f => f.IsSelected);

                // Every size here derives from this unit: photoW = (int)(45*11.4) = 513, photoH =
                // (int)(45*13.6) = 612, and the working canvas is 45*7 by 45*9 = 315x405.
                const int size = 45;
                int photoW = (int)(size * 11.4);
                int photoH = (int)(size * 13.6);

                using var passBitmap = new Bitmap(size * 7, size * 9);
                using var graphics = Graphics.FromImage(passBitmap);
                using var brush = new SolidBrush(Color.Black);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;

                using var photo1 = FilterImage(slots[0].Path, request.FilterType);
                using var photo2 = FilterImage(slots[1].Path, request.FilterType);

                // Background fill
                if (!string.IsNullOrEmpty(theme?.Print))
                {
                    // OnLoad caching reads the whole file during EndInit, then BitmapFromSource
                    // converts it for GDI+ drawing; a Print value that is not an absolute path or
                    // URI makes the Uri constructor throw and the method fails.
                    var bgImg = new BitmapImage();
                    bgImg.BeginInit();
                    bgImg.UriSource = new Uri(theme.Print);
                    bgImg.CacheOption = BitmapCacheOption.OnLoad;
                    bgImg.EndInit();
                    using var bg = BitmapFromSource(bgImg);
                    graphics.DrawImage(bg, 0, 0, size * 7, size * 9);
                }

                // Two identical passport photos
                using (var img1 = BitmapHelper.CropToAspect(photo1, 502, 596))
                    graphics.DrawImage(img1, size * 2, size * 2, photoW, photoH);

                using (var img2 = BitmapHelper.CropToAspect(photo2, 502, 596))
                    graphics.DrawImage(img2, size * 2, size * 42 / 10f, photoW, photoH);

                // Stickers
                if (!request.IsPreview)
                {
                    var stickers = request.SelectedMenu.StickerCategories?
                        .SelectMany(c => c.Stickers)
                        .Where(f => f.IsSelected && f.SlotIndex.HasValue)
                        .OrderBy(f => f.SlotIndex!.Value)
                        .ToList() ?? new List<StickerModel>();

                    foreach (var stk in stickers)
                    {
                        using var ov = new Bitmap(stk.Sticker);
                        if (stk.SlotIndex == 0) graphics.DrawImage(ov, 100, 250, 225, 225);
                        if (stk.SlotIndex == 1) graphics.DrawImage(ov, 100, 349, 225, 225);
                    }
                }

                // The print copy is 1756x2364 with the whole working canvas scaled up to fill it,
                // so every later draw uses print-sized coordinates.
                printableBitmap = new Bitmap(439 * 4, 591 * 4);
                using var printGraphics = Graphics.FromImage(printableBitmap);
                printGraphics.DrawImage(passBitmap, 0, 0, 439 * 4, 591 * 4);

                if (!request.IsPreview)
                {
                    // size1 = 135 is the print-side unit; each rotated text box is size1*2 by
                    // size1/2 = 270x67 after integer division.
                    int size1 = size * 3;
                    // Requires at least four characters and keeps the first four as two pairs,
                    // e.g. 1234XY gives "12 34"; a shorter or null code throws and a failed
                    // response is returned.
                    string registrationCode = $"{decupeCode[0]}{decupeCode[1]} {decupeCode[2]}{decupeCode[3]}";

                    var brush1 = new SolidBrush(Color.Black);
                    // Integer arithmetic: 45*2/5 = 18 points.
                    var font = new Font("Courier New", size * 2 / 5, System.Drawing.FontStyle.Bold);

                    // Each block translates to its anchor, rotates 270 degrees, draws at the
                    // origin, then undoes rotation before translation; undoing in the other order
                    // leaves a residual offset that shifts every later block. This anchor is
                    // (135*15, 135*19) = (2025, 2565).
                    printGraphics.TranslateTransform(size1 * 15, size1 * 19);
                    printGraphics.RotateTransform(270);
                    printGraphics.DrawString(registrationCode, font, brush1, new RectangleF(0, 0, size1 * 2, size1 / 2), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                    printGraphics.RotateTransform(-270);
                    printGraphics.TranslateTransform(-size1 * 15, -size1 * 19);

                    // Anchor x = 135*11/2 - 230 = 742 - 230 = 512 with integer division, y = 135.
                    printGraphics.TranslateTransform(size1 * 11 / 2 - 230, size1 * 1);
                    printGraphics.RotateTransform(270);
                    printGraphics.DrawString(countryCode, font, brush1, new RectangleF(0, 0, size1 * 2, size1 / 2), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                    printGraphics.RotateTransform(-270);
                    printGraphics.TranslateTransform(-size1 * 11 / 2 + 230, -size1);

                    // qrUrl only decides whether the QR is drawn; the QR image itself is generated
                    // from request.Barcode at 180x180.
                    string qrUrl = string.IsNullOrWhiteSpace(request.Barcode) ? ApiHandler.DomainName : $"{ApiHandler.DomainName}/{request.Barcode}";
                    using var qr = GenerateQRCode(request.Barcode, 60 * 3, 60 * 3);

                    // QR anchor is (135*12 - 40, 135) = (1580, 135), rotated like the text blocks.
                    printGraphics.TranslateTransform(size1 * 12 - 40, size1);
                    printGraphics.RotateTransform(270);
                    if (!string.IsNullOrWhiteSpace(qrUrl)) printGraphics.DrawImage(qr, 0, 0, 60 * 3, 60 * 3);
                    printGraphics.RotateTransform(-270);
                    printGraphics.TranslateTransform(-size1 * 12 + 40, -size1);

                    // Switches to white 33-point text for the device name, disposing the previous
                    // brush and font before reassigning them.
                    brush1.Dispose();
                    brush1 = new SolidBrush(System.Drawing.Color.White);
                    font.Dispose();
                    font = new Font("Courier New", 11 * 3, System.Drawing.FontStyle.Bold);

                    // Anchor is (742 - 300, 2565/2 + 30) = (442, 1312); the name is lower-cased
                    // before drawing.
                    printGraphics.TranslateTransform(size1 * 11 / 2 - 300, size1 * 19 / 2 + 30);
                    printGraphics.RotateTransform(270);
                    printGraphics.DrawString(deviceName.ToLower(), font, brush1, new RectangleF(0, 0, size1 * 2, size1 / 2), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                    printGraphics.RotateTransform(-270);
                    printGraphics.TranslateTransform(-size1 * 11 / 2 + 300, -size1 * 19 / 2 - 30);
                    brush1.Dispose();
                    font.Dispose();
                }
                printGraphics.Dispose();

                // The 1004x1192 preview is scaled from the working canvas, not from the print
                // copy, so the registration code, country, QR and device name drawn above never
                // appear on it.
                Bitmap image = new Bitmap(502 * 2, 596 * 2);
                Graphics graphics2 = Graphics.FromImage(image);
                graphics2.DrawImage(passBitmap, 0, 0, 502 * 2, 596 * 2);
                graphics2.Dispose();

                // PrintableImage is filled instead of QR; both bitmaps become the caller's to
                // dispose.
                return new ImageProcessResponse { Success = true, Image = image, PrintableImage = printableBitmap, Message = "Success" };
            }
            catch (Exception ex)
            {
                printableBitmap?.Dispose();
                return new ImageProcessResponse { Success = false, Message = $"Error: {ex.Message}" };
            }
        }

        // =====================================================================
        // FILTERS
        // =====================================================================
        [LogAspect]
        public static Bitmap FilterImage(string path, FILTER_TYPES type)
        {
            // The file bitmap is disposed on exit and only the clone is returned, so every filter
            // case edits the copy and the caller owns the result.
            using var original = new Bitmap(path);
            Bitmap filtered = (Bitmap)original.Clone();
            try
            {
                // Filters in a case run in sequence on the same pixels, so reordering them changes
                // the output. NORMAL and any value not listed return the unfiltered copy.
                switch (type)
                {
                    case FILTER_TYPES.NORMAL:
                        break;
                    case FILTER_TYPES.RETRO:
                        // RETRO replaces the colour copy with the new bitmap from MakeGrayScale
                        // and disposes the copy it replaces.
                        var gray = MakeGrayScale(filtered);
                        filtered.Dispose();
                        filtered = gray;
                        break;
                    case FILTER_TYPES.FILM:
                        new ContrastCorrection(-20).ApplyInPlace(filtered);
                        new BrightnessCorrection(-5).ApplyInPlace(filtered);
                        new GammaCorrection(1.1).ApplyInPlace(filtered);
                        new HueModifier(-10).ApplyInPlace(filtered);
                        AddFilmGrain(filtered, 14);
                        break;

                    case FILTER_TYPES.ROSE:
                        new Sepia().ApplyInPlace(filtered);
                        new HueModifier(18).ApplyInPlace(filtered);
                        new BrightnessCorrection(8).ApplyInPlace(filtered);
                        new ContrastCorrection(-10).ApplyInPlace(filtered);
                        break;
                    case FILTER_TYPES.VINTAGE:
                        new ContrastCorrection(-12).ApplyInPlace(filtered);
                        new GammaCorrection(1.05).ApplyInPlace(filtered);
                        new HueModifier(10).ApplyInPlace(filtered);
                        new BrightnessCorrection(4).ApplyInPlace(filtered);
                        new GaussianBlur(0.4).ApplyInPlace(filtered);  // subtle soft edges
                        break;

                    case FILTER_TYPES.TEAL:
                        new ContrastCorrection(5).ApplyInPlace(filtered);
                        new BrightnessCorrection(-5).ApplyInPlace(filtered);
                        new HueModifier(-25).ApplyInPlace(filtered);
                        new GammaCorrection(0.92).ApplyInPlace(filtered);
                        break;

                    case FILTER_TYPES.FADE:
                        new ContrastCorrection(-15).ApplyInPlace(filtered);
                        new HueModifier(6).ApplyInPlace(filtered);
                        new BrightnessCorrection(-3).ApplyInPlace(filtered);
                        new GammaCorrection(1.08).ApplyInPlace(filtered);
                        new GaussianBlur(0.3).ApplyInPlace(filtered);     // softness
                        break;
                }
            }
            catch
            {
                // If any filter throws, for example on a pixel format it does not accept, the
                // partly filtered copy is dropped and a fresh clone of the original is returned,
                // so a filter error leaves the layout with an unfiltered photo instead of failing
                // it.
                filtered.Dispose();
                return (Bitmap)original.Clone();
            }
            return filtered;
        }

        [LogAspect]
        public static Bitmap MakeGrayScale(Bitmap original)
        {
            // The red, green and blue weights sum to 1.0, so white stays 255 and pure red
            // (255,0,0) becomes about 76; Apply returns a new bitmap and leaves the input as it
            // was.
            Grayscale filter = new Grayscale(0.3, 0.59, 0.11);
            return filter.Apply(original);
        }

        [LogAspect]
        public static Bitmap MakeSepia(Bitmap original)
        {
            // A same-sized new bitmap receives one draw of the original through the colour matrix;
            // the caller owns the result.
            Bitmap sepiaImage = new Bitmap(original.Width, original.Height);
            using (Graphics g = Graphics.FromImage(sepiaImage))
            {
                // GDI+ treats each pixel as a row vector times this matrix, so each column yields
                // one output channel: new red = 0.393R + 0.769G + 0.189B. White gives 1.351, 1.203
                // and 0.937, clamped to 255, 255 and about 239; the alpha row is identity and the
                // last row adds no offset.
                System.Drawing.Imaging.ColorMatrix sepiaMatrix = new System.Drawing.Imaging.ColorMatrix(new float[][] {
                    new float[] { 0.393f, 0.349f, 0.272f, 0, 0 },
                    new float[] { 0.769f, 0.686f, 0.534f, 0, 0 },
                    new float[] { 0.189f, 0.168f, 0.131f, 0, 0 },
                    new float[] { 0,      0,      0,      1, 0 },
                    new float[] { 0,      0,      0,      0, 1 }
                });
                using (ImageAttributes attributes = new ImageAttributes())
                {
                    attributes.SetColorMatrix(sepiaMatrix);
                    // Source and destination rectangles both cover the full original at 1:1
                    // pixels, so only colours change.
                    g.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height),
                        0, 0, original.Width, original.Height, GraphicsUnit.Pixel, attributes);
                }
            }
            return sepiaImage;
        }
    }
}
