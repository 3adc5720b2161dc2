/*
 * Lets the user set a print count from 1 to 5 on the current menu, then sends them on to the right
 * payment page. A 60-second inactivity countdown, restarted by any mouse press or button click,
 * opens a 10-second final overlay and then returns to SliderPage. StartTimer creates the single
 * DispatcherTimer and StopTimer releases it. Each button that leaves the page, and the timeout
 * itself, stops the timer before changing CurrentPage. While a confirm is running, _isProcessing
 * blocks a second confirm and stops mouse presses from resetting the timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelfUI.Base;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using SelfUI.Enums;

namespace SelfUI.View
{
    public partial class AcceptMenuPage : Page
    {
        /// <summary>
        /// StartTimer creates this timer when it is null, and StopTimer sets it back to null, so
        /// ResetTimer does nothing once the timer has been stopped.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer Timer { get; set; }
        /// <summary>
        /// Idle seconds left before the timeout overlay appears; StartTimer and ResetTimer set it
        /// back to 60.
        /// </summary>
        private int _remainingSeconds = 60;
        /// <summary>
        /// Cleared only on page load and when confirm fails.
        /// </summary>
        private bool _isProcessing = false;
        /// <summary>
        /// When true, Timer_Tick counts down _finalSeconds instead of _remainingSeconds.
        /// </summary>
        private bool _isTimeoutPromptActive = false;
        private int _finalSeconds = 10;

        public AcceptMenuPage()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
        }

        /// <summary>
        /// Marking the event handled stops the default window feedback when a touch manipulation
        /// reaches its boundary.
        /// </summary>
        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// A press anywhere on the page counts as activity, so it also hides an open timeout
        /// overlay.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            if (!_isProcessing)
                ResetTimer();
        }

        [LogAspect]
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _isProcessing = false;
            // Each visit starts from a print count of 1, whatever was chosen before.
            MainViewModel.Instance.Menu.Count = 1;
            StartTimer();
        }

        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
        }

        #region Timer Logic

        /// <summary>
        /// An existing timer is reused so that Timer_Tick is never attached twice; the named
        /// elements are null-checked before they are updated.
        /// </summary>
        private void StartTimer()
        {
            if (Timer == null)
            {
                Timer = new System.Windows.Threading.DispatcherTimer() { Interval = TimeSpan.FromSeconds(1) };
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
            // Detaching the handler and clearing the reference means the next StartTimer builds a
            // fresh timer.
            if (Timer != null)
            {
                Timer.Stop();
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        /// <summary>
        /// Stopping and then starting the timer puts the next tick a full second away.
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
        /// Worked trace: after 60 idle ticks, _remainingSeconds reaches 0 and the overlay shows 10.
        /// Ten more ticks bring _finalSeconds to 0, so SliderPage replaces this page about 70
        /// seconds after the last activity.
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
                    // The timer is stopped before navigating so that no further tick runs for the
                    // page being left.
                    StopTimer();
                    MainViewModel.Instance.CurrentPage = new SliderPage();
                }
            }
        }

        [LogAspect]
        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            ResetTimer();
        }

        #endregion

        [LogAspect]
        private void AddPrint_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            // The count stays between 1 and 5; a press at either limit changes nothing but still
            // resets the timer.
            if (MainViewModel.Instance.Menu.Count < 5)
                MainViewModel.Instance.Menu.Count++;
            ResetTimer();
        }

        [LogAspect]
        private void RemovePrint_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            if (MainViewModel.Instance.Menu.Count > 1)
                MainViewModel.Instance.Menu.Count--;
            ResetTimer();
        }

        [LogAspect]
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                StopTimer();
                MainViewModel.Instance.CurrentPage = new MenuPage(MainViewModel.Instance.CurrentMenuList);
            }
            catch (Exception ex)
            {
                LogHandler.Log("AcceptMenuPage Back Error: " + ex.Message, false);
            }
        }

        [LogAspect]
        private void BtnDiscount_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                StopTimer();
                MainViewModel.Instance.CurrentPage = new DiscountPage();
            }
            catch (Exception ex)
            {
                LogHandler.Log("AcceptMenuPage Promotion Error: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Declared async void so it can await the internet check; the _isProcessing guard holds
        /// across that await.
        /// </summary>
        [LogAspect]
        private async void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (_isProcessing) return;
            _isProcessing = true;

            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                StopTimer();

                var vm = MainViewModel.Instance;

                // With exactly one payment method, PaymentPage is skipped and the user goes
                // straight to that method's page. A null list, an empty list or several methods
                // all lead to PaymentPage.
                if (vm.Menu.Payments != null && vm.Menu.Payments.Count == 1)
                {
                    var pType = vm.Menu.Payments[0].Type;
                    vm.Payment = vm.Menu.Payments[0];

                    if (pType == PAYMENT_TYPES.CASH)
                    {
                        vm.CurrentPage = new CashPage();
                    }
                    else if (pType == PAYMENT_TYPES.POS)
                    {
                        // Internet check
                        bool isInternetOk = await ApiHandler.CheckInternetAsync();
                        if (!isInternetOk)
                        {
                            // If there is no connection, a modal notice is shown and the flow
                            // returns to SliderPage. The timer stays stopped and _isProcessing
                            // stays set.
                            var popup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, "Kredi kartı işlemleri için internet bağlantısı kurulamadı.", 5);
                            popup.ShowDialog();
                            vm.CurrentPage = new SliderPage();
                            return;
                        }

                        if (vm.Device.PosType == POS_TYPES.HUGIN)
                            vm.CurrentPage = new PosPage();
                        else if (vm.Device.PosType == POS_TYPES.PAVO)
                            vm.CurrentPage = new PavoPage();
                    }
                }
                else
                {
                    vm.CurrentPage = new PaymentPage();
                }
            }
            catch (Exception ex)
            {
                // On an exception the page becomes usable again: the guard is cleared and a fresh
                // 60-second countdown starts.
                LogHandler.Log("AcceptMenuPage Forward Error: " + ex.Message, false);
                _isProcessing = false;
                StartTimer();
            }
        }
    }
}
