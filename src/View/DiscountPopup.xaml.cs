/*
 * Shows a timed kiosk popup where the user enters a discount barcode with on-screen keypad buttons
 * or a keyboard, checks it through ApiHandler and moves the shared MainViewModel to the next page.
 * A one-second DispatcherTimer counts down from 15 and closes the popup with a false result at
 * zero. Any mouse or key activity restarts the count, as does each keypad press. Window_Loaded
 * creates the timer and hooks the activity handlers, and Window_Unloaded removes them. The
 * _isProcessing flag blocks a second barcode check while one is awaiting and stops timer resets
 * during that time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using SelfUI.Base;
using SelfUI.ViewModel;
using SelfUI.Enums;
using SelfUI.Utilities;
using SelfUI.Handlers;

using SelfUI.Models;
using System.Windows.Threading;

namespace SelfUI.View
{
    public partial class DiscountPopup : BasePopup
    {
        /// <summary>
        /// Created on load only when null and set back to null on unload, so each load of the popup
        /// gets a fresh timer.
        /// </summary>
        private DispatcherTimer Timer { get; set; }
        /// <summary>
        /// Seconds left before the popup closes itself, and 15 is restored on every reset.
        /// </summary>
        private int _remainingSeconds = 15;
        /// <summary>
        /// Set from the start of a barcode check until its finally block runs.
        /// </summary>
        private bool _isProcessing = false;

        public DiscountPopup()
        {
            InitializeComponent();
            // Bindings read the same singleton that the barcode check writes Barcode,
            // DiscountAmount, Remain and CurrentPage into.
            this.DataContext = MainViewModel.Instance;
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BarcodeTxt.Focus();

            if (Timer == null)
            {
                Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                Timer.Tick += Timer_Tick;
                Timer.Start();
            }
            
            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();

            // Preview events reach the window before its child controls handle them, so a tap on
            // any button or a key press in the text box restarts the countdown.
            this.PreviewMouseDown += ResetTimer_OnActivity;
            this.PreviewKeyDown += ResetTimer_OnActivity;
        }


        [LogAspect]
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            BarcodeTxt.Clear();
            if (Timer != null)
            {
                Timer.Stop();
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }

            // Detaching here pairs with the subscriptions in Window_Loaded, so a later load does
            // not attach a second copy of each handler.
            this.PreviewMouseDown -= ResetTimer_OnActivity;
            this.PreviewKeyDown -= ResetTimer_OnActivity;
        }


        [LogAspect]
        private void Timer_Tick(object sender, EventArgs e)
        {
            _remainingSeconds--;
            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();

            // Example: with no activity, the fifteenth tick takes the count from 1 to 0 and the
            // popup closes with DialogResult false.
            if (_remainingSeconds <= 0)
            {
                if (Timer != null) Timer.Stop();
                DialogResult = false;
                Close();
            }
        }


        [LogAspect]
        private void ResetTimer_OnActivity(object sender, EventArgs e)
        {
            // While a barcode check is running, activity leaves the timer as it is.
            if (_isProcessing) return;
            if (Timer != null)
            {
                Timer.Stop();
                _remainingSeconds = 15;
                if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();
                Timer.Start();
            }
        }


        [LogAspect]
        private void BarcodeKeyPress_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ResetTimer_OnActivity(null, null);
                if (sender is Button b && b.Content != null)
                {
                    // Appends the pressed button's caption, so each keypad button's Content is the
                    // text it types, and the caret is then moved to the end.
                    BarcodeTxt.Text += b.Content.ToString();
                    BarcodeTxt.CaretIndex = BarcodeTxt.Text.Length;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"Barkod girişinde hata oluştu: {ex.Message}");
            }
            finally { BarcodeTxt.Focus(); }
        }


        [LogAspect]
        private async void BarcodeKeyPressEnter_Click(object sender, RoutedEventArgs e)
        {
            // Rejects a second check from the Enter button or from Return in the text box while
            // one is still awaiting.
            if (_isProcessing) return;

            try
            {
                _isProcessing = true;
                ResetTimer_OnActivity(null, null);
                // Stopping the countdown keeps the popup from timing out while the server check
                // awaits.
                if (Timer != null) Timer.Stop();
                Player.Play(SOUND_TYPES.CLICK);

                {
                    var vm = MainViewModel.Instance;
                    // The menu type goes out as its integer value together with the typed text and
                    // the device id.
                    vm.Barcode = await ApiHandler.CheckBarcodeAsync((int)MainViewModel.Instance.Menu.Type, BarcodeTxt.Text, MainViewModel.Instance.Device.Id);
                }

                // If the Close button closed the popup while the check was awaiting, the result is
                // not acted on here.
                if (IsLoaded)
                {
                    if (MainViewModel.Instance.Barcode != null && MainViewModel.Instance.Barcode.IsActive == 1)
                    {
                        var vm = MainViewModel.Instance;
                        decimal discountRate = vm.Barcode.Discount;
                        // Example: TotalPrice 199 and Discount 15 give 199 × 15 / 100 = 29.85,
                        // which the int cast truncates to 29, so Remain is 170; a Discount of 100
                        // gives Remain 0.
                        vm.DiscountAmount = (int)(vm.Menu.TotalPrice * discountRate / 100);
                        vm.Remain = vm.Menu.TotalPrice - vm.DiscountAmount;

                        // A discount that covers the whole price skips payment and goes straight
                        // to the camera.
                        if (vm.Remain <= 0)
                        {
                            // The barcode is reported as used only when it has a nonzero Id.
                            if (vm.Barcode.Id != 0) await ApiHandler.UseBarcodeAsync(vm.Barcode.Id, vm.Device.Id);
                            // The local records are written on a background task that is not
                            // awaited, so the page change does not wait for them and their
                            // exceptions never reach this method's catch block.
                            _ = Task.Run(() => { LocalDBHandler.AddBarcode(vm.Device.Id, vm.Menu.Name, vm.Barcode.Barcode, "JALRAFEN"); LocalDBHandler.AddMenuUsage(vm.Device.Id, vm.Menu.Name); if (vm.Destination != null) LocalDBHandler.AddCountryUsage(vm.Device.Id, vm.Destination.CountryCode); });
                            if (vm.Menu.Type == MENU_TYPES.PASSPHOTO) vm.CurrentPage = new BiometricCameraPage();
                            else vm.CurrentPage = new CameraPage();
                            vm.IsFlowCompleted = true;
                            DialogResult = true;
                        }
                        else
                        {
                            // Menünün sadece 1 tane ödeme türü var mı kontrol et (Örn: Sadece POS)
                            if (vm.Menu.Payments != null && vm.Menu.Payments.Count == 1)
                            {
                                vm.Payment = vm.Menu.Payments[0]; // Direkt o ödemeyi seç
                                // With exactly one payment method, its page is opened directly
                                // instead of the selection page.
                                switch (vm.Payment.Type)
                                {
                                    case PAYMENT_TYPES.CASH:
                                        vm.CurrentPage = new CashPage();
                                        break;
                                    case PAYMENT_TYPES.POS:
                                        // The POS pages are used only when the internet check
                                        // succeeds; otherwise the general PaymentPage is shown.
                                        var check = await ApiHandler.CheckInternetAsync();
                                        if (check == true)
                                        {
                                            if (vm.Device.PosType == POS_TYPES.HUGIN) vm.CurrentPage = new PosPage();
                                            else if (vm.Device.PosType == POS_TYPES.PAVO) vm.CurrentPage = new PavoPage();
                                        }
                                        else vm.CurrentPage = new PaymentPage();
                                        break;
                                    case PAYMENT_TYPES.BARCODE:
                                    case PAYMENT_TYPES.FLASK:
                                    case PAYMENT_TYPES.IRAQ:
                                    default:
                                        // Desteklenmiyorsa (veya tanınmadıysa) standart sayfaya gönder
                                        vm.CurrentPage = new PaymentPage();
                                        break;
                                }
                            }
                            else
                            {
                                // Birden fazla ödeme varsa veya hiç yoksa standart sayfaya gönder (Kullanıcı seçsin)
                                vm.CurrentPage = new PaymentPage();
                            }
                            DialogResult = true;
                        }
                    }
                    else
                    {
                        var message = LanguageViewModel.Instance.Translate("InvalidBarcodeMessage");
                        var popup = new NotificationPopup(NOTIFICATION_TYPES.BarcodeError, message, 5);
                        // ShowDialog blocks until the notification closes, and this popup then
                        // closes as well.
                        popup.ShowDialog();
                    }
                    // Reached for valid and invalid barcodes alike, so the popup never stays open
                    // after a completed check.
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
            }
            finally
            {
                // Clearing the flag lets a new check start, and if the popup is still loaded, for
                // example after an exception, the countdown restarts from 15.
                _isProcessing = false;
                if (IsLoaded)
                {
                    BarcodeTxt.Focus();
                    ResetTimer_OnActivity(null, null);
                }
            }
        }


        [LogAspect]
        private void BarcodeKeyPressDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ResetTimer_OnActivity(null, null);
                if (!string.IsNullOrEmpty(BarcodeTxt.Text))
                {
                    // Removes the last character, and the empty-text guard keeps Substring from
                    // receiving a length of -1.
                    BarcodeTxt.Text = BarcodeTxt.Text.Substring(0, BarcodeTxt.Text.Length - 1);
                    BarcodeTxt.CaretIndex = BarcodeTxt.Text.Length;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
            }
            finally { BarcodeTxt.Focus(); }
        }


        [LogAspect]
        private void ClosePopup_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            if (Timer != null) Timer.Stop();
            // A false result tells the opener that no discount was applied.
            DialogResult = false;
            Close();
        }


        [LogAspect]
        private void BarcodeTxt_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                ResetTimer_OnActivity(null, null);
                // Return with empty text only resets the timer, and the check is called with null
                // sender and arguments, which it does not use.
                if (e.Key == Key.Return && !string.IsNullOrEmpty(BarcodeTxt.Text))
                {
                    BarcodeKeyPressEnter_Click(null, null);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
            }
            finally { BarcodeTxt.Focus(); }
        }
    }
}
