/*
 * Shows a modal rules notice that the user dismisses by tapping, or that dismisses itself after 10
 * seconds. The timer is created on load and discarded on unload. Its tick closes the dialog with
 * false, while a left-button release on the grid closes it with true. It sets no DataContext and
 * changes no shared state, so the dialog result is its only output.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using MethodDecorator.Fody.Interfaces;
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;

namespace SelfUI.View
{
    /// <summary>
    /// Interaction logic for BiometricRulesPopup.xaml
    /// </summary>
    public partial class BiometricRulesPopup : BasePopup
    {
        /// <summary>
        /// Null outside the loaded lifetime, which lets the load and unload handlers tell whether a
        /// timer exists.
        /// </summary>
        private DispatcherTimer Timer { get; set; }

        public BiometricRulesPopup()
        {
            InitializeComponent();
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Timer == null)
            {
                Timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(10)
                };
                // Unloaded removes this handler again, so a reloaded window never ends up with
                // duplicate subscriptions.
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
            // Stopped before closing so the timeout cannot fire a second time.
            if (Timer != null) Timer.Stop();
            DialogResult = false;
            Close();
        }

        [LogAspect]
        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Any left-button release on the grid counts as acceptance; no particular element
            // inside it is required.
            Player.Play(SOUND_TYPES.CLICK);

            if (Timer != null) Timer.Stop();
            DialogResult = true;
            Close();
        }
    }
}
