/*
 * Shows a popup with an agreements QR code and a countdown that closes it automatically. Loading
 * builds the QR image, then starts a one-second timer whose ticks count down, update the on-screen
 * number and close at zero; unloading stops the timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SelfUI.Base;
using SelfUI.Handlers;
using SelfUI.Enums;

namespace SelfUI.View
{
    /// <summary>
    /// AgreementsPopup.xaml etkileşim mantığı
    /// </summary>
    public partial class AgreementsPopup : BasePopup
    {
        private DispatcherTimer _timer;
        /// <summary>
        /// Seconds left: the first tick shows 9, and the tenth tick reaches 0 and closes.
        /// </summary>
        private int _timeLeft = 10;

        public AgreementsPopup()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // QR Kodu üret
                QrImage.Source = ImageHandler.GenerateAgreementsQR();
            }
            catch (Exception ex)
            {
                // A QR failure is only logged, so the countdown still starts.
                LogHandler.Log("AgreementsPopup Qr Load Error: " + ex.Message, false);
            }

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, args) =>
            {
                _timeLeft--;
                CountdownText.Text = _timeLeft.ToString();

                if (_timeLeft <= 0)
                {
                    Close();
                }
            };
            _timer.Start();
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_timer != null)
            {
                // Stopping here keeps further ticks from running after unload.
                _timer.Stop();
                _timer = null;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Utilities.Player.Play(SOUND_TYPES.CLICK);
            Close();
        }
    }
}
