/*
 * Builds the printable images for two photo booth modes. ProcessPhotoBooth sends the last captured
 * photo, with four size values chosen by decupeCode, to a remote biometric service and decodes the
 * image and QR it returns. ProcessPhotoBoothAi composes a 1200x1800 canvas locally: background,
 * theme print, a large main photo (AI-generated outside preview), a small tag copy of the filtered
 * original, then logo, text lines and stickers. Both methods report failure through
 * ImageProcessResponse rather than throwing, and a successful result hands its bitmaps to the
 * caller.
 */
using AForge.Imaging.Filters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using SelfUI.Models;
using SelfUI.ViewModel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SelfUI.Handlers
{
    public static partial class ImageHandler
    {

        /// <summary>
        /// Uploads the last capture to ApiHandler.ProcessBiometricPhotoAsync and maps the JSON
        /// reply to a response; an unknown decupeCode, a null reply, a false status or any
        /// exception all end as Success = false.
        /// </summary>
        public static async Task<ImageProcessResponse> ProcessPhotoBooth(ImageProcessRequest request, string decupeCode, string countryCode, string deviceName)
        {
            try
            {
                // Each code maps to four integers that are sent as strings in array order; "NIST",
                // for example, sends "590", "590", "386", "70".
                var passportSizeDict = new Dictionary<string, int[]>()
                {
                    { "BIO", new int[] { 590, 708, 440, 95 } },
                    { "VES", new int[] { 532, 708, 342, 70 } },
                    { "NIST", new int[] { 590, 590, 386, 70 } },
                    { "SCH28", new int[] { 414, 532, 386, 70 } },
                    { "SCH", new int[] { 414, 532, 406, 56 } },
                    { "CA", new int[] { 590, 826, 390, 118 } },
                    { "IR", new int[] { 530, 535, 300, 120 } },
                    { "SCH4", new int[] { 414, 532, 386, 70 } }
                };

                // A code missing from the table skips the API call entirely and falls through to
                // the generic failure below.
                if (passportSizeDict.TryGetValue(decupeCode, out var size) && size.Length == 4)
                {
                    var photoUrl = $"{ApiHandler.DomainURL}digital-photo?photo_id={request.ImageId}";
                    var base64 = ConvertToBase64(request.Captureds.Last().Path);
                    // The date part is formatted as day.month.year from the local clock when the
                    // request is made.
                    var tagText = $"{countryCode} - {decupeCode} | {DateTime.Now:dd.MM.yyyy} | {deviceName}";
                    var base64Logo = ConvertToBase64(MainViewModel.Instance.PrintPaperLogo);

                    var response = await ApiHandler.ProcessBiometricPhotoAsync(MainViewModel.Instance.Device.Id, base64, decupeCode, size[0].ToString(), size[1].ToString(), size[2].ToString(), size[3].ToString(), tagText, base64Logo, photoUrl);

                    if (response != null)
                    {
                        bool isSuccess = false;
                        // "Status" is checked before "success", both case-insensitively; if
                        // neither key exists, isSuccess stays false.
                        if (response.TryGetValue("Status", StringComparison.OrdinalIgnoreCase, out var statusToken)) isSuccess = statusToken.Value<bool>();
                        else if (response.TryGetValue("success", StringComparison.OrdinalIgnoreCase, out var successToken)) isSuccess = successToken.Value<bool>();

                        if (isSuccess)
                        {
                            // The reply's "Base64Captured" becomes the image and "Base64Email"
                            // becomes the QR bitmap.
                            return new ImageProcessResponse
                            {
                                Success = true,
                                Image = Base64ToImage(response.Value<string>("Base64Captured")),
                                QR = Base64ToImage(response.Value<string>("Base64Email")),
                                Message = "Image processed successfully"
                            };

                        }
                    }
                }

                return new ImageProcessResponse { Success = false, Image = null, Message = "An error occurred" };
            }
            catch (Exception ex)
            {
                // Exceptions from encoding, the API call or decoding are folded into the message
                // instead of propagating.
                return new ImageProcessResponse { Success = false, Message = $"Error: {ex.Message}" };
            }
        }

        /// <summary>
        /// Preview mode skips the AI call, logo, text lines and QR, so it needs no network access.
        /// </summary>
        public static async Task<ImageProcessResponse> ProcessPhotoBoothAi(ImageProcessRequest request)
        {
            // Declared outside the try so the catch can dispose a partly built canvas.
            Bitmap canvas = null;
            try
            {
                if (request.SelectedMenu == null)
                {
                    return new ImageProcessResponse
                    {
                        Success = false,
                        Message = "Lütfen bir pano seçiniz."
                    };
                }

                // Only the first slot's Path is used below.
                var capturedSlots = BuildCapturedSlots(request.Captureds, 1);

                // Palette and theme may be null; later drawing then skips the background colour
                // and the print layer.
                PalleteModel palette = request.SelectedMenu.Pallets?.FirstOrDefault(f => f.IsSelected);
                ThemeModel theme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes)?.FirstOrDefault(f => f.IsSelected);

                // All positions and sizes below are in this fixed 1200x1800 space; 600 is half the
                // width.
                canvas = new Bitmap(1200, 1800);

                string imagePath = capturedSlots[0].Path;
                Bitmap aiCropped = null;

                if (!request.IsPreview)
                {
                    int targetWidth = 1120;
                    int targetHeight = 1520;
                    string base64Original = "";

                    // The photo is scaled and cropped to 1120x1520 and JPEG-encoded, so the AI
                    // service receives the same shape the main slot draws.
                    using (var originalBmp = new Bitmap(imagePath))
                    using (var exactCropped = CropCenter(ScaleToFill(originalBmp, targetWidth, targetHeight), targetWidth, targetHeight))
                    using (var ms = new MemoryStream())
                    {
                        exactCropped.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                        base64Original = Convert.ToBase64String(ms.ToArray());
                    }

                    var aiResult = await ApiHandler.GenerateAiImageAsync(MainViewModel.Instance.Device.Id, (int)request.SelectedMenu.Type, base64Original, targetWidth, targetHeight);

                    if (!string.IsNullOrEmpty(aiResult))
                    {
                        // Carriage returns, line feeds and spaces are removed first, so wrapped or
                        // padded base64 still decodes.
                        aiCropped = Base64ToImage(aiResult.Replace("\r", "").Replace("\n", "").Replace(" ", ""));
                    }
                    else
                    {
                        // The canvas is not returned on this path, so it is disposed here.
                        canvas.Dispose();
                        return new ImageProcessResponse
                        {
                            Success = false,
                            Message = "Yapay zeka işlemi tamamlanamadı veya sunucuya ulaşılamadı. Lütfen tekrar deneyin."
                        };
                    }
                }

                Bitmap filteredCropped = FilterImage(imagePath, request.FilterType);
                // In preview aiCropped is null, so the filtered original also fills the main slot.
                Bitmap filteredAi = aiCropped != null ? aiCropped : filteredCropped;

                using (Graphics g = Graphics.FromImage(canvas))
                {
                    // Brushes
                    Brush textBrush = GetBrush(palette?.Foreground);

                    try
                    {
                        // These using blocks release both source bitmaps after drawing; filteredAi
                        // aliases one of them and needs no disposal of its own. A null aiCropped
                        // is allowed in a using.
                        using (Bitmap filteredCroppedRef = filteredCropped)
                        using (Bitmap aiCroppedRef = aiCropped)
                        {
                            // 1. Background & Print
                            if (palette != null && !string.IsNullOrEmpty(palette.Background)) g.Clear(ColorTranslator.FromHtml(palette.Background));
                            // Layers are drawn in order, background, print, main photo, tag, logo
                            // and text, stickers, so each one covers the ones before it.
                            if (!string.IsNullOrEmpty(theme?.Print))
                            {
                                using (Bitmap printImg = new Bitmap(theme.Print))
                                    g.DrawImage(printImg, 0, 0, 1200, 1800);
                            }

                            // 2. Main Photo & Tag
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            int mainWidth = 1120;
                            int mainHeight = 1520;
                            int mainRadius = 60;

                            Point mainPos = new Point(600, 800);

                            // Outside preview the main slot shows the AI result.
                            using (Bitmap mainToDraw = CropCenter(ScaleToFill(filteredAi, mainWidth, mainHeight), mainWidth, mainHeight))
                            {
                                DrawCapturedImage(g, mainToDraw, mainPos, new Size(mainWidth, mainHeight), mainRadius, false, true);
                            }

                            // Tag Overlay
                            int tagWidth = 224;
                            int tagHeight = 304;
                            int tagRadius = 20;

                            Point tagPos = new Point(190, 1370);

                            // The tag always uses the filtered original, even when an AI image
                            // fills the main slot.
                            using (Bitmap tagToDraw = CropCenter(ScaleToFill(filteredCropped, tagWidth, tagHeight), tagWidth, tagHeight))
                            {
                                DrawCapturedImage(g, tagToDraw, tagPos, new Size(tagWidth, tagHeight), tagRadius, false, true);
                            }

                            // 3. Logo & Text
                            if (!request.IsPreview)
                            {
                                using (Bitmap logoImg = new Bitmap(MainViewModel.Instance.PrintPaperLogo))
                                {
                                    // Fits the logo inside a 400x150 box, then shrinks it to 70%.
                                    // An 800x200 logo gives min(0.5, 0.75) * 0.7 = 0.35, so it is
                                    // drawn at 280x70.
                                    float ratio = Math.Min(400f / logoImg.Width, 150f / logoImg.Height) * 0.7f;
                                    int w = (int)(logoImg.Width * ratio);
                                    int h = (int)(logoImg.Height * ratio);
                                    DrawOverlay(g, logoImg, new Point(600, 1680), new Size(w, h), false);
                                }
                                // The three text lines share x = 1185 and the same 270 argument
                                // and differ only in y.
                                DrawTextCentered(g, request.Text, _font14, textBrush, new PointF(1185, 1460), 270);
                                DrawTextCentered(g, MainViewModel.Instance.Device.DeviceName, _font14, textBrush, new PointF(1185, 883), 270);

                                // A blank or whitespace barcode shows the domain alone; barcode
                                // "AB12" gives DomainName + "/AB12".
                                string qrLabel = string.IsNullOrWhiteSpace(request.Barcode)
                                    ? ApiHandler.DomainName
                                    : $"{ApiHandler.DomainName}/{request.Barcode}";

                                DrawTextCentered(g, qrLabel, _font14, textBrush, new PointF(1185, 306), 270);
                            }

                            // 4. Stickers
                            List<StickerModel> selectedStickers = request.SelectedMenu.StickerCategories
                            ?.SelectMany(c => c.Stickers)
                            ?.Where(f => f.IsSelected && f.SlotIndex.HasValue)
                            ?.OrderBy(f => f.SlotIndex.Value)
                            ?.ToList() ?? new List<StickerModel>();

                            // The list holds only selected stickers that have a SlotIndex, ordered
                            // by it, and is empty when there are no categories. Slots 0 to 2 have
                            // positions; any other index loads the bitmap but draws nothing.
                            foreach (var sticker in selectedStickers)
                            {
                                using (Bitmap stickerImg = new Bitmap(sticker.Sticker))
                                {
                                    if (sticker.SlotIndex == 0) DrawOverlay(g, stickerImg, new Point(120, 150), new Size(190, 190), false);
                                    if (sticker.SlotIndex == 1) DrawOverlay(g, stickerImg, new Point(1080, 550), new Size(190, 190), false);
                                    if (sticker.SlotIndex == 2) DrawOverlay(g, stickerImg, new Point(1080, 1350), new Size(190, 190), false);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Runs whether or not drawing throws.
                        textBrush?.Dispose();
                    }
                }

                // A 130x130 QR is produced from the barcode only outside preview.
                Bitmap generatedQr = request.IsPreview
                    ? null
                    : GenerateQRCode(request.Barcode, 130, 130);

                // On success the canvas is not disposed here; the caller receives it with the QR.
                return new ImageProcessResponse()
                {
                    Success = true,
                    Image = canvas,
                    QR = generatedQr,
                    Message = "Success"
                };
            }
            catch (Exception ex)
            {
                // Null when the exception came before the canvas was created.
                canvas?.Dispose();
                return new ImageProcessResponse { Success = false, Message = $"Sistem Hatası: {ex.Message}" };
            }
        }
    }
}
