/*
 * Shows a payment-cancel confirmation that cancels by itself after a 15-second countdown. Loading
 * the window starts a one-second timer. Each tick lowers the shared counter, and at zero the tick
 * runs the same cancel routine as the Yes button. That routine stops the timer, shows a progress
 * message, hides the controls, waits five seconds, then closes with a true dialog result. No
 * closes at once with false, and unloading detaches and drops the timer.
 */
using SelfUI.Base; 
using SelfUI.Enums; 
using SelfUI.Handlers; 
using SelfUI.Utilities; 
using SelfUI.ViewModel; 
using System; 
using System.Threading.Tasks; 
using System.Windows; 
using System.Windows.Input; 
using System.Windows.Threading;

namespace SelfUI.View
{
    /// <summary>
    /// Interaction logic for CancelPaymentPopup.xaml
    /// </summary>
    public partial class CancelPaymentPopup : BasePopup
    {
        private DispatcherTimer Timer { get; set; }
        private PAYMENT_TYPES Payment { get; set; }
        /// <summary>
        /// Counts down on each tick: the first tick shows 14, and the fifteenth reaches 0 and
        /// starts the cancel.
        /// </summary>
        private int _remainingSeconds = 15;

        public CancelPaymentPopup(PAYMENT_TYPES payment)
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
            Payment = payment;
        }
        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            infoText.Text = LanguageViewModel.Instance.Translate("CancelWarning");
            yesButton.Visibility = Visibility.Visible;
            noButton.Visibility = Visibility.Visible;
            CountdownContainer.Visibility = Visibility.Visible;

            // The guard keeps a repeated Loaded event from starting a second timer while one is
            // running.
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
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if (Timer != null)
            {
                Timer.Stop();
                // Detaching the handler and clearing the field lets a later Loaded build a fresh
                // timer.
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        [LogAspect]
        private async void BtnYes_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            await ExecuteCancelProcessAsync();
        }

        [LogAspect]
        private async void Timer_Tick(object sender, EventArgs e)
        {
            _remainingSeconds--;
            
            // Update the countdown text if it exists
            if (CountdownText != null)
                CountdownText.Text = _remainingSeconds.ToString();

            if (_remainingSeconds <= 0)
            {
                // Stopping before the await keeps further ticks from firing during the five-second
                // cancel delay.
                if (Timer != null) Timer.Stop();
                
                // Automatically trigger the 'Yes' action when 0 is reached
                await ExecuteCancelProcessAsync();
            }
        }

        private async Task ExecuteCancelProcessAsync()
        {
            // Yes can be pressed mid-countdown, so without this stop the timer could reach zero
            // and run the cancel a second time.
            if (Timer != null) Timer.Stop();
            infoText.Text = LanguageViewModel.Instance.Translate("CancelingProcess");
            // Hiding both buttons stops a second choice during the delay below.
            yesButton.Visibility = Visibility.Hidden;
            noButton.Visibility = Visibility.Hidden;
            CountdownContainer.Visibility = Visibility.Hidden;

            await Task.Delay(5000);

            // True reports to the caller that the cancellation went ahead.
            DialogResult = true;
            Close();
        }

        [LogAspect]
        private void BtnNo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            if (Timer != null) Timer.Stop(); // Stop timer if they click 'No'
            // False reports that the user declined the cancellation.
            DialogResult = false;
            Close();
        }
    }
}
