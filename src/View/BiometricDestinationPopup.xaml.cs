/*
 * Shows a popup for picking a destination country, where each button's Tag holds a CountryModel.
 * Picking one stores it as the shared view model's Destination, sets RemainTime to 60 and closes
 * the popup with a true result. A timer started on load closes the popup with a false result if
 * nothing is picked within 15 seconds, and the timer is removed on unload. Touch boundary feedback
 * is suppressed.
 */
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace SelfUI.View
{
    /// <summary>
    /// Interaction logic for BiometricDestinationPopup.xaml
    /// </summary>
    public partial class BiometricDestinationPopup : BasePopup
    {
        #region Properties

        /// <summary>
        /// Null when no timeout is pending; Window_Loaded and Window_Unloaded check this so only
        /// one timer and one Tick handler exist.
        /// </summary>
        private DispatcherTimer Timer { get; set; }

        #endregion

        #region Constructor

        public BiometricDestinationPopup()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
        }

        #endregion

        #region Methods

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Timer == null)
            {
                // This is a single 15-second timeout, not a countdown shown to the user.
                Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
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
            // The timer is stopped first so it cannot fire again before the unload handler removes
            // it.
            if (Timer != null)
                Timer.Stop();

            DialogResult = false;
            this.Close();
        }

        [LogAspect]
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from buttons without a CountryModel Tag are ignored, and the popup stays
            // open.
            if (sender is Button btn && btn.Tag is CountryModel country)
            {
                Player.Play(SOUND_TYPES.CLICK);
                MainViewModel.Instance.Destination = country;
                MainViewModel.Instance.RemainTime = 60;
                // The timer is stopped before closing so the timeout cannot also set a false
                // DialogResult.
                if (Timer != null)
                    Timer.Stop();
                DialogResult = true;
                this.Close();
            }
        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handle the event to prevent the window from bouncing during touch interactions
            e.Handled = true;
        }

        #endregion
    }
}
