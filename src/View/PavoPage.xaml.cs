/*
 * Runs a kiosk card payment on a POS device. A consent overlay with a QR code and a 10-second
 * countdown comes first. Only accepting it starts the 65-second payment countdown and
 * StartPosAsync, which fetches device info when no serial is known, pairs, then requests the
 * payment. Page_Unloaded stops both timers and sends a POS cancel unless a payment result has
 * returned. _isCancelling and IsPaymentProcessCompleted are shared by timer ticks, button handlers
 * and the running payment task, so answers arriving after a cancel show no error popup, while a
 * successful charge is still recorded.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Manager.PavoHandlers;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.ViewModel;

namespace SelfUI.View
{
    public partial class PavoPage : Page
    {
        /// <summary>
        /// Payment countdown timer. StartTimer creates it once and then reuses it, so Timer_Tick is
        /// attached only once.
        /// </summary>
        private DispatcherTimer Timer { get; set; }
        private DispatcherTimer _consentTimer { get; set; }
        /// <summary>
        /// Seconds left in the payment countdown, reset to 65 by StartTimer. StartPosAsync reads it
        /// to choose between a popup (more than 10 left) and a silent exit.
        /// </summary>
        private int _remainingSeconds = 65;
        /// <summary>
        /// Seconds left on the consent overlay, reset to 10 by each StartConsentTimer call.
        /// </summary>
        private int _consentRemainingSeconds = 10;
        /// <summary>
        /// Set false just before the payment request and true once StartPaymentAsync returns,
        /// whatever the outcome. While it is false, leaving the page or timing out sends a cancel
        /// to the POS.
        /// </summary>
        public bool IsPaymentProcessCompleted { get; set; } = false;
        /// <summary>
        /// Set by the back button, consent cancel or timeout, the countdown and silent exits.
        /// StartPosAsync checks it to stay silent once the page is being left, and Timer_Tick
        /// checks it so the 5-second cancel is not repeated.
        /// </summary>
        private bool _isCancelling = false;
        /// <summary>
        /// True when the menu name contains "Dream" in any letter case; it only controls
        /// AiConsentText visibility.
        /// </summary>
        private bool _isAiMenu = false;

        public PavoPage()
        {
            InitializeComponent();
            // Bindings use the shared singleton, so Paid and Remain written here are the same
            // values other pages read through MainViewModel.Instance.
            this.DataContext = MainViewModel.Instance;
            IsPaymentProcessCompleted = false;
        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the event handled stops WPF from moving the window when a touch pan reaches
            // the end of a scroll range.
            e.Handled = true;
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
        }

        [LogAspect]
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _isCancelling = false;
            MainViewModel.Instance.Paid = 0;
            // The charge is the menu total minus the discount, and zero or less is raised to 1.
            // For example, a total of 50 with a discount of 60 gives -10, which becomes 1.
            MainViewModel.Instance.Remain = MainViewModel.Instance.Menu.TotalPrice - MainViewModel.Instance.DiscountAmount;
            if (MainViewModel.Instance.Remain <= 0)
                MainViewModel.Instance.Remain = 1;

            // Loading only shows consent; no POS call is made until the customer accepts.
            ShowConsentOverlay();
        }

        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
            StopConsentTimer();
            if (!IsPaymentProcessCompleted)
            {
                // Fire-and-forget so unloading does not wait on the device; StopPosAsync logs its
                // own errors.
                Task.Run(() => StopPosAsync());
            }
        }

        private void ShowConsentOverlay()
        {
            try
            {
                // AI Menü tespiti
                _isAiMenu = MainViewModel.Instance.Menu.Name.IndexOf("Dream", StringComparison.OrdinalIgnoreCase) >= 0;
                
                if (_isAiMenu)
                    AiConsentText.Visibility = Visibility.Visible;
                else
                    AiConsentText.Visibility = Visibility.Collapsed;

                ConsentQrImage.Source = ImageHandler.GenerateAgreementsQR();
                ConsentOverlay.Visibility = Visibility.Visible;
                StartConsentTimer();
            }
            catch (Exception ex)
            {
                LogHandler.Log("PavoPage ShowConsentOverlay Error: " + ex.Message, false);
                // If the name check or QR generation throws, the overlay and countdown still
                // appear without the QR, so the page either gets an answer or times out.
                ConsentOverlay.Visibility = Visibility.Visible;
                StartConsentTimer();
            }
        }

        private void StartConsentTimer()
        {
            if (_consentTimer == null)
            {
                _consentTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _consentTimer.Tick += ConsentTimer_Tick;
            }
            _consentRemainingSeconds = 10;
            if (ConsentCountdownText != null) ConsentCountdownText.Text = _consentRemainingSeconds.ToString();
            _consentTimer.Start();
        }

        private void StopConsentTimer()
        {
            if (_consentTimer != null)
            {
                _consentTimer.Stop();
            }
        }

        private void ConsentTimer_Tick(object sender, EventArgs e)
        {
            _consentRemainingSeconds--;
            if (ConsentCountdownText != null) ConsentCountdownText.Text = _consentRemainingSeconds.ToString();

            // Timeout
            if (_consentRemainingSeconds <= 0)
            {
                // Reaching 0 takes 10 ticks, about 10 seconds. It is handled like Cancel: back to
                // the previous page, not the slider.
                StopConsentTimer();
                _isCancelling = true;
                NavigateBack();
            }
        }

        private async void BtnAcceptConsent_Click(object sender, RoutedEventArgs e)
        {
            Utilities.Player.Play(Enums.SOUND_TYPES.CLICK);
            StopConsentTimer();
            ConsentOverlay.Visibility = Visibility.Collapsed;
            
            // Kabul edildikten sonra ödeme sürecini başlat
            StartTimer();
            await StartPosAsync();
        }

        private void BtnCancelConsent_Click(object sender, RoutedEventArgs e)
        {
            Utilities.Player.Play(Enums.SOUND_TYPES.CLICK);
            StopConsentTimer();
            _isCancelling = true;
            NavigateBack();
        }

        private void StartTimer()
        {
            if (Timer == null)
            {
                Timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                Timer.Tick += Timer_Tick;
            }
            _remainingSeconds = 65;
            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();
            Timer.Start();
        }

        private void StopTimer()
        {
            if (Timer != null)
            {
                Timer.Stop();
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            _remainingSeconds--;
            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();

            // With a start of 65, this fires on the 60th tick. The POS request is cancelled while
            // the page is still shown, and _isCancelling makes StartPosAsync drop the unsuccessful
            // answer that follows.
            if (_remainingSeconds == 5 && !IsPaymentProcessCompleted && !_isCancelling)
            {
                _isCancelling = true;
                Task.Run(() => StopPosAsync());
            }

            if (_remainingSeconds <= 0)
            {
                StopTimer();
                _isCancelling = true;
                // At zero the page always goes to the slider; a second cancel is sent only if no
                // payment result has come back.
                if (!IsPaymentProcessCompleted) // Ödeme yapılmadıysa
                    Task.Run(() => StopPosAsync());
                
                MainViewModel.Instance.CurrentPage = new SliderPage();
            }
        }

        [LogAspect]
        private async Task StartPosAsync()
        {
            try
            {
                SelfUI.Utilities.Player.Play(Enums.SOUND_TYPES.POS);

                var vm = MainViewModel.Instance;

                // Device info is fetched only when PavoHandlers.DeviceSerialNumber is empty; the
                // returned serial is copied into vm.Device.TerminalNo.
                if (string.IsNullOrEmpty(PavoHandlers.DeviceSerialNumber))
                {
                    var deviceInfo = await PavoHandlers.GetDeviceInfoAsync();
                    if (deviceInfo != null && deviceInfo.TransactionHandle != null)
                    {
                        vm.Device.TerminalNo = deviceInfo.TransactionHandle.SerialNumber;
                    }
                    else
                    {
                        // When the page is already being left, failures return quietly so no popup
                        // or second navigation follows the user's exit.
                        if (!_isCancelling) ShowPosError("Pavo POS cihaz bilgisi alınamadı, bağlantı başarısız");
                        return;
                    }
                }

                // Pairing runs before every payment. A null response and HasError both end the
                // attempt, and the device's own message is preferred when present.
                var pairResponse = await PavoHandlers.PairDeviceAsync();
                if (pairResponse == null)
                {
                    if (!_isCancelling) ShowPosError("Pavo POS eşleştirme başarısız");
                    return;
                }
                if (pairResponse.HasError)
                {
                    if (!_isCancelling)
                    {
                        string errMsg = !string.IsNullOrEmpty(pairResponse.Message) ? pairResponse.Message : "Pavo POS eşleştirme hatası oluştu.";
                        ShowPosError(errMsg);
                    }
                    return;
                }

                // The same integer amount is sent to the POS and stored in the local card record
                // below.
                int amount = Convert.ToInt32(vm.Remain);

                IsPaymentProcessCompleted = false;
                // İşlem Başlatıldı
                var payment = await PavoHandlers.StartPaymentAsync(amount, vm.Menu.Name, false);
                IsPaymentProcessCompleted = true; // İşlem veya Timeout tamamlandı sayılır.

                // İptal sırasında da tamamlanan başarılı ödeme işlenir: müşteriden çekilen tutar kaydedilir ve hizmet verilir.
                if (_isCancelling && payment?.Data?.isSuccessful != true) return;

                // A timeout reported by the POS leaves for the slider without any popup.
                if (payment != null && payment.IsTimeout)
                {
                    SilentlyExitToSlider();
                    return;
                }

                if (payment != null && payment.Data != null)
                {
                    if (payment.Data.isSuccessful)
                    {
                        // createDate is parsed once and then split into a short date string and an
                        // HH:mm:ss string for the local record.
                        var parsedDate = Convert.ToDateTime(payment.Data.createDate);
                        bool discounted = vm.DiscountAmount > 0;

                        if (!string.IsNullOrEmpty(payment.Data.customerReceiptImage))
                            vm.PosReceiptBase64 = payment.Data.customerReceiptImage;
                        else
                            vm.PosReceiptBase64 = string.Empty;

                        // Local records are written on the thread pool while the success popup is
                        // shown. The lambda reads vm's Menu, Device and Destination when it runs,
                        // not when it is queued.
                        Task.Run(() =>
                        {
                            LocalDBHandler.AddCreditCard(vm.Device.Id, vm.Menu, amount, payment.Data.cardNo, payment.TransactionHandle.SerialNumber,
                            payment.Data.batchNo, payment.Data.authorizationCode, parsedDate.Date.ToShortDateString(), parsedDate.ToString("HH:mm:ss"),
                            payment.Data.retrievalReferenceNo, payment.Data.merchant, payment.Data.acquirerId, payment.Data.cardReaderSlotText, payment.Data.cardType,
                            payment.Data.cardTypeText, false, discounted);

                            LocalDBHandler.AddMenuUsage(vm.Device.Id, vm.Menu.Name);
                            if (vm.Destination != null)
                                LocalDBHandler.AddCountryUsage(vm.Device.Id, vm.Destination.CountryCode);
                        });

                        // Invoke waits until ShowDialog returns, so the next page is chosen only
                        // after the popup closes.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            StopTimer();
                            NotificationPopup popup = new NotificationPopup(NOTIFICATION_TYPES.PaymentSuccess, string.Empty, 5);
                            popup.ShowDialog();
                        });

                        // Only an active barcode is consumed. The server call needs a nonzero Id,
                        // while the local record is written either way.
                        if (vm.Barcode != null && vm.Barcode.IsActive == 1)
                        {
                            if (vm.Barcode.Id != 0)
                                Task.Run(async () =>
                                {
                                    await ApiHandler.UseBarcodeAsync(vm.Barcode.Id, vm.Device.Id);
                                });
                            Task.Run(() =>
                            {
                                LocalDBHandler.AddBarcode(vm.Device.Id, vm.Menu.Name, vm.Barcode.Barcode, "JALRAFEN");
                            });
                        }

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The next page is PhoneUploadPage without a camera,
                            // BiometricCameraPage for pass-photo menus, and otherwise CameraPage.
                            if (vm.Device.Camera.Type == Enums.CAMERA_TYPES.NONE)
                                vm.CurrentPage = new PhoneUploadPage();
                            else if (vm.Menu.Type == Enums.MENU_TYPES.PASSPHOTO)
                                vm.CurrentPage = new BiometricCameraPage();
                            else
                                vm.CurrentPage = new CameraPage();
                        });
                    }
                    else
                    {
                        if (_isCancelling) return;
                        // A declined payment with more than 10 seconds left shows an abort popup
                        // and then the slider; otherwise the page leaves silently.
                        if (_remainingSeconds > 10)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                StopTimer();
                                NotificationPopup popup = new NotificationPopup(NOTIFICATION_TYPES.PaymentAbort, string.Empty, 5);
                                popup.ShowDialog();
                                MainViewModel.Instance.CurrentPage = new SliderPage();
                            });
                        }
                        else
                        {
                            SilentlyExitToSlider();
                        }
                    }
                }
                else
                {
                    // No payment data uses the same 10-second threshold: an error popup when there
                    // is time left, a silent exit near the end.
                    if (_remainingSeconds <= 10)
                    {
                        SilentlyExitToSlider();
                    }
                    else
                    {
                        ShowPosError("Pavo POS ödeme yanıtı alınamadı.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions follow the same rules: nothing while cancelling, a silent exit at 10
                // seconds or less, otherwise an error popup.
                if (_isCancelling) return;
                if (_remainingSeconds <= 10)
                {
                    SilentlyExitToSlider();
                    return;
                }
                ShowPosError("Pavo POS genel hata: " + ex.Message);
            }
        }

        private void SilentlyExitToSlider()
        {
            // Marks the page as leaving so a StartPosAsync still waiting on the device returns
            // without popups.
            _isCancelling = true;
            App.Current.Dispatcher.Invoke(() => {
                StopTimer();
                SelfUI.ViewModel.MainViewModel.Instance.CurrentPage = new SliderPage();
            });
        }

        [LogAspect]
        private async Task StopPosAsync()
        {
            try
            {
                // Failures are only logged because every caller starts this with Task.Run and
                // never awaits the task.
                await PavoHandlers.CancelPaymentAsync();
            }
            catch (Exception ex)
            {
                LogHandler.Log("StopPos error: " + ex.Message, false);
            }
        }

        private void ShowPosError(string message)
        {
            // May be reached after awaits in StartPosAsync, so the popup and page change are run
            // through the dispatcher. The slider is shown only after the popup closes.
            Application.Current.Dispatcher.Invoke(() =>
            {
                StopTimer();
                NotificationPopup popup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, message, 5);
                popup.ShowDialog();
                LogHandler.Log(message, true);
                MainViewModel.Instance.CurrentPage = new SliderPage();
            });
        }

        [LogAspect]
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            Utilities.Player.Play(Enums.SOUND_TYPES.CLICK);
            // Both timers are stopped because back can be pressed during consent or during
            // payment.
            StopTimer();
            StopConsentTimer();
            _isCancelling = true;
            NavigateBack();
        }

        
        private void NavigateBack()
        {
            try
            {
                // The cancel is sent whenever no payment result has returned, including exits from
                // the consent step, where no payment has started.
                if (!IsPaymentProcessCompleted)
                    Task.Run(() => StopPosAsync());

                var vm = SelfUI.ViewModel.MainViewModel.Instance;
                // A menu with exactly one payment option goes back to AcceptMenuPage; any other
                // count, or no list, goes to PaymentPage.
                if (vm.Menu.Payments != null && vm.Menu.Payments.Count == 1)
                    vm.CurrentPage = new AcceptMenuPage();
                else
                    vm.CurrentPage = new PaymentPage();
            }
            catch (Exception ex)
            {
                // Errors are only logged, so if navigation throws the page stays where it is.
                LogHandler.Log("PavoPage Back Error: " + ex.Message, false);
            }
        }
    }
}
