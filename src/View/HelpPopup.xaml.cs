/*
 * Shows a modal help window with the given text, a WhatsApp QR code and a phone number, and closes
 * itself after a given number of seconds. Timer_Tick and Close_Click both end in SafeClose: a
 * timeout gives a false dialog result and the button gives true. SafeClose runs only once, removes
 * the timer, and defers the actual close to the dispatcher.
 */
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Windows;
using System.Windows.Threading;

namespace SelfUI.View
{
    public partial class HelpPopup : BasePopup
    {
        private int _remainingSeconds;
        private DispatcherTimer Timer { get; set; }
        private bool _isClosing = false;

        public HelpPopup(string info, int second)
        {
            InitializeComponent();
            InfoText.Text = info;
            // If this is 0 or less, the first tick drops it below zero and closes the window.
            _remainingSeconds = second;

            WhatsAppQR.Source = ImageHandler.GenerateWhatsAppQR("905550000000", $"Merhaba, {MainViewModel.Instance.Device.DeviceName} kabininden size ulaşıyorum, desteğe ihtiyacım var. Yardımcı olur musunuz?");
            PhoneNumber.Text = "+90 555 000 00 00";
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();

            if (Timer == null)
            {
                Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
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
        private void Timer_Tick(object sender, EventArgs e)
        {
            _remainingSeconds--;
            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();

            if (_remainingSeconds <= 0)
            {
                // A timeout closes with a false result, so a caller can tell it apart from a close
                // by the button.
                SafeClose(false);
            }
        }

        [LogAspect]
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            SafeClose(true);
        }

        private void SafeClose(bool result)
        {
            // The timer expiring and the button click can both arrive; only the first one closes
            // the window.
            if (_isClosing) return;
            _isClosing = true;

            if (Timer != null)
            {
                Timer.Stop();
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }

            // Posting at Background priority lets the current tick or click handler finish before
            // the window closes. Setting DialogResult throws in WPF when the window was not opened
            // with ShowDialog, and the catch below logs that case.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (this.IsLoaded)
                    {
                        this.DialogResult = result;
                        this.Close();
                    }
                }
                catch (Exception ex)
                {
                    LogHandler.Log("HelpPopup close error: " + ex.Message);
                }
            }), DispatcherPriority.Background);
        }
    }
}
