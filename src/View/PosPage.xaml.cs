/*
 * Runs a card-payment screen. On load it works out the amount due, subscribes to the Hugin payment
 * callback, starts an inactivity countdown, and polls for a POS connection before requesting
 * payment. The idle timer counts 60 seconds, then shows a 10-second overlay before going to
 * SliderPage. The back button opens a confirmation grid with its own 15-second timer. A static
 * SemaphoreSlim makes StartPosAsync and StopPosAsync run one at a time, and _posCts lets the stop
 * path cut the connect loop short. PosPaymentHandler records a successful sale and moves on to a
 * camera or upload page, while a failed payment returns to SliderPage.
 */
using Manager.HuginHandlers;
using SelfUI.Enums;
using SelfUI.Handlers;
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
    public partial class PosPage : Page
    {
        /// <summary>
        /// Static, so it is shared by every PosPage instance: a new page's StartPosAsync waits
        /// until an earlier page's StopPosAsync releases it.
        /// </summary>
        private static readonly SemaphoreSlim PosLock = new SemaphoreSlim(1, 1);
        private DispatcherTimer _cancelTimer;
        private DispatcherTimer Timer { get; set; }
        /// <summary>
        /// Seconds left in the idle countdown; StartTimer and ResetTimer set it back to 60.
        /// </summary>
        private int _remainingSeconds = 60;

        /// <summary>
        /// Replaced on each StartPosAsync. StopPosAsync cancels whichever source is current, which
        /// ends the connect loop at its next check or delay.
        /// </summary>
        private CancellationTokenSource _posCts = new CancellationTokenSource();
        /// <summary>
        /// Set only by a successful payment. When true, unload, both timeouts and back navigation
        /// skip StopPosAsync, so the device is left alone after a sale.
        /// </summary>
        private bool _isPaymentProcessCompleted = false;

        private int _cancelRemainingSeconds = 15;
        /// <summary>
        /// Set when the user confirms cancellation. It suppresses the connection-error and abort
        /// popups and keeps taps from restarting the idle timer.
        /// </summary>
        private bool _isUserCancelling = false;
        /// <summary>
        /// Switches Timer_Tick from the 60-second countdown to the 10-second final countdown.
        /// </summary>
        private bool _isTimeoutPromptActive = false;
        private int _finalSeconds = 10;

        public PosPage()
        {
            InitializeComponent();
            this.DataContext = MainViewModel.Instance;
        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the event handled suppresses the default window feedback when a touch
            // manipulation reaches its boundary.
            e.Handled = true;
        }
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            // Any press counts as activity and restarts the 60-second countdown. While the cancel
            // confirmation is up or a cancel is under way, the idle timer stays stopped.
            if (!_isUserCancelling && GridCancelConfirmation.Visibility != Visibility.Visible)
            {
                ResetTimer();
            }
        }

        [LogAspect]
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _isUserCancelling = false;
            MainViewModel.Instance.Paid = 0;
            // The charge is menu price minus discount. A zero or negative result, e.g. price 50
            // with discount 60, is raised to 1.
            MainViewModel.Instance.Remain = MainViewModel.Instance.Menu.TotalPrice - MainViewModel.Instance.DiscountAmount;
            if (MainViewModel.Instance.Remain <= 0)
                MainViewModel.Instance.Remain = 1;

            // Removing before adding leaves one subscription even if Loaded fires again, so a
            // result is not handled twice by this page.
            HuginHandler.PaymentHandler -= PosPaymentHandler;
            HuginHandler.PaymentHandler += PosPaymentHandler;

            _isPaymentProcessCompleted = false;

            StartTimer();
            await StartPosAsync();
        }

        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
            StopCancelTimer();
            HuginHandler.PaymentHandler -= PosPaymentHandler;

            // After a successful sale the device is not cancelled. Otherwise teardown runs on a
            // pool thread, so the 3-second wait in StopPosAsync does not block the UI.
            if (!_isPaymentProcessCompleted)
            {
                Task.Run(() => StopPosAsync());
            }
        }
        private void StartTimer()
        {
            if (Timer == null)
            {
                // Created once and reused, with Tick attached only here, so repeated starts do not
                // stack handlers.
                Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                Timer.Tick += Timer_Tick;
            }
            _remainingSeconds = 60;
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
            }
        }

        /// <summary>
        /// Only restarts an existing timer; before StartTimer has run it does nothing.
        /// </summary>
        private void ResetTimer()
        {
            if (Timer != null)
            {
                Timer.Stop();
                _remainingSeconds = 60;
                if (CountdownText != null)
                    CountdownText.Text = _remainingSeconds.ToString();
                _isTimeoutPromptActive = false;
                if (TimeoutOverlay != null)
                    TimeoutOverlay.Visibility = Visibility.Collapsed;
                Timer.Start();
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Phase one decrements the 60-second counter; at zero the overlay appears and phase
            // two starts at 10. Leaving unattended therefore takes 70 ticks, about 70 seconds.
            if (!_isTimeoutPromptActive)
            {
                _remainingSeconds--;
                if (CountdownText != null)
                    CountdownText.Text = _remainingSeconds.ToString();
                if (_remainingSeconds <= 0)
                {
                    _isTimeoutPromptActive = true;
                    _finalSeconds = 10;
                    if (FinalCountdownText != null)
                        FinalCountdownText.Text = _finalSeconds.ToString();
                    if (TimeoutOverlay != null)
                        TimeoutOverlay.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // In phase two, BtnContinue_Click calls ResetTimer and returns to phase one.
                // Otherwise, at zero the device is stopped and SliderPage replaces this page.
                _finalSeconds--;
                if (FinalCountdownText != null)
                    FinalCountdownText.Text = _finalSeconds.ToString();
                if (_finalSeconds <= 0)
                {
                    StopTimer();
                    if (!_isPaymentProcessCompleted)
                    {
                        Task.Run(() => StopPosAsync());
                    }
                    MainViewModel.Instance.CurrentPage = new SliderPage();
                }
            }
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            Utilities.Player.Play(Enums.SOUND_TYPES.CLICK);
            ResetTimer();
        }

        private void StartCancelTimer()
        {
            if (_cancelTimer == null)
            {
                _cancelTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _cancelTimer.Tick += CancelTimer_Tick;
            }
            _cancelRemainingSeconds = 15;
            // TxtCancelCountdown is used without a null check; this runs only from a button click,
            // after the page's controls exist.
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

        private void CancelTimer_Tick(object sender, EventArgs e)
        {
            _cancelRemainingSeconds--;
            TxtCancelCountdown.Text = $"{_cancelRemainingSeconds}s";

            // If the user neither resumes nor confirms within 15 seconds, the device is stopped
            // and SliderPage is shown, not the page NavigateBack would pick.
            if (_cancelRemainingSeconds <= 0)
            {
                StopCancelTimer();
                if (!_isPaymentProcessCompleted)
                {
                    Task.Run(() => StopPosAsync());
                }
                MainViewModel.Instance.CurrentPage = new SliderPage();
            }
        }

        [LogAspect]
        private async Task StartPosAsync()
        {
            // Waits for any earlier StopPosAsync, possibly from a previous page, to finish
            // disconnecting before connecting again.
            await PosLock.WaitAsync();
            try
            {
                // A fresh source per attempt, so a cancellation left by an earlier stop does not
                // end this attempt at once.
                _posCts = new CancellationTokenSource();
                CancellationToken token = _posCts.Token;

                Utilities.Player.Play(SOUND_TYPES.POS);
                // ConnectAsync is not awaited and its failure is only logged; the loop below
                // detects success by polling IsConnected.
                HuginHandler.ConnectAsync(token).ContinueWith(t =>
                {
                    if (t.IsFaulted && t.Exception != null)
                        LogHandler.Log("Hugin ConnectAsync Background Error: " + (t.Exception.InnerException?.Message ?? t.Exception.Message));
                });

                // Polls once a second for 61 checks (i = 0 to 60), so about 60 seconds pass before
                // the timeout error. Once connected, Payment is requested once with Remain; its
                // result arrives later through PosPaymentHandler.
                for (int i = 0; i <= 60; i++)
                {
                    if (token.IsCancellationRequested) return;

                    if (HuginHandler.IsConnected)
                    {
                        HuginHandler.Payment(MainViewModel.Instance.Remain);
                        return;
                    }

                    // Cancelling the token during the delay throws OperationCanceledException,
                    // which the empty catch below absorbs.
                    await Task.Delay(1000, token);
                }

                // Cancels the unawaited connect attempt before reporting the timeout.
                _posCts.Cancel();
                if (!_isUserCancelling)
                    ShowPosError("Pos cihazı bağlantı zaman aşımı.");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogHandler.Log("StartPos error: " + ex.Message);
                if (!_isUserCancelling)
                    ShowPosError("POS başlatılamadı.");
            }
            finally
            {
                // Released on every path, including the early returns, so StopPosAsync can go
                // ahead.
                PosLock.Release();
            }
        }

        [LogAspect]
        public void PosPaymentHandler(object sender, HuginPaymentResult e)
        {
            try
            {
                // UI work below goes through Dispatcher.Invoke, so this handler can be raised from
                // a non-UI thread.
                if (e.IsSuccess)
                {
                    // Set first, so an unload or timeout running at the same time skips cancelling
                    // the device.
                    _isPaymentProcessCompleted = true;
                    MainViewModel vm = MainViewModel.Instance;
                    bool discounted = vm.DiscountAmount > 0;

                    // Database writes run on a pool thread and are not awaited; navigation below
                    // does not wait for them.
                    Task.Run(() =>
                    {
                        LocalDBHandler.AddCreditCard(vm.Device.Id, vm.Menu, vm.Menu.TotalPrice, e.Card, e.TerminalId, e.BatchNo, e.AuthorizationCode,
                                               e.Date, e.Time, e.ReferanceNo, e.MerchantId, e.AcquirerId, e.PaymentType, -1, "None", false, discounted);
                        LocalDBHandler.AddMenuUsage(vm.Device.Id, vm.Menu.Name);
                        if (vm.Destination != null) LocalDBHandler.AddCountryUsage(vm.Device.Id, vm.Destination.CountryCode);
                    });

                    // The success popup is modal, so the barcode calls and navigation run only
                    // after it is closed.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        StopTimer();
                        StopCancelTimer();
                        NotificationPopup successPopup = new NotificationPopup(NOTIFICATION_TYPES.PaymentSuccess);
                        successPopup.ShowDialog();

                        if (vm.Barcode != null && vm.Barcode.IsActive == 1)
                        {
                            Task.Run(async () => await ApiHandler.UseBarcodeAsync(vm.Barcode.Id, vm.Device.Id));
                            Task.Run(() => LocalDBHandler.AddBarcode(vm.Device.Id, vm.Menu.Name, vm.Barcode.Barcode, "JALRAFEN"));
                        }

                        // With no camera the next page is PhoneUploadPage. With a camera and a
                        // PASSPHOTO menu it is BiometricCameraPage, otherwise CameraPage.
                        if (vm.Device.Camera.Type == CAMERA_TYPES.NONE)
                            vm.CurrentPage = new PhoneUploadPage();
                        else if (vm.Menu.Type == MENU_TYPES.PASSPHOTO)
                            vm.CurrentPage = new BiometricCameraPage();
                        else
                            vm.CurrentPage = new CameraPage();
                    });
                }
                else
                {
                    // A failure arriving after the user confirmed cancellation is ignored, since
                    // NavigateBack has already chosen the next page.
                    if (_isUserCancelling) return;

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        NotificationPopup abortPopup = new NotificationPopup(NOTIFICATION_TYPES.PaymentAbort);
                        abortPopup.ShowDialog();
                        MainViewModel.Instance.CurrentPage = new SliderPage();
                    });
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
            }
        }

        [LogAspect]
        private async Task StopPosAsync()
        {
            try
            {
                // Cancelling before taking the lock ends a StartPosAsync loop that still holds it.
                // Without this, the stop could wait up to about 60 seconds.
                if (_posCts != null && !_posCts.IsCancellationRequested)
                {
                    _posCts.Cancel();
                }
            }
            catch
            {
            }

            await PosLock.WaitAsync();
            try
            {
                // Cleared so the next StartPosAsync does not treat the device as connected before
                // its own ConnectAsync succeeds.
                HuginHandler.IsConnected = false;

                HuginHandler.Cancel();
                // Cancel, a fixed 3-second pause, then Disconnect. The lock is held the whole
                // time, so a new page's StartPosAsync waits it out.
                await Task.Delay(3000);

                HuginHandler.Disconnect();
            }
            catch (Exception ex)
            {
                LogHandler.Log("StopPos error: " + ex.Message);
            }
            finally
            {
                PosLock.Release();
            }
        }

        [LogAspect]
        private void ShowPosError(string message)
        {
            // Runs on the UI thread. The popup is modal, so the log entry and the move to
            // SliderPage follow its closing.
            Application.Current.Dispatcher.Invoke(() =>
            {
                NotificationPopup failPopup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, message);
                failPopup.ShowDialog();
                LogHandler.Log(message, true);
                MainViewModel.Instance.CurrentPage = new SliderPage();
            });
        }

        [LogAspect]
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            Utilities.Player.Play(SOUND_TYPES.CLICK);

            // The idle timer is paused while the confirmation grid is shown, and the 15-second
            // cancel timer takes its place.
            StopTimer();

            GridCancelConfirmation.Visibility = Visibility.Visible;
            StartCancelTimer();
        }

        private void BtnResumePayment_Click(object sender, RoutedEventArgs e)
        {
            Utilities.Player.Play(SOUND_TYPES.CLICK);
            StopCancelTimer();
            GridCancelConfirmation.Visibility = Visibility.Collapsed;
            // StartTimer gives a full 60 seconds again rather than resuming the old count.
            StartTimer();
        }

        private void BtnConfirmCancel_Click(object sender, RoutedEventArgs e)
        {
            Utilities.Player.Play(SOUND_TYPES.CLICK);
            // Set before navigating, so errors and aborts during teardown show no popup.
            _isUserCancelling = true;
            StopCancelTimer();
            GridCancelConfirmation.Visibility = Visibility.Collapsed;
            NavigateBack();
        }

        private void NavigateBack()
        {
            try
            {
                if (!_isPaymentProcessCompleted)
                {
                    Task.Run(() => StopPosAsync());
                }

                MainViewModel vm = MainViewModel.Instance;
                // A menu with exactly one payment option goes back to AcceptMenuPage. A null list
                // or several options lead to PaymentPage.
                if (vm.Menu.Payments != null && vm.Menu.Payments.Count == 1)
                    vm.CurrentPage = new AcceptMenuPage();
                else
                    vm.CurrentPage = new PaymentPage();
            }
            catch (Exception ex)
            {
                LogHandler.Log("PosPage Back Error: " + ex.Message);
            }
        }
    }
}
