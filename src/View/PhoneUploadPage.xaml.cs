/*
 * Runs a phone-upload session: on load it clears the shared view model's photo lists, registers a
 * new session id with the API and shows it as a QR code. A one-second DispatcherTimer counts down
 * from 180 and polls the API for the uploaded photos on even-numbered seconds. At 10 seconds left
 * it shows a timeout overlay with a final countdown, and when that reaches zero the page returns
 * to the menu. Any mouse press on the page restarts the countdown. Once the API reports the
 * required number of photos, the page downloads, scales and crops each one to the menu's first
 * captured size, saves it as a JPEG, builds three filter previews from the first photo and opens
 * CapturedPage.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.ViewModel;

namespace SelfUI.View
{
    public partial class PhoneUploadPage : Page
    {
        /// <summary>
        /// Created lazily by StartTimer and set back to null by StopTimer, so ResetTimer does
        /// nothing once the timer has been stopped.
        /// </summary>
        private DispatcherTimer Timer { get; set; }
        /// <summary>
        /// A new id is generated on every load; the same id is used to create the QR session, is
        /// encoded in the QR image and is used when polling for photos.
        /// </summary>
        private Guid PhoneQRId { get; set; }

        /// <summary>
        /// Main countdown value. It pauses while a check is running and stays fixed while the
        /// timeout prompt is showing.
        /// </summary>
        private int _remainingSeconds = 180;
        /// <summary>
        /// Set while CheckForPhotosAsync runs so that ticks return early; this pauses the countdown
        /// and stops checks from overlapping.
        /// </summary>
        private bool _isChecking = false;
        private bool _isPageActive = false;

        /// <summary>
        /// Once this is true, ticks count down _finalSeconds instead of _remainingSeconds.
        /// </summary>
        private bool _isTimeoutPromptActive = false;
        /// <summary>
        /// Seeded from _remainingSeconds when the prompt appears, which is 10 on the normal path.
        /// </summary>
        private int _finalSeconds = 10;

        public PhoneUploadPage()
        {
            InitializeComponent();
            this.DataContext = MainViewModel.Instance;
        }

        /// <summary>
        /// The tunnelling preview event fires before child controls handle the press, so a press
        /// anywhere restarts the 180-second countdown and hides the overlay.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            ResetTimer();
        }

        [LogAspect]
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _isPageActive = true;

            var vm = MainViewModel.Instance;
            // Clearing the earlier session's photos keeps the later count comparison and
            // CapturedPage from seeing stale items.
            vm.Captureds.Clear();
            vm.FilterCaptureds.Clear();
            vm.Preview = null;

            GridLoading.Visibility = Visibility.Collapsed;

            PhoneQRId = Guid.NewGuid();

            // The session is created on the server before the QR is shown, so a scan always refers
            // to an existing session.
            await ApiHandler.CreatePhoneQrAsync(PhoneQRId, vm.Device.Id, vm.RequiredPhotoCount);

            // Converts the GDI bitmap to a WPF image through a PNG stream. OnLoad reads the whole
            // stream inside EndInit, so the stream can be disposed afterwards, and Freeze makes
            // the image immutable.
            using (var bmp = ImageHandler.GeneratePhoneQRCode(PhoneQRId, vm.RequiredPhotoCount, 130, 130))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;

                var img = new BitmapImage();
                img.BeginInit();
                img.StreamSource = ms;
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.EndInit();
                img.Freeze();

                ImgPhoneQR.Source = img;
            }

            if (_isPageActive) StartTimer();
        }

        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _isPageActive = false;
            StopTimer();
        }

        private void StartTimer()
        {
            if (Timer == null)
            {
                Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                Timer.Tick += Timer_Tick;
            }

            // Always restarts from the full 180 seconds and leaves prompt mode. The error path in
            // CheckForPhotosAsync depends on this and restores the old value afterwards.
            _remainingSeconds = 180;
            _isTimeoutPromptActive = false;

            if (CountdownText != null)
                CountdownText.Text = _remainingSeconds.ToString();

            if (TimeoutOverlay != null)
                TimeoutOverlay.Visibility = Visibility.Collapsed;

            Timer.Start();
        }

        private void StopTimer()
        {
            if (Timer != null)
            {
                Timer.Stop();
                // Unsubscribing and dropping the reference means the next StartTimer builds a new
                // timer with exactly one handler.
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        private void ResetTimer()
        {
            if (Timer != null)
            {
                Timer.Stop();
                _remainingSeconds = 180;

                if (CountdownText != null)
                    CountdownText.Text = _remainingSeconds.ToString();

                _isTimeoutPromptActive = false;

                if (TimeoutOverlay != null)
                    TimeoutOverlay.Visibility = Visibility.Collapsed;

                Timer.Start();
            }
        }

        [LogAspect]
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Skipping the whole tick while a check runs also freezes both countdowns until the
            // check finishes.
            if (_isChecking || !_isPageActive)
                return;

            if (!_isTimeoutPromptActive)
            {
                _remainingSeconds--;
                if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();

                // Starting from 180, the prompt appears after 170 ticks with 10 seconds left. Ten
                // more ticks reach 0 and the page navigates, about 180 seconds in total when no
                // checks intervene.
                if (_remainingSeconds <= 10)
                {
                    _isTimeoutPromptActive = true;
                    _finalSeconds = _remainingSeconds;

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
                    StopTimer();
                    MainViewModel.Instance.CurrentPage = new MenuPage(MainViewModel.Instance.Device.Menus);
                    return;
                }
            }

            // While the prompt is active, _remainingSeconds no longer changes. If it is even (10
            // on the normal path), a check runs on every prompt tick; if it is odd, no check runs
            // at all.
            if (_remainingSeconds % 2 == 0)
            {
                // Not awaited. _isChecking is set synchronously before the method's first await,
                // so the very next tick already sees it.
                CheckForPhotosAsync();
            }
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            ResetTimer();
        }

        [LogAspect]
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                // Stopping the timer first prevents a pending tick from running after the page
                // changes.
                StopTimer();
                MainViewModel.Instance.CurrentPage = new MenuPage(MainViewModel.Instance.Device.Menus);
            }
            catch (Exception ex)
            {
                LogHandler.Log("PhoneUploadPage Back Error: " + ex.Message, false);
            }
        }

        private async Task CheckForPhotosAsync()
        {
            _isChecking = true;

            try
            {
                var vm = MainViewModel.Instance;
                var photos = await ApiHandler.CheckPhoneQrAsync(PhoneQRId, vm.Device.Id);

                // Only an exact match with RequiredPhotoCount continues. Any other count falls
                // through, and polling resumes on the next even second.
                if (photos != null && photos.Count == vm.RequiredPhotoCount)
                {
                    // Stopping the timer here keeps the countdown from navigating to the menu in
                    // the middle of processing.
                    StopTimer();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        GridLoading.Visibility = Visibility.Visible;
                    });

                    var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string folder = Path.Combine(appDataPath, "SelfUI", "Captureds");

                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);

                    Application.Current.Dispatcher.Invoke(() => vm.Captureds.Clear());

                    // Every photo is scaled and cropped to the first size returned for the menu
                    // type.
                    var capturedSizes = ImageHandler.GetCapturedSizes(vm.Menu.Type);
                    var targetSize = capturedSizes.FirstOrDefault();

                    // Downloads and image work run on a thread-pool thread in Index order. A
                    // failing photo is logged and skipped, so the count check after the loop
                    // catches any shortfall.
                    await Task.Run(async () =>
                    {
                        foreach (var photo in photos.OrderBy(x => x.Index))
                        {
                            try
                            {
                                byte[] bytes = await ApiHandler.DownloadPhonePhotoAsync(photo.Image).ConfigureAwait(false);

                                if (bytes == null || bytes.Length == 0)
                                    continue;

                                using (var ms = new MemoryStream(bytes))
                                using (var bitmap = new System.Drawing.Bitmap(ms))
                                using (var scaled = ImageHandler.ScaleToFill(bitmap, targetSize.width, targetSize.height))
                                {
                                    System.Drawing.Bitmap cropped;

                                    // These four menu types crop with a 0.35 vertical offset;
                                    // every other type is cropped around the centre.
                                    if (vm.Menu.Type == MENU_TYPES.SELFIBOOM || vm.Menu.Type == MENU_TYPES.SELFIPRIME || vm.Menu.Type == MENU_TYPES.SELFILOVE || vm.Menu.Type == MENU_TYPES.VINTAGE)
                                    {
                                        cropped = ImageHandler.CropWithVerticalOffset(scaled, targetSize.width, targetSize.height, 0.35f);
                                    }
                                    else
                                    {
                                        cropped = ImageHandler.CropCenter(scaled, targetSize.width, targetSize.height);
                                    }

                                    using (cropped)
                                    {
                                        // The timestamp only changes once per second, so the Guid
                                        // keeps names unique when several photos are saved in the
                                        // same second.
                                        string fileName = Path.Combine(folder, $"phone_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid()}.jpg");
                                        cropped.Save(fileName, System.Drawing.Imaging.ImageFormat.Jpeg);

                                        // The collection is changed through the dispatcher because
                                        // this code runs on the worker thread.
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            vm.Captureds.Add(new CapturedModel
                                            {
                                                IsPreview = false,
                                                IsSelected = false,
                                                Path = fileName
                                            });
                                        });
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                LogHandler.Log("PHONE PHOTO PROCESS ERROR: " + ex.Message, false);
                            }
                        }
                    });

                    // When downloads were skipped, this throws into the catch block, which
                    // restarts the countdown and shows an error popup.
                    if (vm.Captureds.Count < vm.RequiredPhotoCount)
                        throw new Exception("Telefon fotoğraflarının hepsi alınamadı.");

                    Application.Current.Dispatcher.Invoke(() => vm.FilterCaptureds.Clear());

                    // Filter previews are built from the first saved photo only.
                    var firstImage = vm.Captureds.FirstOrDefault()?.Path;
                    if (!string.IsNullOrEmpty(firstImage))
                    {
                        await Task.Run(() =>
                        {
                            var filterTypes = new[]
                            {
                                FILTER_TYPES.NORMAL,
                                FILTER_TYPES.RETRO,
                                FILTER_TYPES.ROSE
                            };

                            foreach (var type in filterTypes)
                            {
                                using (var bmp = ImageHandler.FilterImage(firstImage, type))
                                using (var memoryStream = new MemoryStream())
                                {
                                    bmp.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                                    memoryStream.Position = 0;

                                    // Invoke blocks until the delegate finishes, so the memory
                                    // stream is still alive while OnLoad reads it, before the
                                    // using block disposes it.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        var bitmap = new BitmapImage();
                                        bitmap.BeginInit();
                                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                        bitmap.StreamSource = memoryStream;
                                        bitmap.EndInit();
                                        bitmap.Freeze();

                                        // VINTAGE and SELFIRETRO menus start with RETRO selected;
                                        // all other menu types start with NORMAL selected.
                                        vm.FilterCaptureds.Add(new FilterModel
                                        {
                                            Type = type,
                                            Image = bitmap,
                                            Name = type.ToString(),
                                            IsSelected = (vm.Menu.Type == MENU_TYPES.VINTAGE || vm.Menu.Type == MENU_TYPES.SELFIRETRO) ? type == FILTER_TYPES.RETRO : type == FILTER_TYPES.NORMAL
                                        });
                                    });
                                }
                            }
                        });
                    }

                    // Navigation is skipped if the page was unloaded while the photos were being
                    // processed.
                    if (_isPageActive)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Player.Play(SOUND_TYPES.CLICK);
                            vm.CurrentPage = new CapturedPage();
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("CheckForPhotos ERROR: " + ex.Message, false);
                if (_isPageActive)
                {
                    GridLoading.Visibility = Visibility.Collapsed;
                    // StartTimer resets the countdown to 180, so the old value is saved first and
                    // put back afterwards. For example, a failure at 42 continues from 42, not
                    // 180, with the overlay hidden and prompt mode cleared.
                    int remainingSeconds = _remainingSeconds;
                    StartTimer();
                    _remainingSeconds = remainingSeconds;
                    var popup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, string.Empty, 5);
                    popup.ShowDialog();
                }
            }
            finally
            {
                // Clearing the flag here lets ticks resume whether the check succeeded, found
                // nothing or failed.
                _isChecking = false;
            }
        }
    }
}
