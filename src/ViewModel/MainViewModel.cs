/*
 * Holds the state of one customer session as a single lazily created instance that views bind to,
 * with every property setter raising change notification. Device carries settings that outlive
 * sessions, while menu choice, payment amounts, captured photos, print bitmaps and file paths
 * belong to the current session. CloseSession writes OrginalPrintImage and a printer-margin copy
 * to the paths already stored here, UploadImageAsync then reads those files back and sends them
 * with the receipt and paper count, and ClearCache disposes the print bitmaps and resets the
 * session values. The three GDI+ bitmap properties own their bitmaps, so replacing one disposes
 * the old one.
 */
using Manager.HuginHandlers;
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.View;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SelfUI.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        #region Singleton
        /// <summary>
        /// Instance always returns the same object, created on first read; the default Lazy mode
        /// runs the factory once even under concurrent first reads.
        /// </summary>
        private static readonly Lazy<MainViewModel> _instance
            = new Lazy<MainViewModel>(() => new MainViewModel());
        public static MainViewModel Instance => _instance.Value;
        #endregion

        #region Properties
        /// <summary>
        /// ShowSliderPage assigns a new SliderPage here; ClearCache does not touch this property.
        /// </summary>
        private Page _currentPage;
        public Page CurrentPage
        {
            get
            {
                return _currentPage;
            }
            set
            {
                _currentPage = value;
                OnPropertyChanged("CurrentPage");
            }
        }

        /// <summary>
        /// Kept across sessions: ClearCache reads its menus but never replaces it, CloseSession
        /// needs Device.Printer, and UploadImageAsync needs Device set.
        /// </summary>
        private DeviceModel _device;
        public DeviceModel Device
        {
            get
            {
                return _device;
            }
            set
            {
                _device = value;
                OnPropertyChanged("Device");
            }
        }

        /// <summary>
        /// ClearCache assigns a new empty BarcodeModel rather than null, so code reading
        /// Barcode.Barcode gets an empty string after a reset.
        /// </summary>
        private BarcodeModel _barcode;
        public BarcodeModel Barcode
        {
            get
            {
                return _barcode;
            }
            set
            {
                _barcode = value;
                OnPropertyChanged("Barcode");
            }
        }

        /// <summary>
        /// Starts as an empty MenuModel; ClearCache sets it to the device's first menu when one
        /// exists and otherwise keeps the previous choice. CloseSession and UploadImageAsync read
        /// Menu.Type, so it must not be null when they run.
        /// </summary>
        private MenuModel _menu = new MenuModel();
        public MenuModel Menu
        {
            get
            {
                return _menu;
            }
            set
            {
                _menu = value;
                OnPropertyChanged("Menu");
            }
        }

        private List<MenuModel> _currentMenuList;
        public List<MenuModel> CurrentMenuList
        {
            get
            {
                return _currentMenuList;
            }
            set
            {
                _currentMenuList = value;
                OnPropertyChanged("CurrentMenuList");
            }
        }

        private PaymentModel _payment;
        public PaymentModel Payment
        {
            get
            {
                return _payment;
            }
            set
            {
                _payment = value;
                OnPropertyChanged("Payment");
            }
        }

        private CountryModel _source;
        public CountryModel Source
        {
            get
            {
                return _source;
            }
            set
            {
                _source = value;
                OnPropertyChanged("Source");
            }
        }

        private CountryModel _destination;
        public CountryModel Destination
        {
            get
            {
                return _destination;
            }
            set
            {
                _destination = value;
                OnPropertyChanged("Destination");
            }
        }

        private DocumentModel _document;
        public DocumentModel Document
        {
            get
            {
                return _document;
            }
            set
            {
                _document = value;
                OnPropertyChanged("Document");
            }
        }

        private string _bioPng = string.Empty;
        public string BioPng
        {
            get
            {
                return _bioPng;
            }
            set
            {
                _bioPng = value;
                OnPropertyChanged("BioPng");
            }
        }

        /// <summary>
        /// Paid, Remain and DiscountAmount are only stored here; this class derives none from
        /// another, and ClearCache sets all three to 0.
        /// </summary>
        private double _paid = 0;
        public double Paid
        {
            get
            {
                return _paid;
            }
            set
            {
                _paid = value;
                OnPropertyChanged("Paid");
            }
        }

        private int _discountAmount;
        public int DiscountAmount
        {
            get
            {
                return _discountAmount;
            }
            set
            {
                _discountAmount = value;
                OnPropertyChanged("DiscountAmount");
            }
        }

        private double _remain = 0;
        public double Remain
        {
            get
            {
                return _remain;
            }
            set
            {
                _remain = value;
                OnPropertyChanged("Remain");
            }
        }

        /// <summary>
        /// Empty means no receipt: UploadImageAsync skips the receipt upload then, and ClearCache
        /// restores this empty value.
        /// </summary>
        private string _posReceiptBase64 = string.Empty;
        public string PosReceiptBase64
        {
            get
            {
                return _posReceiptBase64;
            }
            set
            {
                _posReceiptBase64 = value;
                OnPropertyChanged("PosReceiptBase64");
            }
        }

        /// <summary>
        /// ClearCache sets this back to 0, the first camera.
        /// </summary>
        private int _selectedCameraIndex = 0;
        public int SelectedCameraIndex
        {
            get
            {
                return _selectedCameraIndex;
            }
            set
            {
                _selectedCameraIndex = value;
                OnPropertyChanged("SelectedCameraIndex");
            }
        }

        /// <summary>
        /// CurrentFps, CPUTemperature and CPUModel are not session values; ClearCache leaves them
        /// unchanged.
        /// </summary>
        private int _currentFps = 0;
        public int CurrentFps
        {
            get
            {
                return _currentFps;
            }
            set
            {
                _currentFps = value;
                OnPropertyChanged("CurrentFps");
            }
        }

        private int _cpuTemperature = 0;
        public int CPUTemperature
        {
            get
            {
                return _cpuTemperature;
            }
            set
            {
                _cpuTemperature = value;
                OnPropertyChanged("CPUTemperature");
            }
        }

        /// <summary>
        /// Shows "-" until a model name is assigned.
        /// </summary>
        private string _cpuModel = "-";

        public string CPUModel
        {
            get { return _cpuModel; }
            set { _cpuModel = value; OnPropertyChanged("CPUModel"); }
        }

        /// <summary>
        /// Starts at 9 and, unlike RemainCaptureCount, is not reset by ClearCache, so a changed
        /// value carries into later sessions.
        /// </summary>
        private int _requiredPhotoCount = 9;
        public int RequiredPhotoCount
        {
            get { return _requiredPhotoCount; }
            set { _requiredPhotoCount = value; OnPropertyChanged("RequiredPhotoCount"); }
        }

        private int _remainCaptureCount = 0;
        public int RemainCaptureCount
        {
            get
            {
                return _remainCaptureCount;
            }
            set
            {
                _remainCaptureCount = value;
                OnPropertyChanged("RemainCaptureCount");
            }
        }

        /// <summary>
        /// Logo, PrintPaperLogo and SubGroupLogo survive ClearCache and so stay the same from one
        /// session to the next.
        /// </summary>
        private string _logo;
        public string Logo
        {
            get
            {
                return _logo;
            }
            set
            {
                _logo = value;
                OnPropertyChanged("Logo");
            }
        }

        private string _printPaperLogo;
        public string PrintPaperLogo
        {
            get
            {
                return _printPaperLogo;
            }
            set
            {
                _printPaperLogo = value;
                OnPropertyChanged("PrintPaperLogo");
            }
        }

        private string _subgroupLogo;
        public string SubGroupLogo
        {
            get
            {
                return _subgroupLogo;
            }
            set
            {
                _subgroupLogo = value;
                OnPropertyChanged("SubGroupLogo");
            }
        }

        /// <summary>
        /// ClearCache sets this to null between sessions.
        /// </summary>
        private WriteableBitmap _liveView;
        public WriteableBitmap LiveView
        {
            get
            {
                return _liveView;
            }
            set
            {
                _liveView = value;
                OnPropertyChanged("LiveView");
            }
        }

        /// <summary>
        /// Preview, PrintQR and PhoneQR are set to null by ClearCache; as WPF images they are not
        /// disposed, unlike the GDI+ bitmaps below.
        /// </summary>
        private BitmapImage _preview;
        public BitmapImage Preview
        {
            get
            {
                return _preview;
            }
            set
            {
                _preview = value;
                OnPropertyChanged("Preview");
            }
        }

        private BitmapImage _printQR;
        public BitmapImage PrintQR
        {
            get
            {
                return _printQR;
            }
            set
            {
                _printQR = value;
                OnPropertyChanged("PrintQR");
            }
        }

        private BitmapImage _phoneQR;
        public BitmapImage PhoneQR
        {
            get
            {
                return _phoneQR;
            }
            set
            {
                _phoneQR = value;
                OnPropertyChanged("PhoneQR");
            }
        }

        private System.Drawing.Bitmap _previewPrintImage;
        public System.Drawing.Bitmap PreviewPrintImage
        {
            get
            {
                return _previewPrintImage;
            }
            set
            {
                // The view model owns this bitmap: assigning a different one disposes the
                // previous, so a caller must not keep using the old object. Assigning the same
                // instance again does nothing, and assigning null disposes and clears the current
                // one.
                if (_previewPrintImage != value)
                {
                    _previewPrintImage?.Dispose();
                    _previewPrintImage = value;
                    OnPropertyChanged("PreviewPrintImage");
                }
            }
        }

        private System.Drawing.Bitmap _orginalPrintImage;
        public System.Drawing.Bitmap OrginalPrintImage
        {
            get
            {
                return _orginalPrintImage;
            }
            set
            {
                // Same ownership rule as PreviewPrintImage; CloseSession saves this bitmap and
                // draws it onto the margin copy.
                if (_orginalPrintImage != value)
                {
                    _orginalPrintImage?.Dispose();
                    _orginalPrintImage = value;
                    OnPropertyChanged("OrginalPrintImage");
                }
            }
        }

        private System.Drawing.Bitmap _orginalPrintBiometricQRImage;
        public System.Drawing.Bitmap OrginalPrintBiometricQRImage
        {
            get
            {
                return _orginalPrintBiometricQRImage;
            }
            set
            {
                // Same ownership rule; CloseSession saves it only for PASSPHOTO menus when a
                // target path is also set.
                if (_orginalPrintBiometricQRImage != value)
                {
                    _orginalPrintBiometricQRImage?.Dispose();
                    _orginalPrintBiometricQRImage = value;
                    OnPropertyChanged("OrginalPrintBiometricQRImage");
                }
            }
        }

        /// <summary>
        /// CloseSession saves OrginalPrintImage here only when this is non-empty, and
        /// UploadImageAsync reads the file back from this path; ClearCache sets it to empty.
        /// </summary>
        private string _orginalPrintImagePath;
        public string OrginalPrintImagePath
        {
            get
            {
                return _orginalPrintImagePath;
            }
            set
            {
                _orginalPrintImagePath = value;
                OnPropertyChanged("OrginalPrintImagePath");
            }
        }




        /// <summary>
        /// Optional extra image for the upload; when unset or its file is missing, an empty string
        /// is sent in its place.
        /// </summary>
        private string _cameraLastImagePath;
        public string CameraLastImagePath
        {
            get
            {
                return _cameraLastImagePath;
            }
            set
            {
                _cameraLastImagePath = value;
                OnPropertyChanged("CameraLastImagePath");
            }
        }

        /// <summary>
        /// For PASSPHOTO menus, an existing file at this path is uploaded instead of the original
        /// print image.
        /// </summary>
        private string _orginalPrintBiometricQRImagePath;
        public string OrginalPrintBiometricQRImagePath
        {
            get
            {
                return _orginalPrintBiometricQRImagePath;
            }
            set
            {
                _orginalPrintBiometricQRImagePath = value;
                OnPropertyChanged("OrginalPrintBiometricQRImagePath");
            }
        }

        /// <summary>
        /// Target for the margin-shifted copy, also turned for KODAK printers; CloseSession skips
        /// that save when this is empty.
        /// </summary>
        private string _shiftedPrintImagePath;
        public string ShiftedPrintImagePath
        {
            get
            {
                return _shiftedPrintImagePath;
            }
            set
            {
                _shiftedPrintImagePath = value;
                OnPropertyChanged("ShiftedPrintImagePath");
            }
        }

        /// <summary>
        /// Not reset by ClearCache, so it keeps the last assigned id until overwritten.
        /// </summary>
        private Guid _orginalImageID;
        public Guid OrginalImageID
        {
            get
            {
                return _orginalImageID;
            }
            set
            {
                _orginalImageID = value;
                OnPropertyChanged("OrginalImageID");
            }
        }

        /// <summary>
        /// Starts Collapsed; ClearCache resets neither this nor RemainTime, IsAiProcessingVisiable
        /// or AiProcessingText.
        /// </summary>
        private Visibility _bioContinueVisiable = Visibility.Collapsed;
        public Visibility BioContinueVisiable
        {
            get
            {
                return _bioContinueVisiable;
            }
            set
            {
                _bioContinueVisiable = value;
                OnPropertyChanged("BioContinueVisiable");
            }
        }

        /// <summary>
        /// ClearCache sets this back to false for each new session.
        /// </summary>
        private bool _isFlowCompleted;
        public bool IsFlowCompleted
        {
            get
            {
                return _isFlowCompleted;
            }
            set
            {
                _isFlowCompleted = value;
                OnPropertyChanged("IsFlowCompleted");
            }
        }

        private int _remainTime;
        public int RemainTime
        {
            get
            {
                return _remainTime;
            }
            set
            {
                _remainTime = value;
                OnPropertyChanged("RemainTime");
            }
        }

        private Visibility _isAiProcessingVisiable = Visibility.Collapsed;
        public Visibility IsAiProcessingVisiable
        {
            get
            {
                return _isAiProcessingVisiable;
            }
            set
            {
                _isAiProcessingVisiable = value;
                OnPropertyChanged("IsAiProcessingVisiable");
            }
        }

        private string _aiProcessingText;
        public string AiProcessingText
        {
            get
            {
                return _aiProcessingText;
            }
            set
            {
                _aiProcessingText = value;
                OnPropertyChanged("AiProcessingText");
            }
        }

        /// <summary>
        /// The three collections are created once and only cleared, never replaced, so bound views
        /// keep the same instances; as ObservableCollections bound to WPF views they must be
        /// changed on the UI thread.
        /// </summary>
        public ObservableCollection<CapturedModel> SelfimixCaptureds { get; set; } = new ObservableCollection<CapturedModel>();
        public ObservableCollection<CapturedModel> Captureds { get; set; } = new ObservableCollection<CapturedModel>();
        public ObservableCollection<FilterModel> FilterCaptureds { get; set; } = new ObservableCollection<FilterModel>();
        #endregion

        #region Constructor
        /// <summary>
        /// Empty: every starting value comes from the field initializers above.
        /// </summary>
        public MainViewModel()
        {

        }
        #endregion

        #region Session
        /// <summary>
        /// Menünün baskısını (ve önizlemede kullanılan görüntüleri) CapturedPage'in üretim koduyla oluşturur.
        /// </summary>
        public ImageProcessResponse GeneratePrint(bool resize)
        {
            // Blocks the calling thread until the task finishes; an exception from the task
            // surfaces directly rather than wrapped in AggregateException.
            return CapturedPage.GeneratePrintAsync(resize).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Seçimlerle menünün önizlemesini CapturedPage'in üretim koduyla oluşturur.
        /// </summary>
        public void GeneratePreview(bool resize)
        {
            CapturedPage.GeneratePreview(resize);
        }

        /// <summary>
        /// Oturumun baskısını kapatır: orijinal görüntüyü ve yazıcı kenar boşluklarıyla kaydırılmış baskı dosyasını yazar.
        /// </summary>
        public void CloseSession()
        {
            // Baskı hazırlığı (Her zaman Senkron işlenmeli ki yüklenince path ve CameraLastImagePath hazır olsun)
            if (OrginalPrintImage != null)
            {
                // Without OrginalPrintImage nothing is written at all. First throws
                // InvalidOperationException if no codec with the JPEG format id is listed.
                var codecInfo = ImageCodecInfo.GetImageDecoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                using var encoderParams = new EncoderParameters(1);
                // Quality 100 is the highest JPEG setting; the same parameters serve all three
                // saves and are disposed when this block ends.
                encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);

                // Only the original needs this path; the shifted copy below is still built and
                // saved under its own path.
                if (!string.IsNullOrEmpty(OrginalPrintImagePath))
                    OrginalPrintImage.Save(OrginalPrintImagePath, codecInfo, encoderParams);

                // Eğer menü PassPhoto ise ve geçici biyometrik QR kodu varsa onu da kaydet
                if (Menu.Type == MENU_TYPES.PASSPHOTO && OrginalPrintBiometricQRImage != null && !string.IsNullOrEmpty(OrginalPrintBiometricQRImagePath))
                {
                    // UploadImageAsync later prefers this file over the original when it exists.
                    OrginalPrintBiometricQRImage.Save(OrginalPrintBiometricQRImagePath, codecInfo, encoderParams);
                }

                // Requires Device.Printer. The margins enlarge the canvas: e.g. a 1200×1800 image
                // with MarginX 20 and MarginY 30 gives a 1220×1830 canvas.
                int marginX = Device.Printer.MarginX;
                int marginY = Device.Printer.MarginY;

                using (var printBitmap = new System.Drawing.Bitmap(OrginalPrintImage.Width + marginX, OrginalPrintImage.Height + marginY))
                {
                    // Sets 300 dpi in the saved file's metadata; the pixel size is unchanged.
                    printBitmap.SetResolution(300, 300);

                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(printBitmap))
                    {
                        // White fill makes the margin strips print white.
                        g.Clear(System.Drawing.Color.White);

                        // In the example, DNP places the image at (20, 30), leaving white strips
                        // on the left and top; KODAK places it at (20, 0), putting the 30-pixel
                        // strip at the bottom. Any other printer type draws nothing, and a blank
                        // white canvas is saved.
                        switch (Device.Printer.Type)
                        {
                            case PRINTER_TYPES.DNP:
                                g.DrawImage(OrginalPrintImage, new System.Drawing.Rectangle(marginX, marginY, OrginalPrintImage.Width, OrginalPrintImage.Height));
                                break;
                            case PRINTER_TYPES.KODAK:
                                g.DrawImage(OrginalPrintImage, new System.Drawing.Rectangle(marginX, 0, OrginalPrintImage.Width, OrginalPrintImage.Height));
                                break;
                        }
                    }

                    // KODAK output is then turned 90° clockwise, so the example canvas is saved as
                    // 1830×1220.
                    if (Device.Printer.Type == PRINTER_TYPES.KODAK) printBitmap.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);
                    if (!string.IsNullOrEmpty(ShiftedPrintImagePath))
                        printBitmap.Save(ShiftedPrintImagePath, codecInfo, encoderParams);
                }
            }
        }

        /// <summary>
        /// Basılan fotoğrafı dijital kopya, fişi ve kalan kağıdı sunucuya gönderir.
        /// </summary>
        public async Task UploadImageAsync()
        {
            // Sunucuya yükleme
            string uploadPath = OrginalPrintImagePath;

            // The QR version replaces the original only when its file exists on disk, as
            // CloseSession writes it.
            if (Menu.Type == MENU_TYPES.PASSPHOTO && !string.IsNullOrEmpty(OrginalPrintBiometricQRImagePath) && File.Exists(OrginalPrintBiometricQRImagePath))
            {
                uploadPath = OrginalPrintBiometricQRImagePath; // Yüklenecek fotoğrafı geçici biyometrik QR ile değiştir
            }

            // Nothing is sent, not even the receipt or paper count, unless the chosen file exists,
            // so CloseSession must have saved it before this call.
            if (!string.IsNullOrEmpty(uploadPath) && File.Exists(uploadPath))
            {
                string base64 = Convert.ToBase64String(File.ReadAllBytes(uploadPath));
                // Reads the whole file into memory as Base64, the same way as the main photo.
                string camBase64 = (!string.IsNullOrEmpty(CameraLastImagePath) && File.Exists(CameraLastImagePath))
                    ? Convert.ToBase64String(File.ReadAllBytes(CameraLastImagePath))
                    : "";

                // The same name without extension goes with both the photo upload and the receipt
                // upload.
                string coreFileName = System.IO.Path.GetFileNameWithoutExtension(uploadPath);

                // The calls run one after another, and if one throws the later ones do not run.
                // ConfigureAwait(false) lets later steps resume off the UI thread, so code added
                // after these awaits must not touch WPF objects directly.
                await ApiHandler.UploadDigitalPhotoAsync(base64, camBase64, coreFileName, Device.DeviceName).ConfigureAwait(false);

                if (!string.IsNullOrEmpty(PosReceiptBase64))
                {
                    await ApiHandler.UploadReceiptAsync(PosReceiptBase64, coreFileName, Device.DeviceName).ConfigureAwait(false);
                }

                // Sends the current Device.RemainPaper value; this method does not change it.
                await ApiHandler.UpdateRemainPaperAsync(Device.Id, Device.RemainPaper).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Oturum bittiğinde açılış sayfasına döner (yeni müşteri için önbellek orada temizlenir).
        /// </summary>
        public void ShowSliderPage()
        {
            // Each call creates a new SliderPage instance.
            CurrentPage = new SliderPage();
        }

        /// <summary>
        /// Ödeme ekranı dışındayken para okuyucudan gelen banknotu kayda geçirir.
        /// </summary>
        public void OnStacked(object sender, double value)
        {
            // Only logs the amount; no session value such as Paid changes here.
            LogHandler.Log($"Ödeme ekranı dışında para okundu: {value}", true);
        }

        /// <summary>
        /// Ödeme ekranı dışındayken POS'tan gelen sonucu kayda geçirir.
        /// </summary>
        public void PaymentHandler(object sender, HuginPaymentResult e)
        {
            // A null result logs an empty success value through the null-conditional access
            // instead of throwing.
            LogHandler.Log($"Ödeme ekranı dışında POS sonucu alındı: {e?.IsSuccess}", true);
        }
        #endregion

        #region Cache
        /// <summary>
        /// Resets per-session state for the next customer; Device, CurrentPage, logos, hardware
        /// readings, RequiredPhotoCount and the other values not listed here stay as they are.
        /// </summary>
        public void ClearCache()
        {
            // The Device setter never stores null menus, but this check also covers a missing
            // Device; with no menus the previous Menu stays.
            if (Device != null && Device.Menus != null && Device.Menus.Count > 0)
                Menu = Device.Menus.FirstOrDefault();
            // A new empty BarcodeModel rather than null, so bindings to Barcode.Barcode keep a
            // value to read.
            Barcode = new BarcodeModel();
            Payment = null;
            Source = null;
            Destination = null;
            Document = null;
            IsFlowCompleted = false;
            Paid = 0;
            Remain = 0;
            DiscountAmount = 0;
            PosReceiptBase64 = string.Empty;
            CurrentMenuList = null;
            Preview = null;
            PrintQR = null;
            PhoneQR = null;
            CameraLastImagePath = null;
            SelectedCameraIndex = 0;
            RemainCaptureCount = 0;
            // The setter then sees null as a new value, disposes the same bitmap once more and
            // stores null.
            PreviewPrintImage?.Dispose();
            PreviewPrintImage = null;
            OrginalPrintImage?.Dispose();
            OrginalPrintImage = null;
            OrginalPrintBiometricQRImage?.Dispose();
            OrginalPrintBiometricQRImage = null;
            LiveView = null;
            BioPng = string.Empty;
            ShiftedPrintImagePath = string.Empty;
            OrginalPrintImagePath = string.Empty;
            OrginalPrintBiometricQRImagePath = string.Empty;
            // Cleared rather than replaced, so bound views keep their instances and receive a
            // reset notification.
            Captureds.Clear();
            FilterCaptureds.Clear();
            SelfimixCaptureds.Clear();

            // Clear all selected items in the device menus
            if (Device != null && Device.Menus != null)
            {
                // Selection flags live on the shared menu objects in Device, which outlive the
                // session, so they are cleared here or the next session would start with the
                // previous pallets, themes and stickers selected.
                foreach (var menu in Device.Menus)
                {
                    // Clear Pallets
                    if (menu.Pallets != null)
                    {
                        foreach (var pallet in menu.Pallets)
                        {
                            pallet.IsSelected = false;
                        }
                    }

                    // Clear Theme Categories and their Themes
                    if (menu.ThemeCategories != null)
                    {
                        foreach (var category in menu.ThemeCategories)
                        {
                            if (category.Themes != null)
                            {
                                foreach (var theme in category.Themes)
                                {
                                    theme.IsSelected = false;
                                }
                            }
                        }
                    }

                    // Clear Stickers in StickerCategories
                    if (menu.StickerCategories != null)
                    {
                        foreach (var category in menu.StickerCategories)
                        {
                            if (category.Stickers != null)
                            {
                                foreach (var sticker in category.Stickers)
                                {
                                    // Stickers also lose their slot assignment, so none stays
                                    // placed in a slot.
                                    sticker.IsSelected = false;
                                    sticker.SlotIndex = null;
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
