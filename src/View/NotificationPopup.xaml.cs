/*
 * Shows a message that closes itself after a countdown or on a tap. An empty message is replaced
 * by the text for the notification type. A one-second timer is created on Loaded and counts
 * _remainingSeconds down on screen. Both closing paths go through StopTimer before Close.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;

namespace SelfUI.View
{
    /// <summary>
    /// Bilgi açılır penceresi: mesajı (boşsa türünün metnini) gösterir, süre dolunca ya da dokununca kapanır.
    /// </summary>
    public partial class NotificationPopup : BasePopup
    {
        private DispatcherTimer Timer { get; set; }
        /// <summary>
        /// Seconds still to show; it starts at duration and is displayed in CountdownText.
        /// </summary>
        private int _remainingSeconds;

        public NotificationPopup(NOTIFICATION_TYPES type, string message = "", int duration = 5)
        {
            InitializeComponent();

            // Both null and an empty string select the type's default text, so only a non-empty
            // message overrides it.
            MessageText.Text = string.IsNullOrEmpty(message) ? GetTypeText(type) : message;
            _remainingSeconds = duration;
        }

        /// <summary>
        /// Any type not listed here, including later additions to the enum, falls through to the
        /// generic error text.
        /// </summary>
        private static string GetTypeText(NOTIFICATION_TYPES type)
        {
            switch (type)
            {
                case NOTIFICATION_TYPES.PaymentSuccess:
                    return "Ödemeniz başarıyla alındı.";
                case NOTIFICATION_TYPES.PaymentAbort:
                    return "Ödeme işlemi iptal edildi.";
                case NOTIFICATION_TYPES.BarcodeError:
                    return "Geçersiz veya kullanılmış kod.";
                default:
                    return "Bir hata oluştu. Lütfen tekrar deneyiniz.";
            }
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();

            // The null check keeps a second Loaded from creating a second timer and doubling the
            // countdown speed.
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
            StopTimer();
        }

        [LogAspect]
        private void Timer_Tick(object sender, EventArgs e)
        {
            _remainingSeconds--;
            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();

            // Uses <= so a zero or negative duration still closes: duration 0 shows 0, then -1,
            // and closes after one second. Duration 5 shows 5, then 4 through 0, and closes after
            // about five seconds.
            if (_remainingSeconds <= 0)
            {
                StopTimer();
                Close();
            }
        }

        [LogAspect]
        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            StopTimer();
            Close();
        }

        private void StopTimer()
        {
            // Unsubscribing and nulling the timer make repeated calls, such as from Unloaded after
            // Close, do nothing.
            if (Timer != null)
            {
                Timer.Stop();
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }
    }
}
