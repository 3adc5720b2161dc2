/*
 * Runs a payment-method selection page guarded by an inactivity countdown. A one-second
 * DispatcherTimer counts down from 60, then shows a timeout overlay with a 10-second final count;
 * if that also runs out, the page navigates to SliderPage. Mouse presses and the Continue button
 * restart the full count. Choosing a payment card stops the timer, clears the paid amount, takes
 * the menu's matching payment and routes to the cash or card-terminal page. Card payments first
 * check connectivity. Every branch that stays on this page clears the processing flag and restarts
 * the timer.
 */
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.View;
using SelfUI.ViewModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SelfUI.View
{
    public partial class PaymentPage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Created lazily by StartTimer and set to null by StopTimer, so null means stopped and
        /// ResetTimer then does nothing.
        /// </summary>
        private DispatcherTimer Timer { get; set; }
        private int _remainingSeconds = 60; 
        /// <summary>
        /// Blocks repeated card clicks while PaymentCard_Click is running or awaiting; it is
        /// cleared on every path that stays on this page.
        /// </summary>
        private bool _isProcessingPayment = false; 
        /// <summary>
        /// While true, each tick decrements _finalSeconds instead of _remainingSeconds.
        /// </summary>
        private bool _isTimeoutPromptActive = false;
        private int _finalSeconds = 10; 

        public PaymentPage()
        {
            InitializeComponent();
            this.DataContext = MainViewModel.Instance;
        }
        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking boundary feedback handled keeps touch panning past a scroll edge from moving
            // the whole window.
            e.Handled = true;
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            // Preview fires before child controls handle the press, so a touch anywhere restarts
            // the countdown and hides the overlay.
            ResetTimer();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Cleared on each load so a page reached again accepts a new card selection.
            _isProcessingPayment = false;
            StartTimer();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
        }

        private void StartTimer()
        {
            // The timer is created and its Tick handler attached only when none exists, so the
            // handler is never attached twice.
            if (Timer == null)
            {
                Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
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
                // Detaching before nulling leaves no handler on a discarded timer, and the next
                // StartTimer builds a fresh one.
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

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
        /// Example: with no input, 60 ticks bring _remainingSeconds to 0 and show the overlay at
        /// 10. Ten more ticks bring _finalSeconds to 0, which leaves the page after about 70
        /// seconds in total.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (!_isTimeoutPromptActive)
            {
                _remainingSeconds--;
                if (CountdownText != null)
                {
                    CountdownText.Text = _remainingSeconds.ToString();
                }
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

                if (FinalCountdownText != null)
                {
                    FinalCountdownText.Text = _finalSeconds.ToString();
                }

                if (_finalSeconds <= 0)
                {
                    // Stopping before navigation prevents further ticks from reaching the page
                    // being left.
                    StopTimer();
                    MainViewModel.Instance.CurrentPage = new SliderPage();
                }
            }
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            // Continue dismisses the overlay by restarting the full 60-second count.
            ResetTimer();
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                StopTimer();
                MainViewModel.Instance.CurrentPage = new AcceptMenuPage();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"PaymentPage Back Error: {ex.Message}", false);
            }
        }

        [LogAspect]
        private async void PaymentCard_Click(object sender, RoutedEventArgs e)
        {
            // The flag is checked and set before the first await, so a second click during the
            // connectivity check returns here.
            if (_isProcessingPayment) return;
            _isProcessingPayment = true;

            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                // The timer is stopped so the page cannot time out while a payment page is being
                // opened.
                StopTimer();

                if (sender is System.Windows.Controls.Button btn && btn.DataContext is PaymentModel selectedPayment)
                {
                    var vm = MainViewModel.Instance;
                    vm.Paid = 0;
                    // The menu's own payment entry is looked up by the clicked model's Type rather
                    // than using the button's model directly.
                    vm.Payment = vm.Menu.Payments.FirstOrDefault(f => f.Type == selectedPayment.Type);

                    switch (vm.Payment.Type)
                    {
                        case PAYMENT_TYPES.CASH:
                            vm.CurrentPage = new CashPage();
                            break;

                        case PAYMENT_TYPES.POS:
                            bool isOnline = await ApiHandler.CheckInternetAsync();

                            if (isOnline)
                            {
                                if (vm.Device.PosType == POS_TYPES.HUGIN)
                                    vm.CurrentPage = new PosPage();
                                else if (vm.Device.PosType == POS_TYPES.PAVO)
                                    vm.CurrentPage = new PavoPage();
                            }
                            else
                            {
                                var noInternetPopup = new NotificationPopup(
                                    NOTIFICATION_TYPES.SystemError,
                                    "Kredi kartı işlemleri için internet bağlantısı kurulamadı. Lütfen Nakit işlemini seçiniz.",
                                    5
                                );
                                // ShowDialog blocks until the popup closes. Only then is the flag
                                // cleared and the countdown restarted, so the user can pick cash.
                                noInternetPopup.ShowDialog();
                                _isProcessingPayment = false;
                                StartTimer();
                            }
                            break;

                        // FLASK and IRAQ open no page here and behave exactly like the default
                        // branch.
                        case PAYMENT_TYPES.FLASK:
                        case PAYMENT_TYPES.IRAQ:
                            _isProcessingPayment = false;
                            StartTimer();
                            break;

                        default:
                            _isProcessingPayment = false;
                            StartTimer();
                            break;
                    }
                }
                else
                {
                    // If the sender is not a Button whose DataContext is a PaymentModel, the page
                    // stays put and the countdown restarts.
                    _isProcessingPayment = false;
                    StartTimer();
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged, and the page returns to a selectable state with a fresh
                // countdown.
                LogHandler.Log($"An error occurred in PaymentCard_Click: {ex.Message}", false);
                _isProcessingPayment = false;
                StartTimer();
            }
        }
    }
}
