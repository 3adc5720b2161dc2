/*
 * Runs the kiosk page where a user types or scans a discount barcode before paying. A one-second
 * DispatcherTimer drives a 60-second idle countdown, then a 10-second overlay countdown, and then
 * returns to AcceptMenuPage. Any click or key press restarts the idle countdown unless a barcode
 * check is running. Submitting a barcode asks the API whether it is active, works out the discount
 * on the shared MainViewModel, and moves to a camera, upload or payment page. Page_Loaded must run
 * before input handlers can restart the timer, because each restart needs a live Timer.
 */
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SelfUI.View
{
    public partial class DiscountPage : Page
    {
        /// <summary>
        /// Created in Page_Loaded and set to null in Page_Unloaded, so the null checks elsewhere
        /// show whether the page is live.
        /// </summary>
        private DispatcherTimer Timer { get; set; }

        /// <summary>
        /// Seconds left before the timeout overlay appears; set back to 60 on load and on every
        /// counted activity.
        /// </summary>
        private int _remainingSeconds = 60;

        /// <summary>
        /// True while a barcode submission is running; blocks a second submission and stops
        /// activity from restarting the paused timer.
        /// </summary>
        private bool _isProcessing = false;

        /// <summary>
        /// Selects which countdown Timer_Tick advances: false for the idle phase, true once the
        /// overlay is showing.
        /// </summary>
        private bool _isTimeoutPromptActive = false;

        private int _finalSeconds = 10;

        public DiscountPage()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            BarcodeTxt.Focus();

            if (Timer == null)
            {
                // The timer is created only when none exists. Unloading sets it to null, so a page
                // that is shown again gets a fresh timer and not a second one.
                Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                Timer.Tick += Timer_Tick;
                Timer.Start();
            }

            _remainingSeconds = 60;
            _isTimeoutPromptActive = false;

            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();
            if (TimeoutOverlay != null) TimeoutOverlay.Visibility = Visibility.Hidden;

            // Preview events tunnel down from the page before child controls see them, so a press
            // on any button or on the text box counts as activity.
            this.PreviewMouseDown += (s, ev) => ResetTimer_OnActivity();
            this.PreviewKeyDown += (s, ev) => ResetTimer_OnActivity();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            BarcodeTxt.Clear();

            if (Timer != null)
            {
                Timer.Stop();
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        /// <summary>
        /// With no activity, ticks 1 to 60 count the idle value down to 0 and show the overlay.
        /// Ticks 61 to 70 count the final value from 10 to 0, and then the timer stops and the app
        /// returns to the menu, about 70 seconds after the last input.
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
                    if (Timer != null) Timer.Stop();
                    MainViewModel.Instance.CurrentPage = new AcceptMenuPage();
                }
            }
        }

        private void ResetTimer_OnActivity()
        {
            // During a submission the timer is deliberately stopped, and this guard keeps activity
            // from restarting it.
            if (_isProcessing) return;

            if (Timer != null)
            {
                // Stopping and starting again resets the tick interval, so the next tick comes a
                // full second after the activity.
                Timer.Stop();
                _remainingSeconds = 60;
                _isTimeoutPromptActive = false;

                if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();
                if (TimeoutOverlay != null) TimeoutOverlay.Visibility = Visibility.Hidden;

                Timer.Start();
            }
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            ResetTimer_OnActivity();
        }

        private void BarcodeKeyPress_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ResetTimer_OnActivity();
                Player.Play(SOUND_TYPES.CLICK);

                if (sender is Button button && button.Content != null)
                {
                    // Tag takes precedence over Content, so a key can show one label and append a
                    // different value.
                    string value = button.Tag?.ToString() ?? button.Content.ToString();
                    BarcodeTxt.Text += value;
                    BarcodeTxt.CaretIndex = BarcodeTxt.Text.Length;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("Barkod girişinde hata oluştu: " + ex.Message);
            }
            finally
            {
                BarcodeTxt.Focus();
            }
        }

        private async void BarcodeKeyPressEnter_Click(object sender, RoutedEventArgs e)
        {
            // Stops a second submission, for example from Return in the text box and from the
            // on-screen Enter key.
            if (_isProcessing) return;

            try
            {
                _isProcessing = true;
                ResetTimer_OnActivity();

                // The countdown is paused while the remote check runs and is restarted in the
                // finally block.
                if (Timer != null) Timer.Stop();
                Player.Play(SOUND_TYPES.CLICK);

                var vm = MainViewModel.Instance;

                // This fixed code skips the barcode lookup and goes straight to the capture step,
                // using the same routing as a fully discounted barcode.
                if (BarcodeTxt.Text == "*****")
                {
                    if (vm.Device.Camera.Type == CAMERA_TYPES.NONE)
                        vm.CurrentPage = new PhoneUploadPage();
                    else if (vm.Menu.Type == MENU_TYPES.PASSPHOTO)
                        vm.CurrentPage = new BiometricCameraPage();
                    else
                        vm.CurrentPage = new CameraPage();
                    return;
                }

                vm.Barcode = await ApiHandler.CheckBarcodeAsync((int)vm.Menu.Type, BarcodeTxt.Text, vm.Device.Id);

                // The page may have been unloaded while the API call was pending; nothing more is
                // done then.
                if (!this.IsLoaded) return;

                if (vm.Barcode != null && vm.Barcode.IsActive == 1)
                {
                    decimal discountPercentage = vm.Barcode.Discount;
                    // Casting to int truncates the discount. For a total of 199 and a 15 percent
                    // discount, 199 × 15 / 100 = 29.85 becomes 29, so Remain is 170.
                    vm.DiscountAmount = (int)(vm.Menu.TotalPrice * discountPercentage / 100);
                    vm.Remain = vm.Menu.TotalPrice - vm.DiscountAmount;

                    // Remain is zero or less only when the discount is at least 100 percent; then
                    // no payment step is needed.
                    if (vm.Remain <= 0)
                    {
                        // The barcode is marked as used only when it carries a non-zero Id.
                        if (vm.Barcode.Id != 0)
                        {
                            await ApiHandler.UseBarcodeAsync(vm.Barcode.Id, vm.Device.Id);
                        }

                        // Local recording is not awaited: navigation does not wait for it, and its
                        // exceptions do not reach the catch below.
                        System.Threading.Tasks.Task.Run(() =>
                        {
                            LocalDBHandler.AddBarcode(vm.Device.Id, vm.Menu.Name, vm.Barcode.Barcode, "JALRAFEN");
                            LocalDBHandler.AddMenuUsage(vm.Device.Id, vm.Menu.Name);

                            if (vm.Destination != null)
                                LocalDBHandler.AddCountryUsage(vm.Device.Id, vm.Destination.CountryCode);
                        });

                        if (vm.Device.Camera.Type == CAMERA_TYPES.NONE)
                            vm.CurrentPage = new PhoneUploadPage();
                        else if (vm.Menu.Type == MENU_TYPES.PASSPHOTO)
                            vm.CurrentPage = new BiometricCameraPage();
                        else
                            vm.CurrentPage = new CameraPage();
                    }
                    else
                    {
                        // A menu with exactly one payment method goes straight to that method's
                        // page. With none or several methods, the user chooses on PaymentPage.
                        if (vm.Menu.Payments != null && vm.Menu.Payments.Count == 1)
                        {
                            vm.Payment = vm.Menu.Payments[0];
                            switch (vm.Payment.Type)
                            {
                                case PAYMENT_TYPES.CASH:
                                    vm.CurrentPage = new CashPage();
                                    break;
                                case PAYMENT_TYPES.POS:
                                    // The POS pages are used only when the internet check
                                    // succeeds; otherwise the user falls back to PaymentPage.
                                    bool isPosOnline = await ApiHandler.CheckInternetAsync();
                                    if (isPosOnline)
                                    {
                                        if (vm.Device.PosType == POS_TYPES.HUGIN) vm.CurrentPage = new PosPage();
                                        else if (vm.Device.PosType == POS_TYPES.PAVO) vm.CurrentPage = new PavoPage();
                                    }
                                    else
                                    {
                                        vm.CurrentPage = new PaymentPage();
                                    }
                                    break;
                                default:
                                    vm.CurrentPage = new PaymentPage();
                                    break;
                            }
                        }
                        else
                        {
                            vm.CurrentPage = new PaymentPage();
                        }
                    }
                }
                else
                {
                    string message = LanguageViewModel.Instance.Translate("InvalidBarcodeMessage");
                    NotificationPopup popup = new NotificationPopup(NOTIFICATION_TYPES.BarcodeError, message, 5);
                    // ShowDialog blocks here until the popup closes, so the finally block runs
                    // only after that.
                    popup.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
            }
            finally
            {
                // The flag is cleared before ResetTimer_OnActivity, because the reset ignores
                // calls while it is set and the timer would otherwise stay stopped.
                _isProcessing = false;
                if (this.IsLoaded)
                {
                    BarcodeTxt.Focus();
                    ResetTimer_OnActivity();
                }
            }
        }

        private void BarcodeKeyPressDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ResetTimer_OnActivity();
                Player.Play(SOUND_TYPES.CLICK);

                // The empty check is required, since Substring(0, -1) would throw on an empty
                // text.
                if (!string.IsNullOrEmpty(BarcodeTxt.Text))
                {
                    BarcodeTxt.Text = BarcodeTxt.Text.Substring(0, BarcodeTxt.Text.Length - 1);
                    BarcodeTxt.CaretIndex = BarcodeTxt.Text.Length;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
            }
            finally
            {
                BarcodeTxt.Focus();
            }
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            // The timer is stopped before leaving so the idle countdown cannot fire a second
            // navigation.
            if (Timer != null) Timer.Stop();
            MainViewModel.Instance.CurrentPage = new AcceptMenuPage();
        }

        private void BarcodeTxt_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                ResetTimer_OnActivity();
                if (e.Key == Key.Return && !string.IsNullOrEmpty(BarcodeTxt.Text))
                {
                    // Return submits only when text is present. Null sender and arguments are
                    // acceptable because the submit handler uses neither.
                    BarcodeKeyPressEnter_Click(null, null);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
            }
            finally
            {
                BarcodeTxt.Focus();
            }
        }
    }
}
