/*
 * Shows a biometric error popup that closes itself after a 10-second countdown, or sooner when
 * confirmed, and sets DialogResult to false in both cases. The one-second DispatcherTimer is
 * created in Window_Loaded and unhooked and dropped in Window_Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;

namespace SelfUI.View
{
    public partial class BiometricErrorPopup : BasePopup
    {
        private DispatcherTimer Timer { get; set; }
        /// <summary>
        /// Counts 10 down to 0, so the popup closes on the tenth tick, about 10 seconds after
        /// loading.
        /// </summary>
        private int _remainingSeconds = 10;

        public BiometricErrorPopup()
        {
            InitializeComponent();
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Reuses the timer if one exists, so reloading resets the count without adding a
            // second handler.
            if (Timer == null)
            {
                Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                Timer.Tick += Timer_Tick;
            }
            _remainingSeconds = 10;
            if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();
            Timer.Start();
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
                // Stopping before Close keeps later ticks from reaching Close again.
                if (Timer != null) Timer.Stop();
                DialogResult = false;
                Close();
            }
        }

        [LogAspect]
        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            if (Timer != null) Timer.Stop();
            // Confirming yields the same false result as a timeout, so DialogResult doesn't tell
            // the caller which one happened.
            DialogResult = false;
            Close();
        }
    }
}
