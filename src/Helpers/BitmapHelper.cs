/*
 * Center-crops a bitmap to a requested aspect ratio. It keeps the full width when the ratio
 * allows; otherwise it keeps the full height. It draws the chosen region into a new bitmap that
 * the caller owns. The source bitmap is left untouched.
 */
using System.Drawing;

namespace SelfUI.Helpers
{
    /// <summary>
    /// Bitmap kırpma yardımcıları.
    /// </summary>
    public static class BitmapHelper
    {
        /// <summary>
        /// Görüntünün ortasından width:height oranında en büyük parçayı kesip yeni bir Bitmap olarak döner.
        /// </summary>
        public static Bitmap CropToAspect(Bitmap source, int width, int height)
        {
            int cropWidth = source.Width;
            // The long cast keeps the product from overflowing int. Example: a 4000x3000 source
            // with a 2:3 ratio gives 4000*3/2 = 6000 > 3000. Height is then clamped to 3000 and
            // width becomes 3000*2/3 = 2000. A zero width or height throws DivideByZeroException.
            int cropHeight = (int)((long)source.Width * height / width);
            if (cropHeight > source.Height)
            {
                cropHeight = source.Height;
                cropWidth = (int)((long)source.Height * width / height);
            }

            // In the example above, the region starts at x = (4000-2000)/2 = 1000 and y = 0, so
            // equal margins are dropped from both sides.
            var area = new Rectangle((source.Width - cropWidth) / 2, (source.Height - cropHeight) / 2, cropWidth, cropHeight);
            var result = new Bitmap(cropWidth, cropHeight);
            using (var graphics = Graphics.FromImage(result))
            {
                graphics.DrawImage(source, new Rectangle(0, 0, cropWidth, cropHeight), area, GraphicsUnit.Pixel);
            }
            return result;
        }
    }
}
