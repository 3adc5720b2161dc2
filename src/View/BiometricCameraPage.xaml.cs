/*
 * Runs a kiosk page that shows a live camera feed, takes one photo after a countdown, turns it
 * into a biometric pass photo in the background, and offers a print step or a retake. Page_Loaded
 * picks the template image, resets the controls, starts a 60-second inactivity timer and opens the
 * camera session. A camera snapshot goes through Instance_OnSnapshot, then
 * ProcessImageAndGeneratePreview (scale, crop and save to disk), then GenerateBiometricPassPhoto
 * (background processing, preview and QR). Every step reads and writes the shared
 * MainViewModel.Instance singleton. Page_Unloaded stops the timer and releases the camera and
 * lights.
 */
using SelfUI.Enums;
using SelfUI.Handlers;
using Manager.ArduinoHandlers;
using Manager.CameraHandlers;
using Manager.RaspberryHandlers;
using MethodDecorator;                                                                 
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System.Drawing;
using System.Windows.Media.Imaging;
using System.Drawing.Imaging;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace SelfUI.View
{
    public partial class BiometricCameraPage : Page
    {
        /// <summary>
        /// Created by StartTimer and set back to null by StopTimer, so each page load gets a fresh
        /// timer. While it is null, ResetTimer does nothing.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer Timer { get; set; }
        /// <summary>
        /// True between Page_Loaded and Page_Unloaded.
        /// </summary>
        private bool _isPageActive = false;
        /// <summary>
        /// Seconds of inactivity left before the timeout overlay appears. Set back to 60 by
        /// StartTimer and ResetTimer.
        /// </summary>
        private int _remainingSeconds = 60;
        /// <summary>
        /// When true, Timer_Tick counts down _finalSeconds instead of _remainingSeconds.
        /// </summary>
        private bool _isTimeoutPromptActive = false;
        /// <summary>
        /// Seconds the timeout overlay stays up before the page returns to SliderPage.
        /// </summary>
        private int _finalSeconds = 10;

        public BiometricCameraPage()
        {
            InitializeComponent();
            // Binds to the shared view model singleton, so LiveView, Preview and BioPng set
            // anywhere in this class update the page's bindings.
            this.DataContext = MainViewModel.Instance;
        }

        /// <summary>
        /// Marks touch boundary feedback as handled, so the window does not bounce when a touch
        /// manipulation reaches its limit.
        /// </summary>
        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e) { e.Handled = true; }
        /// <summary>
        /// The tunnelling preview event fires for any press anywhere on the page, even one a child
        /// handles, so every tap or click restarts the inactivity countdown.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e) { base.OnPreviewMouseDown(e); ResetTimer(); }

        [LogAspect]
        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _isPageActive = true;
            var vm = MainViewModel.Instance;

            // Chooses the template overlay from the destination code, and several codes share one
            // image. A missing destination, an empty code or an unlisted code all fall back to
            // DEFAULT_PNG.
            if (vm.Destination != null && !string.IsNullOrEmpty(vm.Destination.DecupeCode))
            {
                switch (vm.Destination.DecupeCode)
                {
                    case Constants.COUNTRY_TR: vm.BioPng = Constants.TR_PNG_BIO; break;
                    case Constants.COUNTRY_SCH28:
                    case Constants.COUNTRY_SCH: vm.BioPng = Constants.SCH_PNG_BIO; break;
                    case Constants.COUNTRY_NIST:
                    case Constants.COUNTRY_IR: vm.BioPng = Constants.NIST_PNG_BIO; break;
                    case Constants.COUNTRY_CA: vm.BioPng = Constants.TR_PNG_BIO; break;
                    default: vm.BioPng = Constants.DEFAULT_PNG; break;
                }
            }
            else vm.BioPng = Constants.DEFAULT_PNG;

            // Puts the page into its pre-capture state: the template is shown, the preview is
            // hidden and cleared, and only the capture button is available.
            vm.Preview = null;
            RectPreview.Visibility = Visibility.Hidden;
            RectTemplate.Visibility = Visibility.Visible;
            BtnPrint.Visibility = Visibility.Collapsed;
            BtnCapture.Visibility = Visibility.Visible;
            BtnCapture.IsEnabled = true;
            TxtLiveViewInfo.Text = "Kameraya Bakın";

            StartTimer();

            // Only one capture is allowed per attempt, so the counter starts at 0 of 1 and
            // ProcessImageAndGeneratePreview sets it to 1/1.
            vm.RemainCaptureCount = 1;
            TxtRemainCount.Text = $"0/1";

            // With no camera configured, the page still shows but no session, lights or live view
            // are opened.
            if (vm.Device.Camera.Type != CAMERA_TYPES.NONE) OpenSession();
        }

        [LogAspect]
        void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _isPageActive = false;
            // The timer must stop before the page goes away, or its Tick could still navigate to
            // SliderPage after the user has left.
            StopTimer();
            CloseSession();
        }

        #region Timer Logic
        private void StartTimer()
        {
            // The Tick handler is attached only when a new timer is created, so a second call does
            // not subscribe it twice.
            if (Timer == null)
            {
                Timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                Timer.Tick += Timer_Tick;
            }
            _remainingSeconds = 60;
            _isTimeoutPromptActive = false;

            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();
            if (TimeoutOverlay != null) TimeoutOverlay.Visibility = Visibility.Collapsed;

            Timer.Start();
        }

        private void StopTimer()
        {
            if (Timer != null)
            {
                Timer.Stop();
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        /// <summary>
        /// Restarts the 60-second countdown and dismisses the timeout overlay. It does nothing
        /// after StopTimer has set Timer to null, for example once navigation to PrinterPage has
        /// begun.
        /// </summary>
        private void ResetTimer()
        {
            if (Timer != null)
            {
                Timer.Stop();
                _remainingSeconds = 60;

                if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();
                _isTimeoutPromptActive = false;
                if (TimeoutOverlay != null) TimeoutOverlay.Visibility = Visibility.Collapsed;

                Timer.Start();
            }
        }

        /// <summary>
        /// Runs in two phases. Starting from 60, the 60th tick brings _remainingSeconds to 0 and
        /// shows the overlay with 10. Ten more ticks bring _finalSeconds to 0, and the page then
        /// goes to SliderPage. With no input, that is about 70 seconds in all.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (!_isTimeoutPromptActive)
            {
                _remainingSeconds--;
                if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();

                if (_remainingSeconds <= 0)
                {
                    _isTimeoutPromptActive = true;
                    _finalSeconds = 10;
                    if (FinalCountdownText != null) FinalCountdownText.Text = _finalSeconds.ToString();
                    if (TimeoutOverlay != null) TimeoutOverlay.Visibility = Visibility.Visible;
                }
            }
            else
            {
                _finalSeconds--;
                if (FinalCountdownText != null) FinalCountdownText.Text = _finalSeconds.ToString();
                if (_finalSeconds <= 0)
                {
                    // Stopping before navigating keeps later ticks from creating further
                    // SliderPage instances.
                    StopTimer();
                    MainViewModel.Instance.CurrentPage = new SliderPage();
                }
            }
        }

        [LogAspect]
        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            // Continuing from the timeout overlay just restarts the countdown, which also hides
            // the overlay.
            Player.Play(SOUND_TYPES.CLICK);
            ResetTimer();
        }
        #endregion

        #region Hardware Logic
        void OpenSession()
        {
            try
            {
                var vm = MainViewModel.Instance;
                if (vm.Device.Camera.Type == CAMERA_TYPES.LOGITECH)
                {
                    bool usePreview = true;
                    var camResult = LogitechCameraHandler.Instance.Connect(vm.SelectedCameraIndex, usePreview, vm.Device.Camera.LogitechOrientation);
                    // When the connection fails, the method returns before the frame and snapshot
                    // handlers are subscribed, so no live view or capture is possible.
                    if (!camResult.Success) { BtnCapture.IsEnabled = false; return; }

                    LogitechCameraHandler.Instance.OnFrameReceived += Instance_OnFrameReceived;
                    LogitechCameraHandler.Instance.OnSnapshot += Instance_OnSnapshot;

                    // The short pause comes after connecting and before the lights and live view
                    // start.
                    Task.Delay(250).Wait();
                    OpenLight();
                    StartLiveView();
                }
            }
            catch (Exception ex) { LogHandler.Log("OpenSession Exception: " + ex.Message, false); }
        }

        void CloseSession()
        {
            try
            {
                // The frame and snapshot handlers are removed before Disconnect, so no callbacks
                // reach this page afterwards. Removing them also keeps a later page load from
                // subscribing a second time.
                Task.Delay(250).Wait();
                var vm = MainViewModel.Instance;
                if (vm.Device.Camera.Type == CAMERA_TYPES.LOGITECH)
                {
                    LogitechCameraHandler.Instance.OnFrameReceived -= Instance_OnFrameReceived;
                    LogitechCameraHandler.Instance.OnSnapshot -= Instance_OnSnapshot;
                    LogitechCameraHandler.Instance.Disconnect();

                    CloseLight();
                    // Waits one second after the lights are switched off, before control returns
                    // to Page_Unloaded.
                    Task.Delay(1000).Wait();
                }
            }
            catch (Exception exp) { LogHandler.Log("CloseSession Exception: " + exp.Message, false); }
        }

        private void StartLiveView()
        {
            var vm = MainViewModel.Instance;
            if (vm.Device.Camera.Type == CAMERA_TYPES.LOGITECH) LogitechCameraHandler.Instance.StartLiveView();
            // Dispatcher.Invoke lets this run from any thread while the button is still changed on
            // the UI thread.
            Application.Current.Dispatcher.Invoke(() => { BtnCapture.IsEnabled = true; });
        }

        void OpenLight()
        {
            try
            {
                var light = MainViewModel.Instance.Device.Light;
                // Sends one (pin, value) pair for each of the four light channels. Raspberry
                // receives the configured values unchanged.
                if (light.Type == LIGHT_TYPES.RASPI)
                {
                    var cmds = new List<Tuple<int, int>>
                    {
                        new Tuple<int,int>(light.FrontPin, light.OpenFrontPwm),
                        new Tuple<int,int>(light.TopPin, light.OpenTopPwm),
                        new Tuple<int,int>(light.BackPin, light.OpenBackPwm),
                        new Tuple<int,int>(light.InitPin, light.OpenInitPwm)
                    };
                    RaspberryHandler.Send(cmds);
                }
                else if (light.Type == LIGHT_TYPES.ARDUINO)
                {
                    // Arduino values are scaled from 0–100 to 0–255 with integer arithmetic. For
                    // example, 50 becomes 50*255/100 = 12750/100 = 127, and 100 becomes 255.
                    var cmds = new List<Tuple<int, int>>
                    {
                        new Tuple<int,int>(light.FrontPin, light.OpenFrontPwm * 255 / 100),
                        new Tuple<int,int>(light.TopPin, light.OpenTopPwm * 255 / 100),
                        new Tuple<int,int>(light.BackPin, light.OpenBackPwm * 255 / 100),
                        new Tuple<int,int>(light.InitPin, light.OpenInitPwm * 255 / 100)
                    };
                    ArduinoHandler.Send(cmds);
                }
            }
            catch (Exception ex) { LogHandler.Log("OpenLight Error: " + ex.Message, false); }
        }

        void CloseLight()
        {
            try
            {
                var light = MainViewModel.Instance.Device.Light;
                if (light.Type == LIGHT_TYPES.RASPI)
                {
                    var cmds = new List<Tuple<int, int>>
                    {
                        new Tuple<int,int>(light.FrontPin, light.CloseFrontPwm),
                        new Tuple<int,int>(light.TopPin, light.CloseTopPwm),
                        new Tuple<int,int>(light.BackPin, light.CloseBackPwm),
                        new Tuple<int,int>(light.InitPin, light.CloseInitPwm)
                    };
                    RaspberryHandler.Send(cmds);
                }
                else if (light.Type == LIGHT_TYPES.ARDUINO)
                {
                    // The close values use the same per-handler formats as OpenLight.
                    var cmds = new List<Tuple<int, int>>
                    {
                        new Tuple<int,int>(light.FrontPin, light.CloseFrontPwm * 255 / 100),
                        new Tuple<int,int>(light.TopPin, light.CloseTopPwm * 255 / 100),
                        new Tuple<int,int>(light.BackPin, light.CloseBackPwm * 255 / 100),
                        new Tuple<int,int>(light.InitPin, light.CloseInitPwm * 255 / 100)
                    };
                    ArduinoHandler.Send(cmds);
                }
            }
            catch (Exception ex) { LogHandler.Log("CloseLight Error: " + ex.Message, false); }
        }

        #region Capture & Processing

        /// <summary>
        /// Hides every action button during the countdown so the user cannot start a second
        /// capture. The button comes back only through the success, failure or exception paths
        /// further on.
        /// </summary>
        async void BtnCapture_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CAMERA);
            TxtLiveViewInfo.Text = "Kameraya Bakın";
            ResetTimer();

            RectPreview.Visibility = Visibility.Hidden;
            RectTemplate.Visibility = Visibility.Visible;
            BtnCapture.IsEnabled = false;
            BtnCapture.Visibility = Visibility.Collapsed;
            BtnPrint.Visibility = Visibility.Collapsed;
            TxtCaptureTime.Visibility = Visibility.Visible;

            // Previous captures are cleared first, so the request built in
            // GenerateBiometricPassPhoto holds only the photo about to be taken.
            MainViewModel.Instance.Captureds.Clear();
            // The countdown shows 5, 4, 3, 2, 1 for 700 ms each, about 3.5 seconds. Awaiting keeps
            // the UI thread responsive meanwhile.
            for (int i = 5; i >= 1; i--) { TxtCaptureTime.Text = i.ToString(); await Task.Delay(700); }
            TxtCaptureTime.Visibility = Visibility.Collapsed;

            var vm = MainViewModel.Instance;
            if (vm.Device.Camera.Type == CAMERA_TYPES.LOGITECH)
            {
                Player.Play(SOUND_TYPES.SHUTTER);
                // The photo does not come back here. The camera handler raises OnSnapshot, which
                // Instance_OnSnapshot handles.
                LogitechCameraHandler.Instance.TakePhoto();
            }
        }

        private void Instance_OnFrameReceived(Bitmap frame)
        {
            // Each frame is disposed when this handler finishes, so the bitmap must not be kept
            // anywhere else.
            if (frame == null) return;
            try
            {
                using (frame)
                {
                    using (var ms = new MemoryStream())
                    {
                        frame.Save(ms, ImageFormat.Jpeg); ms.Position = 0;
                        // Invoke is synchronous, so the memory stream is still open while it is
                        // decoded. The OnLoad cache option reads all pixels straight away, so the
                        // stream can then be disposed.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var bitmapFrame = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                            // Freezing makes the bitmap read-only and usable across threads, which
                            // is required before it is set into a bound UI property.
                            var wb = new WriteableBitmap(bitmapFrame); wb.Freeze();
                            MainViewModel.Instance.LiveView = wb;
                        });
                    }
                }
            }
            catch (Exception ex) { LogHandler.Log("Instance_OnFrameReceived Error: " + ex.Message, false); }
        }

        void Instance_OnSnapshot(Bitmap frame)
        {
            string fileName = null;

            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI", "Captureds");
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

                // The timestamp plus a new GUID keeps names unique even when two shots fall within
                // the same second.
                fileName = Path.Combine(folder, $"photo_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid()}.jpg");

                ProcessImageAndGeneratePreview(fileName, frame);
            }
            catch (Exception ex)
            {
                // This catch covers failures before processing starts, such as creating the
                // folder. ProcessImageAndGeneratePreview handles its own errors.
                Application.Current.Dispatcher.Invoke(() => {
                    BtnCapture.IsEnabled = true;
                    BtnCapture.Visibility = Visibility.Visible;
                });
                LogHandler.Log("Error in Instance_OnSnapshot: " + ex.Message, false);
            }
            finally
            {
                // Disposing here is unconditional, so ProcessImageAndGeneratePreview must finish
                // with the frame before returning, which it does by copying it.
                frame?.Dispose();
            }
        }

        private void ProcessImageAndGeneratePreview(string fileName, Bitmap rawFrame)
        {
            try
            {
                var vm = MainViewModel.Instance;
                // The first configured size for the menu type sets the target width (Item1) and
                // height (Item2) of the saved capture.
                var size = ImageHandler.GetCapturedSizes(vm.Menu.Type).FirstOrDefault();

                if (rawFrame != null)
                {
                    lock (rawFrame)
                    {
                        // The frame is copied before scaling, so the resize and crop work on a
                        // separate bitmap.
                        using (var safeFrame = new Bitmap(rawFrame))
                        {
                            // ScaleToFill followed by CropCenter yields an image of exactly the
                            // target size. The result is saved at fileName and becomes the path
                            // stored in Captureds.
                            using (var scaled = ImageHandler.ScaleToFill(safeFrame, size.Item1, size.Item2))
                            using (var cropped = ImageHandler.CropCenter(scaled, size.Item1, size.Item2))
                            {
                                cropped.Save(fileName, ImageFormat.Jpeg);
                            }

                            // A full-size, uncropped copy is also saved as DeviceName.jpg in the
                            // same folder. It overwrites the previous capture each time and is
                            // exposed as CameraLastImagePath.
                            var orgFileName = Path.Combine(Path.GetDirectoryName(fileName), vm.Device.DeviceName + ".jpg");
                            using (var org = new Bitmap(rawFrame))
                                org.Save(orgFileName, ImageFormat.Jpeg);

                            vm.CameraLastImagePath = orgFileName;
                        }
                    }
                }
                else
                {
                    // Without a frame, the image is read back from fileName and the same scale,
                    // crop and copy steps run on that file.
                    using (var loaded = new Bitmap(fileName))
                    {
                        using (var scaled = ImageHandler.ScaleToFill(loaded, size.Item1, size.Item2))
                        using (var cropped = ImageHandler.CropCenter(scaled, size.Item1, size.Item2))
                        {
                            cropped.Save(fileName, ImageFormat.Jpeg);
                        }

                        var orgFileName = Path.Combine(Path.GetDirectoryName(fileName), vm.Device.DeviceName + ".jpg");
                        using (var org = new Bitmap(fileName))
                            org.Save(orgFileName, ImageFormat.Jpeg);

                        vm.CameraLastImagePath = orgFileName;
                    }
                }

                // Collection and UI changes are marshalled to the UI thread because this runs on
                // the camera handler's callback thread. Background processing is then started from
                // there.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    vm.Captureds.Add(new CapturedModel { IsPreview = false, IsSelected = false, Path = fileName });
                    TxtRemainCount.Text = $"1/1";
                    GenerateBiometricPassPhoto();
                });
            }
            catch (Exception ex)
            {
                // When processing fails, the capture button is restored so the user can retry.
                Application.Current.Dispatcher.Invoke(() => {
                    BtnCapture.IsEnabled = true;
                    BtnCapture.Visibility = Visibility.Visible;
                    TxtLiveViewInfo.Text = "Kameraya Bakın";
                });
                LogHandler.Log("ProcessImageAndGeneratePreview Error: " + ex.Message, false);
            }
        }

        private void GenerateBiometricPassPhoto()
        {
            var vm = MainViewModel.Instance;
            // A fresh ID for every attempt. It goes into the request and is also the text encoded
            // in the QR code generated below.
            vm.OrginalImageID = Guid.NewGuid();
            var request = new ImageProcessRequest
            {
                SelectedMenu = vm.Menu,
                Captureds = vm.Captureds.ToList(),
                IsPreview = true,
                FilterType = FILTER_TYPES.NORMAL,
                ImageId = vm.OrginalImageID,
                IsResize = false
            };

            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI", "Print");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

            // Each of the three output paths gets its own GUID-based name in the Print folder.
            // They are only stored on the view model here.
            vm.OrginalPrintImagePath = Path.Combine(folder, $"{Guid.NewGuid()}.jpg");
            vm.ShiftedPrintImagePath = Path.Combine(folder, $"{Guid.NewGuid()}.jpg");
            vm.OrginalPrintBiometricQRImagePath = Path.Combine(folder, $"{Guid.NewGuid()}.jpg");

            // Loading Spinner ekranını ön plana çıkarıyoruz
            GridBiometricPreparing.Visibility = Visibility.Visible;

            // PassPhoto runs on a thread-pool task. ContinueWith runs on a pool thread too, so
            // every UI change is pushed through Dispatcher.Invoke.
            Task.Run(() => ImageHandler.PassPhoto(request, vm.Destination.DecupeCode, vm.Destination.Country, vm.Device.DeviceName))
            .ContinueWith(t =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // Loading ekranını gizliyoruz
                        GridBiometricPreparing.Visibility = Visibility.Collapsed;

                        // İşlem başarısız döndüyse
                        if (t.IsFaulted || t.Result == null || !t.Result.Success)
                        {
                            // IsFaulted is checked first because reading Result on a faulted task
                            // throws. The null and Success checks guard the cases where processing
                            // finished but produced nothing usable.
                            BtnPrint.Visibility = Visibility.Collapsed;
                            RectPreview.Visibility = Visibility.Hidden;
                            RectTemplate.Visibility = Visibility.Visible;
                            vm.Preview = null;

                            BtnCapture.Visibility = Visibility.Visible;
                            BtnCapture.IsEnabled = true;
                            TxtLiveViewInfo.Text = "Lütfen Tekrar Çekiniz";

                            // Hatalı durumda popup açıp tekrar çekim yaptırıyoruz
                            BiometricErrorPopup popup = new BiometricErrorPopup();
                            // ShowDialog blocks until the popup closes, and only then does the
                            // inactivity countdown restart.
                            popup.ShowDialog();
                            ResetTimer();
                            return;
                        }

                        var result = t.Result;

                        // Barkod Üretimi
                        if (result.QR != null)
                        {
                            // A 130x130 QR code of the image ID is made only when the result
                            // includes a QR image. It is encoded to PNG and loaded with OnLoad, so
                            // the stream can be disposed once EndInit returns.
                            using (var qrCodeBmp = ImageHandler.GenerateQRCode(vm.OrginalImageID.ToString(), 130, 130))
                            using (var ms = new MemoryStream())
                            {
                                qrCodeBmp.Save(ms, ImageFormat.Png);
                                ms.Position = 0;
                                var bmp = new BitmapImage();
                                bmp.BeginInit(); bmp.StreamSource = ms; bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.EndInit(); bmp.Freeze();
                                vm.PrintQR = bmp;
                            }
                        }

                        // Independent copies are taken here because the result bitmaps are
                        // disposed a few lines below.
                        vm.OrginalPrintImage = new Bitmap(result.Image);
                        vm.PreviewPrintImage = new Bitmap(result.Image);
                        vm.OrginalPrintBiometricQRImage = result.QR != null ? new Bitmap(result.QR) : null;

                        using (var ms = new MemoryStream())
                        {
                            result.Image.Save(ms, ImageFormat.Png); ms.Position = 0;
                            var bmp = new BitmapImage();
                            bmp.BeginInit();
                            bmp.StreamSource = ms;
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            // The preview is decoded at 1200 pixels wide, with height scaled to
                            // match, to keep the on-screen image smaller than the full result.
                            bmp.DecodePixelWidth = 1200;
                            bmp.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            bmp.EndInit();
                            bmp.Freeze();
                            vm.Preview = bmp;
                        }

                        // Arkada tutulan verileri RAM'den temizle
                        result.Image?.Dispose();
                        result.QR?.Dispose();

                        // Başarılı durumda Baskı ve Onay Arayüzünü aktif et
                        RectTemplate.Visibility = Visibility.Hidden;
                        RectPreview.Visibility = Visibility.Visible;
                        BtnPrint.Visibility = Visibility.Visible;
                        BtnCapture.Visibility = Visibility.Visible;
                        BtnCapture.IsEnabled = true;
                        TxtLiveViewInfo.Text = "Onayla veya Tekrar Çek";
                    }
                    catch (Exception ex)
                    {
                        // An exception while building the UI resets to the same retry state as a
                        // failed result, hides the spinner and shows the error popup.
                        LogHandler.Log("GenerateBiometricPassPhoto UI Update Error: " + ex.Message, false);
                        GridBiometricPreparing.Visibility = Visibility.Collapsed;
                        BtnPrint.Visibility = Visibility.Collapsed;
                        RectPreview.Visibility = Visibility.Hidden;
                        RectTemplate.Visibility = Visibility.Visible;
                        vm.Preview = null;

                        BtnCapture.Visibility = Visibility.Visible;
                        BtnCapture.IsEnabled = true;
                        TxtLiveViewInfo.Text = "Sistem Hatası - Tekrar Deneyin";

                        BiometricErrorPopup popup = new BiometricErrorPopup();
                        popup.ShowDialog();
                        ResetTimer();
                    }
                });
            });
        }

        #endregion

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            // The timer is stopped before navigating, so the countdown cannot take over and
            // redirect to SliderPage during printing.
            StopTimer();
            MainViewModel.Instance.CurrentPage = new PrinterPage();
        }
        #endregion
    }
}
