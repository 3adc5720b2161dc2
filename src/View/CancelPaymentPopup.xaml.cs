using MethodDecorator; 
using SelfUI.Base; 
using SelfUI.Enums; 
using SelfUI.Handlers; 
using SelfUI.Utilities; 
using SelfUI.ViewModel; 
using System; 
using System.Drawing; 
using System.Net.Http; 
using System.Net.Http.Headers; 
using System.Runtime.CompilerServices; 
using System.Threading.Tasks; 
using System.Windows; 
using System.Windows.Controls; 
using System.Windows.Controls.Primitives; 
using System.Windows.Input; 
using System.Windows.Media; 
using System.Windows.Media.Animation; 
using System.Linq.Expressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Manager;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Timers;
using System.Windows.Forms;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using Exception = System.Exception;
using MessageBox = System.Windows.MessageBox;
using Screen = System.Windows.Forms.Screen;
using Size = System.Windows.Size;
using Timer = System.Timers.Timer;
using Window = System.Windows.Window;

namespace SelfUI.View
{
    /// <summary>
    /// Interaction logic for CancelPaymentPopup.xaml
    /// </summary>
    public partial class CancelPaymentPopup : BasePopup
    {
        private DispatcherTimer Timer { get; set; }
        private PAYMENT_TYPES Payment { get; set; }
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
                if (Timer != null) Timer.Stop();
                
                // Automatically trigger the 'Yes' action when 0 is reached
                await ExecuteCancelProcessAsync();
            }
        }

        private async Task ExecuteCancelProcessAsync()
        {
            if (Timer != null) Timer.Stop();
            infoText.Text = LanguageViewModel.Instance.Translate("CancelingProcess");
            yesButton.Visibility = Visibility.Hidden;
            noButton.Visibility = Visibility.Hidden;
            CountdownContainer.Visibility = Visibility.Hidden;

            await Task.Delay(5000);

            DialogResult = true;
            Close();
        }

        [LogAspect]
        private void BtnNo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            if (Timer != null) Timer.Stop(); // Stop timer if they click 'No'
            DialogResult = false;
            Close();
        }
    }
}
