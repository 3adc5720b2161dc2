/*
 * A popup that closes itself with a true result once a 15-second countdown runs out, unless a
 * button answers first. Loading starts a one-second DispatcherTimer whose ticks lower the shared
 * counter and show it in CountdownText. Yes, No or the timeout stops the timer, sets DialogResult
 * and closes, and unloading detaches the timer.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.ViewModel;
using SelfUI.Utilities;

namespace SelfUI.View
{
    public partial class ExitPhoneModePopup : BasePopup
    {
        private DispatcherTimer Timer { get; set; }
        /// <summary>
        /// Never reset, so if the same instance is loaded again the countdown resumes instead of
        /// restarting.
        /// </summary>
        private int _remainingSeconds = 15;

        public ExitPhoneModePopup()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The null check keeps a repeated Loaded from starting a second timer.
            if (Timer == null)
            {
                Timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                Timer.Tick += Timer_Tick;
                Timer.Start();
            }
            if (CountdownText != null)
                CountdownText.Text = _remainingSeconds.ToString();
        }

        [LogAspect]
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if (Timer != null)
            {
                Timer.Stop();
                // Detaching Tick and clearing the reference lets a later Loaded build a fresh
                // timer.
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        [LogAspect]
        private void Timer_Tick(object sender, EventArgs e)
        {
            _remainingSeconds--;
            if (CountdownText != null)
                CountdownText.Text = _remainingSeconds.ToString();

            // After 15 ticks the count reaches 0, and the popup closes with true, the same result
            // as Yes.
            if (_remainingSeconds <= 0)
            {
                if (Timer != null) Timer.Stop();
                DialogResult = true;
                Close();
            }
        }

        [LogAspect]
        private void BtnYes_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            if (Timer != null) Timer.Stop();
            DialogResult = true;
            Close();
        }

        [LogAspect]
        private void BtnNo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            // The timer is stopped first so a tick already queued does not act after the answer is
            // given.
            if (Timer != null) Timer.Stop();
            DialogResult = false;
            Close();
        }
    }
}
