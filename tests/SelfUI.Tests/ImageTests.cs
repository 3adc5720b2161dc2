/*
 * Checks ImageHandler's pixel results. It covers filters, grayscale, QR code geometry, slot
 * filling, theme layers and scale and crop sizes. The filter and theme tests draw small two-colour
 * images into temporary files and sample set pixels. The QR test walks diagonals in from three
 * corners and checks for the 1:1:3:1:1 dark/light run pattern of a QR finder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using SelfUI.Enums;
using SelfUI.Handlers;
using Xunit;

namespace SelfUI.Tests
{
    public class ImageTests
    {
        /// <summary>
        /// Returns a 60×40 image whose left half (x 0–29) is left and whose right half (x 30–59) is
        /// right. It is saved in PNG format despite the .jpg name, and PNG is lossless, so colours
        /// read back exactly.
        /// </summary>
        private static string SavePhoto(Color left, Color right)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
            using (var bitmap = new Bitmap(60, 40, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(left);
                    using (var brush = new SolidBrush(right))
                        g.FillRectangle(brush, 30, 0, 30, 40);
                }
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// Samples row 20, the middle of the 40-pixel height. x=10 lies in the left half and x=50
        /// in the right half.
        /// </summary>
        private static Color Pixel(FILTER_TYPES type, string path, int x)
        {
            using (var filtered = ImageHandler.FilterImage(path, type))
                return filtered.GetPixel(x, 20);
        }

        [Fact]
        public void FiltersChangePixelsAsTheirNamesSay()
        {
            var dark = Color.FromArgb(40, 90, 160);
            var light = Color.FromArgb(220, 200, 180);
            string path = SavePhoto(dark, light);
            try
            {
                // NORMAL must leave the pixel exactly as drawn.
                Assert.Equal(dark.ToArgb(), Pixel(FILTER_TYPES.NORMAL, path, 10).ToArgb());

                var retro = Pixel(FILTER_TYPES.RETRO, path, 10);
                Assert.True(retro.R == retro.G && retro.G == retro.B);

                var rose = Pixel(FILTER_TYPES.ROSE, path, 10);
                Assert.True(rose.R > rose.B, "ROSE warms a blue pixel");

                var fadeDark = Pixel(FILTER_TYPES.FADE, path, 10);
                var fadeLight = Pixel(FILTER_TYPES.FADE, path, 50);
                // FADE must shrink the brightness gap between the dark and light halves.
                Assert.True(fadeLight.GetBrightness() - fadeDark.GetBrightness() < light.GetBrightness() - dark.GetBrightness(), "FADE lowers contrast");

                // These filters are only required to change the dark pixel, not in any given
                // direction.
                foreach (var type in new[] { FILTER_TYPES.FILM, FILTER_TYPES.VINTAGE, FILTER_TYPES.TEAL })
                    Assert.NotEqual(dark.ToArgb(), Pixel(type, path, 10).ToArgb());
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void GrayscaleGivesNewGrayBitmapAndKeepsOriginal()
        {
            using (var original = new Bitmap(4, 4, PixelFormat.Format24bppRgb))
            {
                original.SetPixel(1, 1, Color.FromArgb(200, 50, 10));
                using (var gray = ImageHandler.MakeGrayScale(original))
                {
                    var pixel = gray.GetPixel(1, 1);
                    // The 89–91 range allows for rounding. Only R and B are compared with each
                    // other, and G is not checked.
                    Assert.InRange(pixel.R, 89, 91);
                    Assert.Equal(pixel.R, pixel.B);
                }
                // The source keeps its red value of 200, so MakeGrayScale returns a new bitmap and
                // does not edit its input.
                Assert.Equal(200, original.GetPixel(1, 1).R);
            }
        }

        /// <summary>
        /// Dark/light run lengths along a diagonal from a corner, after the light (or transparent) margin.
        /// </summary>
        private static List<int> DiagonalRuns(Bitmap image, int x0, int y0, int dx, int dy)
        {
            var runs = new List<int>();
            bool? dark = null;
            // Half the width takes a corner walk to the image centre, which covers the finder in
            // that corner.
            for (int i = 0; i < image.Width / 2; i++)
            {
                var pixel = image.GetPixel(x0 + dx * i, y0 + dy * i);
                // A pixel counts as dark only if it is mostly opaque (A > 128) and has brightness
                // below 0.5. Transparent margin pixels count as light.
                bool isDark = pixel.A > 128 && pixel.GetBrightness() < 0.5f;
                // Light pixels before the first dark one are the margin and are not counted.
                if (dark == null && !isDark)
                    continue;
                // On the first dark pixel, dark is still null and does not equal true, so a new
                // run starts instead of indexing an empty list.
                if (dark == isDark)
                    runs[runs.Count - 1]++;
                else
                    runs.Add(1);
                dark = isDark;
            }
            return runs;
        }

        private static bool IsFinderPattern(List<int> runs)
        {
            if (runs.Count < 5)
                return false;
            // The five runs 1:1:3:1:1 add up to 7 modules. For runs 10,10,30,10,10 the module is
            // 80/7 ≈ 11.43. The middle run differs from 3×11.43 ≈ 34.3 by 4.3, within 0.6×11.43 ≈
            // 6.9, so the runs match.
            double module = runs.Take(5).Sum() / 7.0;
            int[] ratio = { 1, 1, 3, 1, 1 };
            return ratio.Select((r, i) => Math.Abs(runs[i] - r * module) <= module * 0.6).All(ok => ok);
        }

        [Fact]
        public void QrCodesHaveAskedSizeAndThreeFinderPatterns()
        {
            var codes = new[] { (ImageHandler.GenerateQRCode("AB12CD34", 400, 400), 400), (ImageHandler.GeneratePhoneQRCode(Guid.NewGuid(), 4, 420, 420), 420) };
            foreach (var (qr, size) in codes)
            {
                using (qr)
                {
                    Assert.Equal(new Size(size, size), qr.Size);
                    int last = qr.Width - 1;
                    Assert.True(IsFinderPattern(DiagonalRuns(qr, 0, 0, 1, 1)));
                    Assert.True(IsFinderPattern(DiagonalRuns(qr, last, 0, -1, 1)));
                    Assert.True(IsFinderPattern(DiagonalRuns(qr, 0, last, 1, -1)));
                    // QR codes have finder patterns in only three corners, so the bottom-right
                    // diagonal must fail the check.
                    Assert.False(IsFinderPattern(DiagonalRuns(qr, last, last, -1, -1)));
                }
            }
        }

        [Fact]
        public void PrintSlotsFollowSlotIndexAndAreAlwaysFilled()
        {
            var first = new SelfUI.Models.CapturedModel { Path = "a.jpg", IsSelected = true, SlotIndex = 2 };
            var second = new SelfUI.Models.CapturedModel { Path = "b.jpg", IsSelected = true, SlotIndex = 0 };
            var unselected = new SelfUI.Models.CapturedModel { Path = "c.jpg", IsSelected = false };

            // Only the selected captures are used. second (SlotIndex 0) and first (SlotIndex 2)
            // land in their slots, and the other two of the four slots are filled with one of
            // those two.
            var slots = ImageHandler.BuildCapturedSlots(new List<SelfUI.Models.CapturedModel> { first, unselected, second }, 4);

            Assert.Equal(4, slots.Count);
            Assert.Same(second, slots[0]);
            Assert.Same(first, slots[2]);
            Assert.All(slots, slot => Assert.Contains(slot.Path, new[] { "a.jpg", "b.jpg" }));
        }

        [Fact]
        public void ThemeLayerComesFromTheSelectedThemeOnly()
        {
            // The photo is blue, the print white and the unselected theme's layer red. The
            // selected theme has no Layer, so a red pixel in the result would mean the other
            // theme's layer was drawn.
            string photo = SavePhoto(Color.Blue, Color.Blue);
            string print = SavePhoto(Color.White, Color.White);
            string otherLayer = SavePhoto(Color.Red, Color.Red);
            try
            {
                var selected = new SelfUI.Models.ThemeModel { Print = print, IsSelected = true };
                var other = new SelfUI.Models.ThemeModel { Print = print, Layer = otherLayer };
                var menu = new SelfUI.Models.MenuModel();
                menu.ThemeCategories.Add(new SelfUI.Models.ThemeCategoryModel { Themes = { selected, other } });
                var request = new SelfUI.Models.ImageProcessRequest { SelectedMenu = menu, IsPreview = true, Captureds = new List<SelfUI.Models.CapturedModel> { new SelfUI.Models.CapturedModel { Path = photo } } };

                foreach (Func<SelfUI.Models.ImageProcessRequest, SelfUI.Models.ImageProcessResponse> layout in new Func<SelfUI.Models.ImageProcessRequest, SelfUI.Models.ImageProcessResponse>[] { ImageHandler.SelfiRetro, ImageHandler.SelfiLove })
                {
                    SelfUI.Models.ImageProcessResponse response;
                    // Mono cannot load MainViewModel (WPF fields): the first compile of a layout throws, later ones leave out its print-only branch.
                    try { response = layout(request); }
                    catch (TypeLoadException) { response = layout(request); }

                    Assert.True(response.Success, response.Message);
                    using (response.Image)
                        Assert.Equal(Color.White.ToArgb(), response.Image.GetPixel(20, 1760).ToArgb());
                }
            }
            finally
            {
                File.Delete(photo);
                File.Delete(print);
                File.Delete(otherLayer);
            }
        }

        [Fact]
        public void CaptureScaleAndCropsGiveTheLayoutSize()
        {
            using (var frame = new Bitmap(1920, 1080))
            {
                using (var g = Graphics.FromImage(frame))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.Black, 0, 0, 1920, 200);
                }
                // For a proportional fill of 1920×1080 into 500×600, height governs: 600/1080
                // gives a width of about 1067, so only the height is exact.
                using (var scaled = ImageHandler.ScaleToFill(frame, 500, 600))
                {
                    Assert.Equal(600, scaled.Height);
                    Assert.True(scaled.Width >= 500);
                    using (var centre = ImageHandler.CropCenter(scaled, 500, 600))
                    using (var top = ImageHandler.CropWithVerticalOffset(scaled, 500, 600, 0f))
                    {
                        Assert.Equal(new Size(500, 600), centre.Size);
                        Assert.Equal(new Size(500, 600), top.Size);
                        // Offset 0 keeps the top edge, where the 200-row black band scales to
                        // roughly 111 rows. This makes row 5 dark.
                        Assert.True(top.GetPixel(250, 5).GetBrightness() < 0.2f);
                    }
                }
                // For 1200×300 the width governs: 1200/1920 = 0.625 gives a height of 675, which
                // is then cropped to 300 starting 0.35 of the way down the spare height.
                using (var wide = ImageHandler.ScaleToFill(frame, 1200, 300))
                using (var crop = ImageHandler.CropWithVerticalOffset(wide, 1200, 300, 0.35f))
                {
                    Assert.Equal(1200, wide.Width);
                    Assert.Equal(new Size(1200, 300), crop.Size);
                }
            }
        }
    }
}
