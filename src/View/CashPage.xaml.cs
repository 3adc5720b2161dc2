/*
 * Runs the cash-payment screen: it collects notes from the validator for the current menu and then
 * moves on to photo capture. On load it resets Paid and Remain, starts a 60-second inactivity
 * countdown, subscribes to the validator's Stacked event and connects the validator under a shared
 * semaphore. Each stacked note adds to Paid, recomputes Remain and restarts the countdown. When
 * Remain reaches zero it disconnects, shows a success popup, records barcode use and navigates
 * onward. Inactivity leads to a 10-second overlay and then the slider page, and Back opens a
 * 15-second cancel confirmation. A completed-payment flag makes every exit path skip StopCashAsync
 * once payment has succeeded.
 */
using Manager.ValidatorHandlers;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SelfUI.View
{
    /// <summary>
    /// Interaction logic for CashPage.xaml
    /// </summary>
    public partial class CashPage : Page
    {
        /// <summary>
        /// Drives the 15-second countdown of the cancel confirmation; StartCancelTimer creates it
        /// on first use and reuses it afterwards.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _cancelTimer;
        /// <summary>
        /// Inactivity timer ticking once per second; _isTimeoutPromptActive decides whether a tick
        /// belongs to the 60-second phase or the 10-second overlay phase.
        /// </summary>
        private DispatcherTimer Timer { get; set; }
        private int _remainingSeconds = 60;
        /// <summary>
        /// Set only in CashOnStacked when Remain reaches zero; unload, timeout and back paths read
        /// it to skip StopCashAsync because the validator was already disconnected there.
        /// </summary>
        private bool _isPaymentProcessCompleted = false;

        private int _cancelRemainingSeconds = 15; // İptal sayacı (15 saniye)
        /// <summary>
        /// Set when the user confirms cancelling; it suppresses validator error popups and stops
        /// touches from restarting the inactivity timer.
        /// </summary>
        private bool _isUserCancelling = false;   // iptal akışı flag'i

        // EKRAN KAPATMA İÇİN DEĞİŞKENLER
        private bool _isTimeoutPromptActive = false; // İlk 60 sn bittiyse true
        private int _finalSeconds = 10;              // Son 10 saniye sayacı
        public CashPage()
        {
            InitializeComponent();
            // Binds to the shared singleton, so the Paid and Remain shown are the same values
            // CashOnStacked updates.
            DataContext = MainViewModel.Instance;
        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true; // Cash sayfasında bounce/parallax çalışmasın
        }


        /// <summary>
        /// Any press on the page restarts the 60-second countdown, except while the cancel
        /// confirmation is open or cancelling, so the paused inactivity timer is not restarted
        /// behind the dialog.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);

            // İptal onayı görünüyorsa, sıfırlamayı engelle (Kullanıcı seçim yapmalı)
            if (!_isUserCancelling && GridCancelConfirmation.Visibility != Visibility.Visible)
            {
                ResetTimer();
            }
        }

        [LogAspect]
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _isUserCancelling = false;

            // Example: TotalPrice 100 and DiscountAmount 30 give Remain 70; a discount larger than
            // the price clamps Remain to 0.
            MainViewModel.Instance.Paid = 0;
            MainViewModel.Instance.Remain = MainViewModel.Instance.Menu.TotalPrice - MainViewModel.Instance.DiscountAmount;
            if (MainViewModel.Instance.Remain < 0) MainViewModel.Instance.Remain = 0;

            _isPaymentProcessCompleted = false;

            StartTimer();

            // Removing first keeps the handler from being attached twice when the page loads
            // again, which would count each note twice.
            Manager.ValidatorHandlers.ValidatorHandler.Validator.Stacked -= CashOnStacked;
            Manager.ValidatorHandlers.ValidatorHandler.Validator.Stacked += new Manager.ValidatorHandlers.CValidator.StackedEventHandler(CashOnStacked);

            await StartCashAsync();
        }

        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
            StopCancelTimer();

            Manager.ValidatorHandlers.ValidatorHandler.Validator.Stacked -= CashOnStacked;

            // On success CashOnStacked has already disconnected the validator; otherwise
            // disconnect on a pool task so unloading does not wait on CashLock.
            if (!_isPaymentProcessCompleted)
            {
                Task.Run(() => StopCashAsync());
            }
        }

        #region TIMING

        private void StartTimer()
        {
            // Created once per page instance; later calls only reset the counters, hide the
            // overlay and restart it.
            if (Timer == null)
            {
                Timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                Timer.Tick += Timer_Tick;
            }

            _remainingSeconds = 60;
            _isTimeoutPromptActive = false; // Bayrağı sıfırla

            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();
            if (TimeoutOverlay != null) TimeoutOverlay.Visibility = Visibility.Collapsed;

            Timer.Start();
        }

        private void StopTimer()
        {
            if (Timer != null)
            {
                Timer.Stop();
            }
        }

        private void ResetTimer()
        {
            // Does nothing before StartTimer has created the timer, so early input cannot start a
            // countdown.
            if (Timer != null)
            {
                Timer.Stop();
                _remainingSeconds = 60;

                if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();

                _isTimeoutPromptActive = false; // Dokunma varsa her şey iptal!
                if (TimeoutOverlay != null) TimeoutOverlay.Visibility = Visibility.Collapsed;

                Timer.Start();
            }
        }

        /// <summary>
        /// Example: with no input, 60 ticks bring _remainingSeconds to 0 and show the overlay, and
        /// 10 more bring _finalSeconds to 0, so the page leaves about 70 seconds after the last
        /// reset.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (!_isTimeoutPromptActive)
            {
                // 1. AŞAMA: Normal 60 saniyelik geri sayım
                _remainingSeconds--;

                if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();

                if (_remainingSeconds <= 0)
                {
                    // Süre doldu, son 10 saniyelik pop-up'a geçiş yap
                    _isTimeoutPromptActive = true;
                    _finalSeconds = 10;

                    if (FinalCountdownText != null) FinalCountdownText.Text = _finalSeconds.ToString();
                    if (TimeoutOverlay != null) TimeoutOverlay.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // 2. AŞAMA: Ekranda Son 10 saniyelik pop-up açık
                _finalSeconds--;

                if (FinalCountdownText != null) FinalCountdownText.Text = _finalSeconds.ToString();

                if (_finalSeconds <= 0)
                {
                    // Stopped before navigating so no later tick acts on the page being replaced.
                    StopTimer();

                    if (!_isPaymentProcessCompleted)
                    {
                        Task.Run(() => StopCashAsync());
                    }
                    MainViewModel.Instance.CurrentPage = new SliderPage();
                }
            }
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            // Buton tıklandığında ses çalıyor
            Player.Play(SOUND_TYPES.CLICK);

            // Continue restarts the full 60-second phase and hides the overlay through ResetTimer.
            ResetTimer();
        }

        private void StartCancelTimer()
        {
            if (_cancelTimer == null)
            {
                _cancelTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                _cancelTimer.Tick += CancelTimer_Tick;
            }

            _cancelRemainingSeconds = 15;
            // Shown as "15s" and then lowered by one each tick.
            TxtCancelCountdown.Text = $"{_cancelRemainingSeconds}s";

            _cancelTimer.Start();
        }

        private void StopCancelTimer()
        {
            if (_cancelTimer != null)
            {
                _cancelTimer.Stop();
            }
        }

        /// <summary>
        /// Running out is treated like no answer: the validator is stopped unless paid, and the
        /// kiosk goes to the slider page rather than back to payment selection.
        /// </summary>
        private void CancelTimer_Tick(object sender, EventArgs e)
        {
            _cancelRemainingSeconds--;
            TxtCancelCountdown.Text = $"{_cancelRemainingSeconds}s";

            if (_cancelRemainingSeconds <= 0)
            {
                StopCancelTimer();

                if (!_isPaymentProcessCompleted)
                {
                    Task.Run(() => StopCashAsync());
                }
                MainViewModel.Instance.CurrentPage = new SliderPage();
            }
        }

        #endregion

        /// <summary>
        /// Static, so connects and disconnects from all CashPage instances run one at a time; a new
        /// page's StartCashAsync waits for an earlier page's StopCashAsync.
        /// </summary>
        private static readonly SemaphoreSlim CashLock = new SemaphoreSlim(1, 1);

        [LogAspect]
        private async Task StartCashAsync()
        {
            // Released in finally so a failed or throwing connect never leaves the lock held.
            await CashLock.WaitAsync();

            try
            {
                Player.Play(SOUND_TYPES.CASH);

                // A failed result and a thrown exception end the same way: logged, plus an error
                // popup unless the user is already cancelling.
                ValidatorResult result = ValidatorHandler.Connect();

                if (!result.Success)
                {
                    LogHandler.Log($"Para sayma cihazı hatası: {result.Message}", true);
                    if (!_isUserCancelling) ShowCashError("Nakit ünitesi başlatılamadı.");
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("StartCash error: " + ex.Message);
                if (!_isUserCancelling) ShowCashError("Nakit ünitesi başlatılamadı.");
            }
            finally
            {
                CashLock.Release();
            }
        }

        [LogAspect]
        private async Task StopCashAsync()
        {
            await CashLock.WaitAsync();

            try
            {
                // Errors are only logged; every caller runs this without awaiting it and never
                // sees them.
                ValidatorHandler.Disconnect();
            }
            catch (Exception ex)
            {
                LogHandler.Log("StopCash error: " + ex.Message);
            }
            finally
            {
                CashLock.Release();
            }
        }

        [LogAspect]
        private void CashOnStacked(object sender, double value)
        {
            try
            {
                var vm = MainViewModel.Instance;
                // Read when the note arrives, so the local record reflects the discount at that
                // moment.
                bool discounted = vm.DiscountAmount > 0;

                // Convert.ToInt32 rounds the amount to a whole number; the insert runs on a pool
                // task so the UI update does not wait for it.
                Task.Run(() =>
                    LocalDBHandler.AddCash(vm.Device.Id, vm.Menu, Convert.ToInt32(value), false, discounted)
                );

                Application.Current.Dispatcher.Invoke(() =>
                {
                    vm.Paid += value;
                    // Recomputed from totals rather than decremented. Example: TotalPrice 100,
                    // DiscountAmount 30, notes 50 then 20 give Remain 20 then 0; notes 50 then 50
                    // give -30, clamped to 0.
                    vm.Remain = vm.Menu.TotalPrice - vm.Paid - vm.DiscountAmount;
                    if (vm.Remain < 0) vm.Remain = 0;

                    ResetTimer();

                    // The flag lets completion run only once, even if another note is stacked
                    // afterwards.
                    if (vm.Remain <= 0 && !_isPaymentProcessCompleted)
                    {
                        _isPaymentProcessCompleted = true;
                        Task.Run(() => Manager.ValidatorHandlers.ValidatorHandler.Disconnect());

                        NotificationPopup popup = new NotificationPopup(NOTIFICATION_TYPES.PaymentSuccess, "", 5);
                        // ShowDialog blocks this dispatcher callback until the popup closes, so
                        // barcode recording and navigation happen after it.
                        popup.ShowDialog();

                        if (vm.Barcode != null && vm.Barcode.IsActive == 1)
                        {
                            Task.Run(async () =>
                            {
                                await ApiHandler.UseBarcodeAsync(vm.Barcode.Id, vm.Device.Id);
                            });

                            Task.Run(() =>
                                LocalDBHandler.AddBarcode(vm.Device.Id, vm.Menu.Name, vm.Barcode.Barcode, "JALRAFEN")
                            );
                        }

                        // A device without a camera goes to phone upload ahead of any menu check;
                        // otherwise passport-photo menus use the biometric camera and all others
                        // the standard camera page.
                        if (vm.Device.Camera.Type == CAMERA_TYPES.NONE)
                            vm.CurrentPage = new PhoneUploadPage();
                        else if (vm.Menu.Type == MENU_TYPES.PASSPHOTO)
                            vm.CurrentPage = new BiometricCameraPage();
                        else
                            vm.CurrentPage = new CameraPage();
                    }
                });
            }
            catch (Exception ex)
            {
                LogHandler.Log("CashOnStacked Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Marshals to the UI thread because StartCashAsync can reach here from a failed connect;
        /// after the popup closes the kiosk returns to the slider page.
        /// </summary>
        private void ShowCashError(string message)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                NotificationPopup popup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, message, 5);
                popup.ShowDialog();
                MainViewModel.Instance.CurrentPage = new SliderPage();
            });
        }

        #region UI HANDLERS

        [LogAspect]
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            // The inactivity timer pauses while the confirmation is open and the cancel timer
            // takes over, so the two countdowns never run together.
            StopTimer();

            GridCancelConfirmation.Visibility = Visibility.Visible;
            StartCancelTimer();
        }

        private void BtnResumePayment_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);

            StopCancelTimer();
            GridCancelConfirmation.Visibility = Visibility.Hidden;

            // Resuming gives the user a fresh 60 seconds rather than the time left before Back.
            ResetTimer();
        }

        private void BtnConfirmCancel_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            // Set before navigating so a pending connect failure does not raise an error popup
            // over the next page.
            _isUserCancelling = true;

            StopCancelTimer();
            GridCancelConfirmation.Visibility = Visibility.Hidden;

            NavigateBack();
        }

        private void NavigateBack()
        {
            try
            {
                if (!_isPaymentProcessCompleted)
                    Task.Run(() => StopCashAsync());

                MainViewModel vm = MainViewModel.Instance;

                // Exactly one configured payment method leads back to AcceptMenuPage; null or
                // several lead to PaymentPage.
                if (vm.Menu.Payments != null && vm.Menu.Payments.Count == 1)
                    vm.CurrentPage = new AcceptMenuPage();
                else
                    vm.CurrentPage = new PaymentPage();
            }
            catch (Exception ex)
            {
                LogHandler.Log("CashPage Back Error: " + ex.Message);
            }
        }

        #endregion
    }
}
