/*
 * Runs one photo-taking session of a touch kiosk as a WPF page that shares all its state through
 * the MainViewModel singleton. Loading the page starts a 60-second idle countdown, sets the shot
 * count, clears the previous captures, shows pose guides and crop overlays, and opens the camera
 * session: connect, subscribe to camera events, turn the lights on, start live view. The capture
 * button starts a background loop that counts down and triggers each shot. Each snapshot event
 * saves cropped JPEGs and records them in the view model. When enough photos exist, filter
 * previews are built and the app moves to CapturedPage. The _isPageActive flag is how background
 * work learns that the page has gone, and unloading reverses the session setup.
 */
using QRCoder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MethodDecorator.Fody.Interfaces;
using SelfUI.Handlers;
using SelfUI.ViewModel;
using Manager.RaspberryHandlers;
using Manager.CameraHandlers;
using SelfUI.Enums;
using SelfUI.Models;
using SelfUI.Utilities;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using AForge.Imaging.Filters;

namespace SelfUI.View
{
    public partial class CameraPage : Page
    {
        /// <summary>
        /// Fetched from the page resources in the constructor; ProcessImageAndGeneratePreview stops
        /// and restarts it after each saved snapshot, so the flash replays once per photo.
        /// </summary>
        private System.Windows.Media.Animation.Storyboard _flashStoryboard;
        public CameraPage()
        {
            InitializeComponent();
            // Bindings read shared view-model state such as LiveView and CurrentFps, which the
            // camera callbacks below set from their own threads via the dispatcher.
            DataContext = MainViewModel.Instance;
            _flashStoryboard = (System.Windows.Media.Animation.Storyboard)this.Resources["FlashEffectStoryboard"];
        }

        /// <summary>
        /// Created lazily by StartTimer and set to null by StopTimer, so ResetTimer does nothing
        /// once the timer has been stopped.
        /// </summary>
        private DispatcherTimer Timer { get; set; }
        /// <summary>
        /// Idle seconds left before the timeout prompt appears; StartTimer and ResetTimer put it
        /// back to 60.
        /// </summary>
        private int _remainingSeconds = 60;
        /// <summary>
        /// Set true on load and false on unload or just before navigating to CapturedPage; the
        /// capture loop, the snapshot handler and the frame handler check it so they drop work once
        /// the page has left.
        /// </summary>
        private bool _isPageActive = false;
        private Random _random = new Random();

        /// <summary>
        /// Set on load to 1 for PASSPHOTO and 9 otherwise; it serves both as the number of shots
        /// the capture loop takes and as the count of saved photos that ends the session.
        /// </summary>
        private int _requiredPhotoCount = 9;
        /// <summary>
        /// Switches Timer_Tick from the main countdown to the final countdown shown in
        /// TimeoutOverlay.
        /// </summary>
        private bool _isTimeoutPromptActive = false;
        /// <summary>
        /// The starting 10 is never shown, because Timer_Tick sets this to 20 when the prompt
        /// opens.
        /// </summary>
        private int _finalSeconds = 10;

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the event handled stops WPF from moving the window as boundary feedback when
            // a touch pan runs past its limits.
            e.Handled = true;
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            // The preview event tunnels before any child sees the press, so a tap anywhere on the
            // page counts as activity, restarting the 60-second countdown and hiding the timeout
            // prompt.
            ResetTimer();
        }

        [LogAspect]
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Set first so that the camera callbacks subscribed in OpenSession are accepted rather
            // than dropped.
            _isPageActive = true;
            var vm = MainViewModel.Instance;
            StartTimer();

            // For example, PASSPHOTO shows the counter as "0/1", and every other menu shows "0/9".
            _requiredPhotoCount = vm.Menu.Type == MENU_TYPES.PASSPHOTO ? 1 : 9;

            // Both lists start empty so that Captureds.Count, which is compared with
            // _requiredPhotoCount after each snapshot, counts only this session's photos.
            vm.Captureds.Clear();
            vm.SelfimixCaptureds.Clear();
            TxtRemainCount.Text = $"0/{_requiredPhotoCount}";

            // Index 0 selects the first fixed pose pair for SELFILOVE and a random pair for the
            // other menus.
            GenerateRandomPoses(0);
            ShowOverlays();

            // For a Logitech camera, OpenSession blocks the UI thread for about 250 ms after
            // connecting.
            OpenSession();
        }

        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cleared before teardown so the capture loop and any late camera callbacks stop
            // touching the page.
            _isPageActive = false;
            StopTimer();

            // For a Logitech camera this blocks the UI thread for about 1.25 s in total (250 ms
            // before teardown and 1000 ms after).
            CloseSession();
        }

        /// <summary>
        /// The Tick handler is attached only when the timer is created, so calling this repeatedly
        /// never subscribes twice; each call restarts both countdown phases.
        /// </summary>
        private void StartTimer()
        {
            if (Timer == null)
            {
                Timer = new DispatcherTimer();
                Timer.Interval = TimeSpan.FromSeconds(1);
                Timer.Tick += Timer_Tick;
            }
            _remainingSeconds = 60;
            _isTimeoutPromptActive = false;

            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();
            if (TimeoutOverlay != null) TimeoutOverlay.Visibility = Visibility.Collapsed;

            Timer.Start();
        }

        /// <summary>
        /// Detaches the handler and drops the instance, so a later StartTimer builds a fresh timer
        /// and ResetTimer stays a no-op until then.
        /// </summary>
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
        /// Calling Stop before Start restarts the DispatcherTimer interval, so after a reset the
        /// next tick arrives a full second later.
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
        /// Runs in two phases: 60 ticks with no reset bring _remainingSeconds to 0 and open the
        /// overlay showing 20, then 20 more ticks navigate to SliderPage, so the page gives up
        /// after about 80 idle seconds.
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
                    _finalSeconds = 20;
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
                    // The timer is stopped before navigating; the Unloaded handler then calls
                    // StopTimer again, which does nothing because Timer is already null.
                    StopTimer();
                    MainViewModel.Instance.CurrentPage = new SliderPage();
                }
            }
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            // ResetTimer hides the timeout overlay and restarts the 60-second phase, which returns
            // the user to the normal state.
            ResetTimer();
        }

        [LogAspect]
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            // Unloading the page, triggered by the navigation below, closes the camera session and
            // turns the lights off.
            StopTimer();
            MainViewModel.Instance.CurrentPage = new MenuPage(MainViewModel.Instance.Device.Menus);
        }

        /// <summary>
        /// The overlay heights match the crops: the second menu group (90 top, 190 bottom) is the
        /// same set that ProcessImageAndGeneratePreview crops with a 0.35 vertical offset, and
        /// menus in neither group leave the container collapsed.
        /// </summary>
        private void ShowOverlays()
        {
            MENU_TYPES menuType = MainViewModel.Instance.Menu.Type;
            OverlayContainer.Visibility = Visibility.Collapsed;

            if (menuType == MENU_TYPES.FILMARK || menuType == MENU_TYPES.CARIBOU_STYLE || menuType == MENU_TYPES.SELFILOOP || menuType == MENU_TYPES.SELFIWAVE || menuType == MENU_TYPES.SELFIROLL || menuType == MENU_TYPES.SELFIRETRO || menuType == MENU_TYPES.SELFICUTE || menuType == MENU_TYPES.SELFIBOX)
            {
                OverlayTop.Height = 130;
                OverlayBottom.Height = 130;
                OverlayContainer.Visibility = Visibility.Visible;
            }
            else if (menuType == MENU_TYPES.SELFIBOOM || menuType == MENU_TYPES.SELFIPRIME || menuType == MENU_TYPES.SELFILOVE || menuType == MENU_TYPES.VINTAGE)
            {
                OverlayTop.Height = 90;
                OverlayBottom.Height = 190;
                OverlayContainer.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// For SELFILOVE the capture index maps to a fixed pose: indices 0 to 2 give pose 0, 3 to 4
        /// give pose 1, 5 to 6 give pose 2, and 7 or more give pose 3, so the fifth shot (index 4)
        /// uses pose 1. Other menus draw a random entry from each list. When no path is found, the
        /// image keeps its previous source.
        /// </summary>
        private void GenerateRandomPoses(int captureIndex)
        {
            var device = MainViewModel.Instance.Device;
            var menu = MainViewModel.Instance.Menu.Type;

            string leftPath = null;
            string rightPath = null;

            if (menu == MENU_TYPES.SELFILOVE)
            {
                int loveIndex;
                if (captureIndex <= 2) loveIndex = 0;
                else if (captureIndex <= 4) loveIndex = 1;
                else if (captureIndex <= 6) loveIndex = 2;
                else loveIndex = 3;

                // A pose list shorter than loveIndex + 1, or a null one, leaves the path null
                // instead of indexing past the end.
                if (device?.LoveLeftPoses?.Count > loveIndex) leftPath = device.LoveLeftPoses[loveIndex];
                if (device?.LoveRightPoses?.Count > loveIndex) rightPath = device.LoveRightPoses[loveIndex];
            }
            else
            {
                if (device?.LeftPoses?.Count > 0) leftPath = device.LeftPoses[_random.Next(device.LeftPoses.Count)];
                if (device?.RightPoses?.Count > 0) rightPath = device.RightPoses[_random.Next(device.RightPoses.Count)];
            }

            // Paths must be absolute, since a Uri built with UriKind.Absolute throws for relative
            // strings.
            if (!string.IsNullOrEmpty(leftPath)) ImgLeftPose.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(leftPath, UriKind.Absolute));
            if (!string.IsNullOrEmpty(rightPath)) ImgRightPose.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(rightPath, UriKind.Absolute));
        }

        /// <summary>
        /// The button is hidden for the whole run, and the loop runs on a thread-pool thread so its
        /// waits don't freeze the UI. Each shot takes about 3.5 s of countdown (5 steps of 700 ms)
        /// plus 1 s after the trigger. The loop only triggers the camera; the photos arrive later
        /// through Instance_OnSnapshot, and the loop does not wait for them.
        /// </summary>
        [LogAspect]
        private void BtnTakePicture_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CAMERA);
            BtnCapture.IsEnabled = false;
            BtnCapture.Visibility = Visibility.Collapsed;
            var vm = MainViewModel.Instance;

            Task.Run(() =>
            {
                // The count is copied into a local, so the loop counts down without changing the
                // field that the snapshot handler compares against.
                int shootCount = _requiredPhotoCount;
                int captureIndex = 0;

                while (shootCount > 0)
                {
                    // Each step checks the flag first, so an unload in the middle of a session
                    // ends the loop quietly.
                    if (!_isPageActive) return;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        GenerateRandomPoses(captureIndex);
                        TxtLiveViewInfo.Text = "Kameraya Bakın";
                        TxtCaptureTime.Visibility = Visibility.Visible;
                        // The idle timer is reset on every shot so the timeout prompt can't appear
                        // during a long capture run.
                        ResetTimer();
                    });

                    int remainCaptureTime = 5;
                    while (remainCaptureTime >= 1)
                    {
                        if (!_isPageActive) return;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Invoke is synchronous, so the closure shows the current value before
                            // the decrement below; the count therefore reads 5, 4, 3, 2, 1.
                            TxtCaptureTime.Text = remainCaptureTime.ToString();
                        });

                        // This blocks only the pool thread, not the dispatcher.
                        Task.Delay(700).Wait();
                        remainCaptureTime--;
                    }

                    if (!_isPageActive) return;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        TxtCaptureTime.Visibility = Visibility.Collapsed;
                        Player.Play(SOUND_TYPES.SHUTTER);
                    });

                    // Only Logitech cameras are triggered; with any other camera type the loop
                    // still counts down, but nothing is captured here.
                    if (vm.Device.Camera.Type == CAMERA_TYPES.LOGITECH)
                    {
                        LogitechCameraHandler.Instance.TakePhoto();
                    }
                    
                    Task.Delay(1000).Wait();
                    shootCount--;
                    captureIndex++;
                }
            });
        }

        /// <summary>
        /// The page owns the frame once the event fires, and the finally block disposes it on
        /// success and on failure. The file name combines a second-resolution timestamp with a
        /// GUID, so two snapshots in the same second still get distinct files under
        /// LocalApplicationData\SelfUI\Captureds.
        /// </summary>
        private void Instance_OnSnapshot(System.Drawing.Bitmap frame)
        {
            if (!_isPageActive) return;

            try
            {
                string basePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI", "Captureds");
                if (!System.IO.Directory.Exists(basePath))
                    System.IO.Directory.CreateDirectory(basePath);

                string fileName = System.IO.Path.Combine(basePath, $"photo_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid()}.jpg");

                ProcessImageAndGeneratePreview(fileName, frame);
            }
            catch (Exception ex)
            {
                // On failure the capture button is shown again so the user can retry; the error is
                // only logged.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    BtnCapture.IsEnabled = true;
                    BtnCapture.Visibility = Visibility.Visible;
                });
                LogHandler.Log("Error in Instance_OnSnapshot: " + ex.Message);
            }
            finally
            {
                frame?.Dispose();
            }
        }

        /// <summary>
        /// Produces two crops per snapshot, each by scaling to fill and then cropping: one at the
        /// first size listed for the current menu, and one at the first SELFIMIX size, saved next
        /// to it (photo_X.jpg becomes photo_X_selfimix.jpg). With no frame, the image is read back
        /// from fileName, so that file must already exist. The saved paths are then added to the
        /// view model, and the final photo starts the filter stage.
        /// </summary>
        private void ProcessImageAndGeneratePreview(string fileName, System.Drawing.Bitmap rawFrame)
        {
            var vm = MainViewModel.Instance;
            var captureSize = ImageHandler.GetCapturedSizes(vm.Menu.Type).FirstOrDefault();
            var selfimixSize = ImageHandler.GetCapturedSizes(MENU_TYPES.SELFIMIX).FirstOrDefault();
            string selfimixFileName = fileName.Replace(".jpg", "_selfimix.jpg");

            if (rawFrame != null)
            {
                // A copy of the frame is taken while holding its lock, and all later scaling works
                // on that copy.
                lock (rawFrame)
                {
                    using (var currentBitmap = new System.Drawing.Bitmap(rawFrame))
                    {
                        using (var scaledBitmap = ImageHandler.ScaleToFill(currentBitmap, captureSize.width, captureSize.height))
                        {
                            System.Drawing.Bitmap finalBitmap = null;
                            // These four menus use the taller bottom overlay, so their crop is
                            // shifted vertically by 0.35 instead of centred.
                            if (vm.Menu.Type == MENU_TYPES.SELFIBOOM || vm.Menu.Type == MENU_TYPES.SELFIPRIME || vm.Menu.Type == MENU_TYPES.SELFILOVE || vm.Menu.Type == MENU_TYPES.VINTAGE)
                            {
                                finalBitmap = ImageHandler.CropWithVerticalOffset(scaledBitmap, captureSize.width, captureSize.height, 0.35f);
                            }
                            else
                            {
                                finalBitmap = ImageHandler.CropCenter(scaledBitmap, captureSize.width, captureSize.height);
                            }

                            // The using block releases the cropped bitmap as soon as it is saved,
                            // whichever crop produced it.
                            using (finalBitmap)
                            {
                                finalBitmap.Save(fileName, System.Drawing.Imaging.ImageFormat.Jpeg);
                            }
                        }

                        // The SELFIMIX version is always centre-cropped, whatever the menu.
                        using (var selfimixScaledBitmap = ImageHandler.ScaleToFill(currentBitmap, selfimixSize.width, selfimixSize.height))
                        {
                            using (var selfimixFinalBitmap = ImageHandler.CropCenter(selfimixScaledBitmap, selfimixSize.width, selfimixSize.height))
                            {
                                selfimixFinalBitmap.Save(selfimixFileName, System.Drawing.Imaging.ImageFormat.Jpeg);
                            }
                        }
                        
                        // This file is named after the device, so each snapshot overwrites it; it
                        // holds the uncropped frame, and its path is published as
                        // CameraLastImagePath.
                        string mirroredPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fileName), vm.Device.DeviceName + ".jpg");
                        currentBitmap.Save(mirroredPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                        vm.CameraLastImagePath = mirroredPath;

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Stop before Begin restarts the flash even if the previous one is
                            // still playing.
                            _flashStoryboard?.Stop();
                            _flashStoryboard?.Begin();
                        });
                    }
                }
            }
            else
            {
                // This branch always centre-crops, with no vertical offset for the overlay menus.
                using (var loadedBitmap = new System.Drawing.Bitmap(fileName))
                {
                    using (var scaledResult = ImageHandler.ScaleToFill(loadedBitmap, captureSize.width, captureSize.height))
                    {
                        using (var finalBitmap = ImageHandler.CropCenter(scaledResult, captureSize.width, captureSize.height))
                        {
                            finalBitmap.Save(fileName, System.Drawing.Imaging.ImageFormat.Jpeg);
                        }
                    }
                    
                    using (var selfimixScaledResult = ImageHandler.ScaleToFill(loadedBitmap, selfimixSize.width, selfimixSize.height))
                    {
                        using (var selfimixFinalBitmap = ImageHandler.CropCenter(selfimixScaledResult, selfimixSize.width, selfimixSize.height))
                        {
                            selfimixFinalBitmap.Save(selfimixFileName, System.Drawing.Imaging.ImageFormat.Jpeg);
                        }
                    }

                    string mirroredPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fileName), vm.Device.DeviceName + ".jpg");
                    // The device-named copy here is read back from the cropped file just saved,
                    // not from the raw image.
                    using (var mirroredBmp = new System.Drawing.Bitmap(fileName))
                    {
                        mirroredBmp.Save(mirroredPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                    vm.CameraLastImagePath = mirroredPath;
                }
            }

            // UI thread'e geri dön
            Application.Current.Dispatcher.Invoke(() =>
            {
                // If the page has left, the photo files stay on disk but are not added to the
                // collections.
                if (!_isPageActive) return;

                vm.Captureds.Add(new CapturedModel
                {
                    IsPreview = false,
                    IsSelected = false,
                    Path = fileName
                });
                
                vm.SelfimixCaptureds.Add(new CapturedModel
                {
                    IsPreview = false,
                    IsSelected = false,
                    Path = selfimixFileName
                });

                // For example, after the third snapshot of a nine-shot session the counter reads
                // "3/9".
                TxtRemainCount.Text = $"{vm.Captureds.Count}/{_requiredPhotoCount}";

                // The snapshot that reaches the required count stops live view, waits 1.5 s off
                // the UI thread, builds three filter previews from this last photo only, and then
                // navigates.
                if (vm.Captureds.Count >= _requiredPhotoCount)
                {
                    PauseLiveView();
                    TxtLiveViewInfo.Text = "Seçimlerinizi Yapın";
                    Task.Run(async () =>
                    {
                        await Task.Delay(1500);

                        // The synchronous Invoke calls below add every preview to this list before
                        // the final Invoke reads it. Each BitmapImage is built on the UI thread
                        // with OnLoad, so the stream is read fully before the using block disposes
                        // it. Freeze makes the image usable from bindings.
                        var tempFilters = new List<FilterModel>();
                        FILTER_TYPES[] filterList = { FILTER_TYPES.NORMAL, FILTER_TYPES.RETRO, FILTER_TYPES.ROSE };

                        foreach (var ftype in filterList)
                        {
                            using (var bmp = ImageHandler.FilterImage(fileName, ftype))
                            {
                                using (var ms = new System.IO.MemoryStream())
                                {
                                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                    ms.Position = 0;
                                    
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        var bi = new System.Windows.Media.Imaging.BitmapImage();
                                        bi.BeginInit();
                                        bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                                        bi.StreamSource = ms;
                                        bi.EndInit();
                                        bi.Freeze();

                                        // VINTAGE and SELFIRETRO start with RETRO selected; every
                                        // other menu starts with NORMAL.
                                        tempFilters.Add(new FilterModel
                                        {
                                            Type = ftype,
                                            Image = bi,
                                            Name = ftype.ToString(),
                                            IsSelected = (vm.Menu.Type == MENU_TYPES.VINTAGE || vm.Menu.Type == MENU_TYPES.SELFIRETRO) ? ftype == FILTER_TYPES.RETRO : ftype == FILTER_TYPES.NORMAL
                                        });
                                    });
                                }
                            }
                        }
                        
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // If the page left during the wait or while filtering, the previews
                            // are discarded and no navigation happens.
                            if (!_isPageActive) return;

                            vm.FilterCaptureds.Clear();
                            foreach(var tf in tempFilters)
                            {
                                vm.FilterCaptureds.Add(tf);
                            }
                            
                            // Cleared before navigating so that late snapshots or frames are
                            // ignored even before Unloaded fires.
                            _isPageActive = false;
                            vm.CurrentPage = new CapturedPage();
                        });
                    });
                }
            });
        }

        /// <summary>
        /// Only Logitech cameras are handled. Four menus (SELFIDREAM, SELFI4CUT, SELFICUTE,
        /// SELFIMAX) pass true as the second Connect argument. A failed connect returns before any
        /// subscription, light or live view, and exceptions are logged rather than rethrown.
        /// </summary>
        private void OpenSession()
        {
            try
            {
                var vm = MainViewModel.Instance;

                if (vm.Device.Camera.Type == CAMERA_TYPES.LOGITECH)
                {
                    bool isSelfiMaxMenu = false;
                    if (vm.Menu != null && (vm.Menu.Type == MENU_TYPES.SELFIDREAM || vm.Menu.Type == MENU_TYPES.SELFI4CUT || vm.Menu.Type == MENU_TYPES.SELFICUTE || vm.Menu.Type == MENU_TYPES.SELFIMAX))
                        isSelfiMaxMenu = true;
                        
                    var connectResult = LogitechCameraHandler.Instance.Connect(vm.SelectedCameraIndex, isSelfiMaxMenu, vm.Device.Camera.LogitechOrientation);
                    if (!connectResult.Success) return;

                    // The handler is a singleton, so these subscriptions would keep the page
                    // referenced if CloseSession did not remove them.
                    LogitechCameraHandler.Instance.OnFrameReceived += Instance_OnFrameReceived;
                    LogitechCameraHandler.Instance.OnSnapshot += Instance_OnSnapshot;
                    LogitechCameraHandler.Instance.OnFpsUpdated += Instance_OnFpsUpdated;

                    // Kamera kayıttan hazır gelir, stabilize olmasını bekle
                    Task.Delay(250).Wait();
                    
                    // Lights come on only after a successful connect and the 250 ms wait.
                    OpenLight();
                    StartLiveView();
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("OpenSession Exception: " + ex.Message);
            }
        }

        private void CloseSession()
        {
            try
            {
                // Runs on the UI thread during Unloaded. The page unsubscribes before Disconnect
                // so no callback reaches it during teardown, and only then are the lights turned
                // off.
                Task.Delay(250).Wait();
                var vm = MainViewModel.Instance;
                if (vm.Device.Camera.Type == CAMERA_TYPES.LOGITECH)
                {
                    LogitechCameraHandler.Instance.OnFrameReceived -= Instance_OnFrameReceived;
                    LogitechCameraHandler.Instance.OnSnapshot -= Instance_OnSnapshot;
                    LogitechCameraHandler.Instance.OnFpsUpdated -= Instance_OnFpsUpdated;
                    
                    LogitechCameraHandler.Instance.Disconnect();
                    
                    CloseLight();
                    
                    Task.Delay(1000).Wait();
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("CloseSession Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// When called from the UI thread, the Invoke runs inline; the capture button is enabled
        /// here even for camera types that start no live view.
        /// </summary>
        private void StartLiveView()
        {
            var vm = MainViewModel.Instance;
            if (vm.Device.Camera.Type == CAMERA_TYPES.LOGITECH)
                LogitechCameraHandler.Instance.StartLiveView();

            Application.Current.Dispatcher.Invoke(() =>
            {
                BtnCapture.IsEnabled = true;
            });
        }

        /// <summary>
        /// Only Logitech cameras have a live view to stop; for other types this does nothing.
        /// </summary>
        private void PauseLiveView()
        {
            var vm = MainViewModel.Instance;
            if (vm.Device.Camera.Type != CAMERA_TYPES.LOGITECH)
                return;

            LogitechCameraHandler.Instance.StopLiveView();
        }

        private void Instance_OnFpsUpdated(int fps)
        {
            // Invoke blocks the camera thread until the dispatcher has stored the value.
            Application.Current.Dispatcher.Invoke(() =>
            {
                MainViewModel.Instance.CurrentFps = fps;
            });
        }

        /// <summary>
        /// Each frame is encoded to JPEG in memory and decoded on the UI thread. Invoke is
        /// synchronous, so the stream is still open while BitmapFrame reads it with OnLoad. The
        /// page disposes every frame it receives, including frames dropped early while the page is
        /// inactive.
        /// </summary>
        private void Instance_OnFrameReceived(System.Drawing.Bitmap frame)
        {
            if (frame == null || !_isPageActive) return;

            try
            {
                using (frame)
                {
                    using (var ms = new System.IO.MemoryStream())
                    {
                        frame.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                        ms.Position = 0;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var decoder = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                            var writeable = new WriteableBitmap(decoder);
                            writeable.Freeze();
                            MainViewModel.Instance.LiveView = writeable;
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("Instance_OnFrameReceived Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Drives four pins in a fixed order: front, top, back and init. RASPI receives the
        /// configured values unchanged, while ARDUINO values are treated as percentages and scaled
        /// to 0–255 with integer division, so 60 becomes 60*255/100 = 153 and 100 becomes 255.
        /// Other light types send nothing, and errors are only logged.
        /// </summary>
        private void OpenLight()
        {
            try
            {
                var light = MainViewModel.Instance.Device.Light;
                if (light.Type == Enums.LIGHT_TYPES.RASPI)
                {
                    var pins = new List<Tuple<int, int>>
                    {
                        new Tuple<int, int>(light.FrontPin, light.OpenFrontPwm),
                        new Tuple<int, int>(light.TopPin, light.OpenTopPwm),
                        new Tuple<int, int>(light.BackPin, light.OpenBackPwm),
                        new Tuple<int, int>(light.InitPin, light.OpenInitPwm)
                    };
                    Manager.RaspberryHandlers.RaspberryHandler.Send(pins);
                }
                else if (light.Type == Enums.LIGHT_TYPES.ARDUINO)
                {
                    var pins = new List<Tuple<int, int>>
                    {
                        new Tuple<int, int>(light.FrontPin, light.OpenFrontPwm * 255 / 100),
                        new Tuple<int, int>(light.TopPin, light.OpenTopPwm * 255 / 100),
                        new Tuple<int, int>(light.BackPin, light.OpenBackPwm * 255 / 100),
                        new Tuple<int, int>(light.InitPin, light.OpenInitPwm * 255 / 100)
                    };
                    Manager.ArduinoHandlers.ArduinoHandler.Send(pins);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("OpenLight Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors OpenLight with the Close values: for example, an ARDUINO close value of 0 sends
        /// 0, and 50 sends 127 after integer division.
        /// </summary>
        private void CloseLight()
        {
            try
            {
                var light = MainViewModel.Instance.Device.Light;
                if (light.Type == Enums.LIGHT_TYPES.RASPI)
                {
                    var pins = new List<Tuple<int, int>>
                    {
                        new Tuple<int, int>(light.FrontPin, light.CloseFrontPwm),
                        new Tuple<int, int>(light.TopPin, light.CloseTopPwm),
                        new Tuple<int, int>(light.BackPin, light.CloseBackPwm),
                        new Tuple<int, int>(light.InitPin, light.CloseInitPwm)
                    };
                    Manager.RaspberryHandlers.RaspberryHandler.Send(pins);
                }
                else if (light.Type == Enums.LIGHT_TYPES.ARDUINO)
                {
                    var pins = new List<Tuple<int, int>>
                    {
                        new Tuple<int, int>(light.FrontPin, light.CloseFrontPwm * 255 / 100),
                        new Tuple<int, int>(light.TopPin, light.CloseTopPwm * 255 / 100),
                        new Tuple<int, int>(light.BackPin, light.CloseBackPwm * 255 / 100),
                        new Tuple<int, int>(light.InitPin, light.CloseInitPwm * 255 / 100)
                    };
                    Manager.ArduinoHandlers.ArduinoHandler.Send(pins);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("CloseLight Error: " + ex.Message);
            }
        }
    }
}
