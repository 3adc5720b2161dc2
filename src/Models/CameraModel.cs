using System;
using SelfUI.Enums;

namespace SelfUI.Models
{
    /// <summary>
    /// Every setting is held as text and defaults to null. Nothing here parses values or checks
    /// them against the ranges in the member comments, so out-of-range strings are stored as given.
    /// </summary>
    public class CameraModel
    {
        /// <summary>
        /// Settings for both camera families sit side by side on one model. Nothing in this class
        /// ties either group of members to Type, so unused members simply stay null.
        /// </summary>
        public CAMERA_TYPES Type { get; set; }
		
		/// <summary>
		/// EosUtility -> "P" (Program / P modu). "Av", "Tv", "Manual" varyantlarıyla destek sağlayabilir.
		/// </summary>
		public string AEMode { get; set; }
		
		/// <summary>
		/// EosUtility -> "f/7.1" veya ProgramAE erişiminde ilk Av silindi indeksi. P modunda gözardı edilebilir.
		/// </summary>
		public string AvFNumber { get; set; }
		
		/// <summary>
		/// EosUtility -> "ISO200", "ISO400".
		/// </summary>
		public string IsoMode { get; set; }
		
		/// <summary>
		/// EosUtility -> "Daylight", "Cloudy", "Auto".
		/// </summary>
		public string WhiteBalanceMode { get; set; }
		
		/// <summary>
		/// EosUtility -> "+0.3", "0.0".
		/// </summary>
		public string ExposureCompMode { get; set; }
		
		/// <summary>
		/// EosUtility -> "Small", "Large", "RAW".
		/// </summary>
		public string ImageQualityMode { get; set; }
		
		/// <summary>
		/// EosUtility -> "Store_1", "Faithful".
		/// </summary>
		public string PictureStyleMode { get; set; }

		/// <summary>
		/// Logitech Webcam Anti-Flicker -> "50000" (50Hz), "60000" (60Hz).
		/// </summary>
		public string LogitechAntiFlickerMode { get; set; }

		/// <summary>
		/// Logitech Webcam Auto Focus -> "1" (Açık) veya "0" (Kapalı)
		/// </summary>
		public string LogitechAutoFocus { get; set; }

		/// <summary>
		/// Logitech Webcam Auto Exposure -> "3" (Tam Otomatik), "1" (Manuel vb.)
		/// </summary>
		public string LogitechAutoExposure { get; set; }

		/// <summary>
		/// Logitech Webcam Relative Exposure -> "0" ile "2047" arası değer. Semantic Distance kadar artar/azalır.
		/// </summary>
		public string LogitechExposure { get; set; }

		/// <summary>
		/// Logitech Webcam Gain -> "0" ile "255" arası. Semantic Distance kadar artar/azalır.
		/// </summary>
		public string LogitechGain { get; set; }

		/// <summary>
		/// Logitech Webcam Auto WhiteBalance -> "1" (Açık) veya "0" (Kapalı)
		/// </summary>
		public string LogitechAutoWhiteBalance { get; set; }

		/// <summary>
		/// Logitech Webcam Relative Temperature -> "2000" ile "10000" arası.
		/// </summary>
		public string LogitechWhiteBalanceTemperature { get; set; }

		/// <summary>
		/// Logitech Webcam Absolute Brightness -> "-2000" ile "2000" arası değer.
		/// </summary>
		public string LogitechBrightness { get; set; }

		/// <summary>
		/// Logitech Webcam Absolute Contrast -> "-100" ile "100" arası değer.
		/// </summary>
		public string LogitechContrast { get; set; }

		/// <summary>
		/// Logitech Webcam Absolute Saturation -> "-200" ile "200" arası değer.
		/// </summary>
		public string LogitechSaturation { get; set; }

		/// <summary>
		/// Logitech Webcam Sharpness -> "-700" ile "5000" arası.
		/// </summary>
		public string LogitechSharpness { get; set; }

		/// <summary>
		/// Logitech Webcam Relative Rotate -> "0", "90", "180", "270".
		/// </summary>
		public string LogitechOrientation { get; set; }
    }
}
