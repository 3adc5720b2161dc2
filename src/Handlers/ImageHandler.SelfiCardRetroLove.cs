/*
 * Builds a 1200x1800 print image from two, three or four captured photos. All three layouts work
 * the same way: pick the selected palette and theme, clear to the background colour, stretch the
 * theme print over the canvas, draw the filtered photos, and add logos, text and a QR code only
 * when the request is not a preview. SelfiRetro and SelfiLove also draw a theme layer over the
 * photos, and SelfiCard and SelfiRetro place stickers by slot. On success the caller receives the
 * bitmap and QR image; on any exception the partly drawn bitmap is disposed and a failure response
 * with the message is returned.
 */
using AForge.Imaging.Filters;
using AutoUpdaterDotNET;
using MethodDecorator.Fody.Interfaces;
using Newtonsoft.Json;
using QRCoder;
using SelfUI.Models;
using SelfUI.ViewModel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SelfUI.Handlers
{
    public static partial class ImageHandler
    {
        /// <summary>
        /// Two-photo card layout: a dashed line at y=900 splits the sheet into two halves, and each
        /// half holds one photo plus its own copy of the logo, text and sticker.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiCard(ImageProcessRequest request)
        {
            // Declared outside the try so the catch can dispose a half-built bitmap; on success it
            // is handed to the caller undisposed.
            Bitmap image = null;
            try
            {
                // Only indexes 0 and 1 are read below, so at least two slots must come back.
                var captureds = BuildCapturedSlots(request.Captureds, requiredCount: 2);
                // Null when the palette list is null or nothing is selected; later steps then skip
                // the background clear, and GetBrush receives a null foreground.
                var selectedPalette = request.SelectedMenu.Pallets?.FirstOrDefault(f => f.IsSelected);
                var selectedTheme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes).FirstOrDefault(f => f.IsSelected);

                var width = 1200;
                var height = 1800;
                image = new Bitmap(width, height);
                using var graphics = Graphics.FromImage(image);

                // The brush, filtered photos and graphics are disposed when the try block exits,
                // after the response is built but without touching the returned bitmap.
                using var brush = GetBrush(selectedPalette?.Foreground);
                using var image1 = FilterImage(captureds[0].Path, request.FilterType);
                using var image2 = FilterImage(captureds[1].Path, request.FilterType);

                // clear the image and fill it with the background color.
                if (selectedPalette != null && !string.IsNullOrEmpty(selectedPalette.Background)) graphics.Clear(ColorTranslator.FromHtml(selectedPalette.Background));

                // draw the print image
                if (!string.IsNullOrEmpty(selectedTheme?.Print))
                {
                    // Drawn after the clear, so the background colour shows only where the print
                    // is transparent; the print is stretched to 1200x1800 whatever its own size.
                    using var print1 = new Bitmap(selectedTheme.Print);
                    graphics.DrawImage(print1, 0, 0, width, height);
                }

                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The y values 450 and 1350 are the midpoints of the top and bottom halves either
                // side of the dashed line at 900, and x 625 is the same for both.
                DrawCapturedImage(graphics, image1, new Point(625, 450), new Size(800, 1050), 50, true, true);
                DrawCapturedImage(graphics, image2, new Point(625, 1350), new Size(800, 1050), 50, true, true);
                // Previews skip the logo, text and QR steps, leaving only the background, photos,
                // divider and stickers.
                if (!request.IsPreview)
                {
                    using var logo1 = new Bitmap(MainViewModel.Instance.PrintPaperLogo);
                    DrawOverlay(graphics, logo1, new Point(65, 450), null, true);
                    DrawOverlay(graphics, logo1, new Point(65, 1350), null, true);
                    DrawTextCentered(graphics, request.Text, _font14, brush, new PointF(205, 875));
                    DrawTextCentered(graphics, request.Text, _font14, brush, new PointF(205, 1776));
                    DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, _font14, brush, new PointF(625, 875));
                    DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, _font14, brush, new PointF(625, 1776));
                    // An empty or whitespace barcode gives the bare domain; a barcode "A1" gives
                    // domain + "/A1". This text is printed, but the QR below is built from
                    // request.Barcode alone.
                    var qrContent = string.IsNullOrWhiteSpace(request.Barcode) ? ApiHandler.DomainName : $"{ApiHandler.DomainName}/{request.Barcode}";
                    DrawTextCentered(graphics, qrContent, _font14, brush, new PointF(1045, 875));
                    DrawTextCentered(graphics, qrContent, _font14, brush, new PointF(1045, 1776));
                }

                // Drawn after the photos and logos so the cut line stays visible across the full
                // width.
                using var blackPen = new Pen(Color.Black, 3) { DashStyle = DashStyle.Dash };
                graphics.DrawLine(blackPen, 0, 900, 1200, 900);

                // A null category list gives an empty list, so no stickers are drawn. Stickers
                // without a SlotIndex are dropped, and ordering by slot fixes which sticker is
                // drawn on top when two share a slot.
                var stickers = request.SelectedMenu.StickerCategories?
                    .SelectMany(c => c.Stickers)
                    .Where(f => f.IsSelected && f.SlotIndex.HasValue)
                    .OrderBy(f => f.SlotIndex.Value)
                    .ToList() ?? new List<StickerModel>();

                foreach (var sticker in stickers)
                {
                    using var stickerImage = new Bitmap(sticker.Sticker);
                    // Only slots 0 and 1 map to a position; stickers with any other slot index are
                    // loaded but not drawn. Slot 1 sits 905 pixels below slot 0.
                    if (sticker.SlotIndex == 0) DrawOverlay(graphics, stickerImage, new Point(255, 750), new Size(190, 190), true);
                    if (sticker.SlotIndex == 1) DrawOverlay(graphics, stickerImage, new Point(255, 1655), new Size(190, 190), true);
                }
                
                // No QR image is generated for previews, so QR is null in that response.
                var imageBarcode = request.IsPreview ? null : GenerateQRCode(request.Barcode, 130, 130);
                return new ImageProcessResponse() { Success = true, Image = image, QR = imageBarcode, Message = "Success" };
            }
            catch (Exception ex)
            {
                // Only the bitmap needs explicit disposal here; the using declarations release the
                // other resources as the exception leaves the try block.
                image?.Dispose();
                return new ImageProcessResponse() { Success = false, Message = "Error: " + ex.Message };
            }
        }

        /// <summary>
        /// Three-photo strip layout drawn twice side by side, so one sheet cut down the middle
        /// gives two identical strips.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiRetro(ImageProcessRequest request)
        {
            Bitmap image = null;
            try
            {
                // Indexes 0 to 2 are read below.
                var captureds = BuildCapturedSlots(request.Captureds, requiredCount: 3);
                var selectedPalette = request.SelectedMenu.Pallets?.FirstOrDefault(f => f.IsSelected);
                var selectedTheme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes).FirstOrDefault(f => f.IsSelected);

                var width = 1200;
                var height = 1800;
                image = new Bitmap(width, height);
                using var graphics = Graphics.FromImage(image);

                using var brush = GetBrush(selectedPalette?.Foreground);
                using var image1 = FilterImage(captureds[0].Path, request.FilterType);
                using var image2 = FilterImage(captureds[1].Path, request.FilterType);
                using var image3 = FilterImage(captureds[2].Path, request.FilterType);

                // clear the image and fill it with the background color.
                if (selectedPalette != null && !string.IsNullOrEmpty(selectedPalette.Background)) graphics.Clear(ColorTranslator.FromHtml(selectedPalette.Background));

                // draw the print image
                if (!string.IsNullOrEmpty(selectedTheme?.Print))
                {
                    using var print1 = new Bitmap(selectedTheme.Print);
                    graphics.DrawImage(print1, 0, 0, width, height);
                }
                
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The same three photos fill column x=300 and then column x=900, 600 apart (half
                // the width). Rows sit at y 306, 883 and 1460, each 577 below the one before.
                foreach (var (img, point) in new[] { (image1, new Point(300, 306)), (image2, new Point(300, 883)), (image3, new Point(300, 1460)), (image1, new Point(900, 306)), (image2, new Point(900, 883)), (image3, new Point(900, 1460)) }) DrawCapturedImage(graphics, img, point, new Size(530, 542), 0, false, true);
                // The layer goes on after the photos so its frame art covers their edges; the
                // print went underneath.
                if (!string.IsNullOrEmpty(selectedTheme?.Layer))
                {
                    using var layer1 = new Bitmap(selectedTheme.Layer);
                    graphics.DrawImage(layer1, 0, 0, width, height);
                }
                if (!request.IsPreview)
                {
                    using var logo1 = new Bitmap(MainViewModel.Instance.PrintPaperLogo);
                    DrawOverlay(graphics, logo1, new Point(300, 1762), null, false);
                    DrawOverlay(graphics, logo1, new Point(900, 1762), null, false);
                    // Rotated 270 degrees into a vertical strip near each column's right edge (x
                    // 585 and 1185, again 600 apart). Text, device name and QR content take the
                    // bottom, middle and top rows.
                    DrawTextCentered(graphics, request.Text, _font14, brush, new PointF(585, 1460), 270);
                    DrawTextCentered(graphics, request.Text, _font14, brush, new PointF(1185, 1460), 270);
                    DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, _font14, brush, new PointF(585, 883), 270);
                    DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, _font14, brush, new PointF(1185, 883), 270);
                    var qrContent = string.IsNullOrWhiteSpace(request.Barcode) ? ApiHandler.DomainName : $"{ApiHandler.DomainName}/{request.Barcode}";
                    DrawTextCentered(graphics, qrContent, _font14, brush, new PointF(585, 306), 270);
                    DrawTextCentered(graphics, qrContent, _font14, brush, new PointF(1185, 306), 270);
                }
                
                var stickers = request.SelectedMenu.StickerCategories?
                    .SelectMany(c => c.Stickers)
                    .Where(f => f.IsSelected && f.SlotIndex.HasValue)
                    .OrderBy(f => f.SlotIndex.Value)
                    .ToList() ?? new List<StickerModel>();

                // Each slot is drawn once per column, with the second copy 600 pixels to the right
                // so both strips match.
                foreach (var sticker in stickers)
                {
                    using var stickerImage = new Bitmap(sticker.Sticker);
                    if (sticker.SlotIndex == 0)
                    {
                        DrawOverlay(graphics, stickerImage, new Point(110, 510), new Size(190, 190), false);
                        DrawOverlay(graphics, stickerImage, new Point(710, 510), new Size(190, 190), false);
                    }
                    if (sticker.SlotIndex == 1)
                    {
                        DrawOverlay(graphics, stickerImage, new Point(490, 1070), new Size(190, 190), false);
                        DrawOverlay(graphics, stickerImage, new Point(1090, 1070), new Size(190, 190), false);
                    }
                    // Slots other than 0, 1 and 2 are ignored.
                    if (sticker.SlotIndex == 2)
                    {
                        DrawOverlay(graphics, stickerImage, new Point(110, 1630), new Size(190, 190), false);
                        DrawOverlay(graphics, stickerImage, new Point(710, 1630), new Size(190, 190), false);
                    }
                }
                
                var imageBarcode = request.IsPreview ? null : GenerateQRCode(request.Barcode, 130, 130);
                return new ImageProcessResponse() { Success = true, Image = image, QR = imageBarcode, Message = "Success" };
            }
            catch (Exception ex)
            {
                image?.Dispose();
                return new ImageProcessResponse() { Success = false, Message = "Error: " + ex.Message };
            }
        }
        
        /// <summary>
        /// Four-photo strip layout, again two identical columns 600 pixels apart. This layout has
        /// no sticker step, so selected stickers are not drawn.
        /// </summary>
        [LogAspect]
        public static ImageProcessResponse SelfiLove(ImageProcessRequest request)
        {
            Bitmap image = null;
            try
            {
                // Indexes 0 to 3 are read below.
                var captureds = BuildCapturedSlots(request.Captureds, requiredCount: 4);
                var selectedPalette = request.SelectedMenu.Pallets?.FirstOrDefault(f => f.IsSelected);
                var selectedTheme = request.SelectedMenu.ThemeCategories?.SelectMany(c => c.Themes).FirstOrDefault(f => f.IsSelected);
                
                var width = 1200;
                var height = 1800;
                image = new Bitmap(width, height);
                using var graphics = Graphics.FromImage(image);

                using var brush = GetBrush(selectedPalette?.Foreground);
                using var image1 = FilterImage(captureds[0].Path, request.FilterType);
                using var image2 = FilterImage(captureds[1].Path, request.FilterType);
                using var image3 = FilterImage(captureds[2].Path, request.FilterType);
                using var image4 = FilterImage(captureds[3].Path, request.FilterType);

                // clear the image and fill it with the background color.
                if (selectedPalette != null && !string.IsNullOrEmpty(selectedPalette.Background)) graphics.Clear(ColorTranslator.FromHtml(selectedPalette.Background));

                // draw the print image
                if (!string.IsNullOrEmpty(selectedTheme?.Print))
                {
                    using var print1 = new Bitmap(selectedTheme.Print);
                    graphics.DrawImage(print1, 0, 0, width, height);
                }

                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Rows at y 229, 662, 1095 and 1528 are 433 apart, and each photo is 408 tall.
                foreach (var (img, point) in new[] { (image1, new Point(300, 229)), (image2, new Point(300, 662)), (image3, new Point(300, 1095)), (image4, new Point(300, 1528)), (image1, new Point(900, 229)), (image2, new Point(900, 662)), (image3, new Point(900, 1095)), (image4, new Point(900, 1528)) }) DrawCapturedImage(graphics, img, point, new Size(550, 408), 50, false, true);
                if (!string.IsNullOrEmpty(selectedTheme?.Layer))
                {
                    using var layer1 = new Bitmap(selectedTheme.Layer);
                    graphics.DrawImage(layer1, 0, 0, width, height);
                }
                if (!request.IsPreview)
                {
                    using var logo1 = new Bitmap(MainViewModel.Instance.PrintPaperLogo);
                    DrawOverlay(graphics, logo1, new Point(300, 1762), null, false);
                    DrawOverlay(graphics, logo1, new Point(900, 1762), null, false);
                    // The text positions keep the three-photo strip's y values (1460, 883, 306)
                    // but use x 588 and 1188.
                    DrawTextCentered(graphics, request.Text, _font14, brush, new PointF(588, 1460), 270);
                    DrawTextCentered(graphics, request.Text, _font14, brush, new PointF(1188, 1460), 270);
                    DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, _font14, brush, new PointF(588, 883), 270);
                    DrawTextCentered(graphics, MainViewModel.Instance.Device.DeviceName, _font14, brush, new PointF(1188, 883), 270);
                    var qrContent = string.IsNullOrWhiteSpace(request.Barcode) ? ApiHandler.DomainName : $"{ApiHandler.DomainName}/{request.Barcode}";
                    DrawTextCentered(graphics, qrContent, _font14, brush, new PointF(588, 306), 270);
                    DrawTextCentered(graphics, qrContent, _font14, brush, new PointF(1188, 306), 270);
                }
                
                // As in the other layouts, previews return a null QR and only final renders encode
                // request.Barcode.
                var imageBarcode = request.IsPreview ? null : GenerateQRCode(request.Barcode, 130, 130);
                return new ImageProcessResponse() { Success = true, Image = image, QR = imageBarcode, Message = "Success" };
            }
            catch (Exception ex)
            {
                // Any failure, including a missing photo, theme or logo file, ends here with
                // Success false and the exception message.
                image?.Dispose();
                return new ImageProcessResponse() { Success = false, Message = "Error: " + ex.Message };
            }
        }
    }
}
