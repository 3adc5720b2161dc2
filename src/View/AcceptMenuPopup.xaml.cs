/*
 * Shows a confirmation popup for the selected menu item where the user picks a print quantity and
 * then moves on to payment or to a discount popup. All state is read from and written to the
 * shared MainViewModel.Instance, which is also the binding source. A 15-second countdown starts on
 * load and is shown in CountdownText; if it reaches zero the popup closes with a false result.
 * Confirm, discount and close stop the countdown first, and a declined or failed discount popup
 * starts it again from a full 15 seconds.
 */
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Resources.Languages;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SelfUI.View
{
    /// <summary>
    /// Interaction logic for AcceptMenuPopup.xaml
    /// </summary>
    public partial class AcceptMenuPopup : BasePopup
    {
        /// <summary>
        /// A null Timer means no countdown is running; StartTimer and StopTimer check this so at
        /// most one timer exists and Timer_Tick is never attached twice.
        /// </summary>
        private DispatcherTimer Timer { get; set; }
        /// <summary>
        /// Seconds left in the countdown, lowered by one on each tick and set back to 15 by every
        /// StartTimer call.
        /// </summary>
        private int _remainingSeconds = 15;

        public AcceptMenuPopup()
        {
            InitializeComponent();
            // Bindings resolve against the shared view model, so changes to Menu.Count appear in
            // the popup directly.
            DataContext = MainViewModel.Instance;
        }

        #region Methods

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Each load resets the quantity to 1, so an earlier choice does not carry over; the
            // null check covers a Menu that has not been set.
            if (MainViewModel.Instance.Menu != null)
                MainViewModel.Instance.Menu.Count = 1;

            StartTimer();
        }

        [LogAspect]
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
        }

        private void StartTimer()
        {
            if (Timer == null)
            {
                _remainingSeconds = 15; // Reset to 15 seconds
                if (CountdownText != null)
                    CountdownText.Text = _remainingSeconds.ToString();

                Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                Timer.Tick += Timer_Tick;
                Timer.Start();
            }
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

        [LogAspect]
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Starting from 15, the fifteenth tick, about 15 seconds later, brings the value to 0
            // and closes the popup with a false result.
            _remainingSeconds--;

            if (CountdownText != null)
                CountdownText.Text = _remainingSeconds.ToString();

            if (_remainingSeconds <= 0)
            {
                StopTimer();
                DialogResult = false;
                Close();
            }
        }

        [LogAspect]
        private void AddPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);

                // Increment and then clamp: a Count of 5 becomes 6 and is set back to 5. Any
                // exception, such as a null Menu, is logged and ignored.
                MainViewModel.Instance.Menu.Count++;

                if (MainViewModel.Instance.Menu.Count > 5)
                    MainViewModel.Instance.Menu.Count = 5;
            }
            catch (Exception ex)
            {
                LogHandler.Log("AddPrint_Click error: " + ex.Message);
            }
        }

        [LogAspect]
        private void RemovePrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);

                // Decrement and then clamp: a Count of 1 becomes 0 and is set back to 1.
                MainViewModel.Instance.Menu.Count--;

                if (MainViewModel.Instance.Menu.Count < 1)
                    MainViewModel.Instance.Menu.Count = 1;
            }
            catch (Exception ex)
            {
                LogHandler.Log("RemovePrint_Click error: " + ex.Message);
            }
        }

        [LogAspect]
        private async void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                // The countdown stops before the awaited internet check, so a tick cannot close
                // the popup while the check is still pending.
                StopTimer();
                MainViewModel vm = MainViewModel.Instance;

                // The amount left to pay starts at the menu's total price.
                vm.Remain = vm.Menu.TotalPrice;

                // Only a menu with exactly one payment option skips the chooser. A null list, an
                // empty one or several options all lead to PaymentPage.
                if (vm.Menu.Payments != null && vm.Menu.Payments.Count == 1)
                {
                    vm.Payment = vm.Menu.Payments[0];
                    switch (vm.Payment.Type)
                    {
                        case PAYMENT_TYPES.CASH:
                            vm.CurrentPage = new CashPage();
                            break;
                        case PAYMENT_TYPES.POS:
                            // A POS payment needs a connection; without one the flow falls back to
                            // PaymentPage. If PosType is neither HUGIN nor PAVO, CurrentPage is
                            // left as it was.
                            var isInternet = await ApiHandler.CheckInternetAsync();
                            if (isInternet)
                            {
                                if (vm.Device.PosType == POS_TYPES.HUGIN)
                                    vm.CurrentPage = new PosPage();
                                else if (vm.Device.PosType == POS_TYPES.PAVO)
                                    vm.CurrentPage = new PavoPage();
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

                // The popup closes with a true result only after CurrentPage has been set.
                DialogResult = true;
                this.Close();
            }
            catch (Exception ex)
            {
                // If anything above throws, the error is logged and the popup stays open.
                LogHandler.Log("Purchase error: " + ex.Message);
            }
        }

        [LogAspect]
        private void BtnDiscount_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The countdown is paused while the modal discount popup is open.
                StopTimer();
                Player.Play(SOUND_TYPES.CLICK);

                DiscountPopup popup = new DiscountPopup();
                var isConfirmed = popup.ShowDialog();

                // The popup closes with a true result if the discount popup returned true or the
                // view model's IsFlowCompleted is set; otherwise the countdown restarts from 15.
                if (MainViewModel.Instance.IsFlowCompleted || isConfirmed == true)
                {
                    DialogResult = true;
                    this.Close();
                }
                else
                {
                    StartTimer();
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("Promotion error: " + ex.Message);
                // The countdown also restarts after a failure, so the popup can still time out.
                StartTimer();
            }
        }

        [LogAspect]
        private void ClosePopup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                StopTimer();
                DialogResult = false;
                this.Close();
            }
            catch (Exception ex)
            {
                LogHandler.Log("Close error: " + ex.Message);
            }
        }

        #endregion
    }
}
