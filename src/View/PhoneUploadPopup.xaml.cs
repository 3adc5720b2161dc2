/*
 * Drives a modal popup that shows a QR code and polls a backend until a phone has uploaded the
 * required number of photos for the device. Loading registers a fresh QR id with the API, renders
 * the code and starts a one-second timer. That timer counts down from 180 and runs a check on
 * every even remaining value. When the uploaded count matches, the photos are downloaded, resized,
 * saved locally and loaded into the shared view model with filter previews before the
 * captured-photo popup opens. The `_isChecking` flag keeps overlapping checks from running.
 */
using Newtonsoft.Json;
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SelfUI.View
{
    public partial class PhoneUploadPopup : BasePopup
    {
        private DispatcherTimer Timer { get; set; }
        private Guid PhoneQRId { get; set; }
        /// <summary>
        /// Counts ticks left before the timeout prompt; with the one-second interval, 180 ticks is
        /// about three minutes.
        /// </summary>
        private int remainingSeconds = 180;
        /// <summary>
        /// Set for the whole of a check, so ticks that arrive meanwhile return early and the
        /// countdown pauses until the check ends.
        /// </summary>
        private bool _isChecking = false;

        public PhoneUploadPopup()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
        }

        [LogAspect]
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A new id per load ties this QR code, the API registration and later polls to a
            // single session.
            PhoneQRId = Guid.NewGuid();
            BtnClose.Visibility = Visibility.Visible;

            // The id is registered with the backend before the code is shown, so a phone scanning
            // it finds a matching record.
            await ApiHandler.CreatePhoneQrAsync(PhoneQRId, MainViewModel.Instance.Device.Id,MainViewModel.Instance.RequiredPhotoCount);

            using (var bitmap = ImageHandler.GeneratePhoneQRCode(PhoneQRId,MainViewModel.Instance.RequiredPhotoCount, 130, 130))
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                ms.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = ms;
                // OnLoad decodes the whole stream during EndInit, which lets the using block
                // dispose the stream right after; Freeze makes the image usable off its creating
                // thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                ImgPhoneQR.Source = image;
            }

            // The awaits above can finish after the window has closed, so the timer only starts if
            // it is still loaded.
            if (IsLoaded) StartTimer();
        }

        [LogAspect]
        private async void Timer_Tick(object sender, EventArgs e)
        {
            if (_isChecking) return;

            remainingSeconds--;
            txtRemainTime.Text = remainingSeconds.ToString();

            // At zero the user is asked whether to continue. A false result returns to the slider
            // page and closes this popup with true, while any other result restarts the countdown
            // at 180.
            if (remainingSeconds <= 0)
            {
                StopTimer();

                var popup = new RemainTimePopup();
                popup.ShowDialog();
                if (popup.DialogResult == false)
                {
                    MainViewModel.Instance.ShowSliderPage();
                    DialogResult = true;
                }
                else
                {
                    remainingSeconds = 180;
                    txtRemainTime.Text = remainingSeconds.ToString();
                    StartTimer();

                    return;
                }
            }
            else if (remainingSeconds % 2 == 0)
            {
                await CheckForPhotosAsync();
            }
        }

        private async Task CheckForPhotosAsync()
        {
            _isChecking = true;

            try
            {
                var photos = await ApiHandler.CheckPhoneQrAsync(PhoneQRId, MainViewModel.Instance.Device.Id);
                // A partial upload (say 2 of 4) does nothing here, and polling simply continues on
                // later ticks.
                if (photos != null && photos.Count == MainViewModel.Instance.RequiredPhotoCount)
                {
                    StopTimer();

                    string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string folder = Path.Combine(appDataPath, "SelfUI", "Captureds");
                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);

                    // Earlier captures are dropped so the collection holds only this session's
                    // photos.
                    MainViewModel.Instance.Captureds.Clear();

                    var capturedSizes = ImageHandler.GetCapturedSizes(MainViewModel.Instance.Menu.Type);
                    // Only the first configured size for the menu type is used for every photo.
                    var targetSize = capturedSizes.FirstOrDefault();

                    // Download and image work run off the UI thread, and each result is marshalled
                    // back through the dispatcher because Captureds is shared with the UI.
                    await Task.Run(async () =>
                    {
                        // Photos are processed in their Index order, so Captureds follows that
                        // order as long as none fail.
                        foreach (var photo in photos.OrderBy(x => x.Index))
                        {
                            try
                            {
                                var bytes = await ApiHandler.DownloadPhonePhotoAsync(photo.Image).ConfigureAwait(false);
                                if (bytes != null && bytes.Length > 0)
                                {
                                    using (var ms = new MemoryStream(bytes))
                                    using (var bitmap = new Bitmap(ms))
                                    using (var scaled = ImageHandler.ScaleToFill(bitmap, targetSize.Item1, targetSize.Item2))
                                    using (var cropped = ImageHandler.CropCenter(scaled, targetSize.Item1, targetSize.Item2))
                                    {
                                        // The timestamp alone could repeat within one second, so
                                        // the Guid keeps names unique.
                                        string fileName = Path.Combine(folder,
                                            $"phone_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid()}.jpg");
                                        cropped.Save(fileName, ImageFormat.Jpeg);

                                        Application.Current.Dispatcher.Invoke(() =>
                                        {

                                            MainViewModel.Instance.Captureds.Add(new CapturedModel
                                            {
                                                IsPreview = false,
                                                IsSelected = false,
                                                Path = fileName,
                                            });
                                        });
                                    }
                                }
                                else
                                {
                                    LogHandler.Log("Fotoğraf verisi boş döndü: " + photo.Image);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure in one photo is logged and the loop moves on; the
                                // count check after the loop decides whether the session as a
                                // whole fails.
                                LogHandler.Log("PHONE PHOTO PROCESS ERROR: " + ex.Message);
                            }
                        }
                    });

                    // Throwing sends control to the catch below, which logs the error, restarts
                    // polling and shows a system error notice.
                    if (MainViewModel.Instance.Captureds.Count < MainViewModel.Instance.RequiredPhotoCount)
                        throw new Exception("Telefon fotoğraflarının hepsi alınamadı.");

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MainViewModel.Instance.FilterCaptureds.Clear();
                    });

                    var firstImage = MainViewModel.Instance.Captureds.FirstOrDefault()?.Path;
                    if (!string.IsNullOrEmpty(firstImage))
                    {
                        // Filter previews are built only from the first saved photo, in the order
                        // NORMAL, RETRO, ROSE.
                        await Task.Run(() =>
                        {
                            var filters = new[] {
                                FILTER_TYPES.NORMAL,
                                FILTER_TYPES.RETRO,
                                FILTER_TYPES.ROSE
                            };

                            foreach (var type in filters)
                            {
                                using (var bmp = ImageHandler.FilterImage(firstImage, type))
                                {
                                    using (var memoryStream = new MemoryStream())
                                    {
                                        bmp.Save(memoryStream, ImageFormat.Png);
                                        memoryStream.Position = 0;

                                        // Invoke is synchronous, so the memory stream is still
                                        // open while EndInit reads it, and OnLoad has copied the
                                        // data before the using block disposes it.
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            var image = new BitmapImage();
                                            image.BeginInit();
                                            image.CacheOption = BitmapCacheOption.OnLoad;
                                            image.StreamSource = memoryStream;
                                            image.EndInit();
                                            image.Freeze();

                                            MainViewModel.Instance.FilterCaptureds.Add(new FilterModel
                                            {
                                                Type = type,
                                                Image = image,
                                                Name = type.ToString(),
                                                IsSelected = (MainViewModel.Instance.Menu.Type == MENU_TYPES.VINTAGE || MainViewModel.Instance.Menu.Type == MENU_TYPES.SELFIRETRO) ? (type == FILTER_TYPES.RETRO) : (type == FILTER_TYPES.NORMAL)
                                            });
                                        });
                                    }
                                }
                            }
                        });
                    }


                    if (IsLoaded)
                    {

                        Player.Play(SOUND_TYPES.CLICK);
                        var popup = new CapturedPopup();
                        popup.ShowDialog();
                        // The captured popup's result becomes this popup's result, which also
                        // closes it.
                        this.DialogResult = (popup.DialogResult);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("CheckForPhotos ERROR: " + ex.Message);
                // Polling resumes and the error is shown only while the window is still loaded.
                if (IsLoaded)
                {
                    StartTimer();
                    var popup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, string.Empty, 5);
                    popup.ShowDialog();
                }
            }
            finally
            {
                // Cleared in every outcome so later ticks count down and check again.
                _isChecking = false;
            }
        }

        [LogAspect]
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
        }

        /// <summary>
        /// Unhooking the handler and nulling the field lets StartTimer build a fresh timer and
        /// keeps Timer_Tick from being attached twice.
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

        private void StartTimer()
        {
            // Does nothing if a timer already exists, so repeated starts never stack ticks.
            if (Timer == null)
            {
                Timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                Timer.Tick += Timer_Tick;
                Timer.Start();
            }
        }
        [LogAspect]
        private void ClosePopup_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                // The timer is stopped before DialogResult closes the window, so no tick runs
                // against a closed popup.
                StopTimer();
                DialogResult = false;
            }
            catch (Exception ex)
            {
                LogHandler.Log("Close error: " + ex.Message);
            }
        }
    }
}
