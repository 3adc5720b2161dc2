/*
 * Runs the document-selection step that follows destination selection, using the same idle
 * countdown as that step: 60 one-second ticks, a timeout overlay with 10 more, then SliderPage,
 * with any mouse press restarting it. Picking a document stores it in MainViewModel.Instance and
 * routes by the menu's total price. A low price goes straight to BiometricCameraPage after usage
 * is recorded in the background, and a higher one goes to AcceptMenuPage. Back builds a new
 * BiometricDestinationPage, whose load handler applies its source-country defaults again.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using SelfUI.Models;

namespace SelfUI.View
{
    public partial class BiometricDocumentPage : Page
    {
        /// <summary>
        /// Null while no countdown runs, which also makes ResetTimer a no-op.
        /// </summary>
        private DispatcherTimer Timer { get; set; }
        /// <summary>
        /// Idle-phase seconds, counted down once per tick from 60.
        /// </summary>
        private int _remainingSeconds = 60;
        /// <summary>
        /// True while the timeout overlay is showing and its final countdown is running.
        /// </summary>
        private bool _isTimeoutPromptActive = false;
        /// <summary>
        /// Overlay seconds left before the page returns to SliderPage.
        /// </summary>
        private int _finalSeconds = 10;

        public BiometricDocumentPage()
        {
            InitializeComponent();
            this.DataContext = MainViewModel.Instance;
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            // Fires before child buttons handle the press, so any touch restarts the countdown and
            // hides the overlay.
            base.OnPreviewMouseDown(e);
            ResetTimer();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The countdown starts on every load here, with no device-group check.
            StartTimer();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
        }

        /// <summary>
        /// Creates the timer only when none exists, then resets both the counter and the overlay to
        /// the idle state.
        /// </summary>
        private void StartTimer()
        {
            if (Timer == null)
            {
                Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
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
            if (Timer != null)
            {
                Timer.Stop();
                // Unhooking and dropping the timer lets the next StartTimer attach exactly one
                // handler to a fresh one.
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        private void ResetTimer()
        {
            if (Timer != null)
            {
                // Stopping before restarting restarts the one-second interval as well.
                Timer.Stop();
                _remainingSeconds = 60;
                if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();
                _isTimeoutPromptActive = false;
                if (TimeoutOverlay != null) TimeoutOverlay.Visibility = Visibility.Collapsed;
                Timer.Start();
            }
        }

        /// <summary>
        /// Works like the destination page's tick: the overlay appears on the 60th tick and the
        /// page leaves on the 10th tick after that, about 70 seconds in all.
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
                    // Stopping first keeps further ticks from firing during the page change.
                    StopTimer();
                    MainViewModel.Instance.CurrentPage = new SliderPage();
                }
            }
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            // Only plays the click and restarts the idle countdown, hiding the overlay if it was
            // shown.
            Player.Play(SOUND_TYPES.CLICK);
            ResetTimer();
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                // Stopped before leaving so this page's timer can't fire after the new page is
                // shown.
                StopTimer();
                var vm = MainViewModel.Instance;

                // Navigate back to Destination Page
                vm.CurrentPage = new BiometricDestinationPage();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"BiometricDocumentPage Back Error: {ex.Message}");
            }
        }

        private void DocumentCard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The card's DataContext carries its document, and a click from anything else does
                // nothing.
                if (sender is Button btn && btn.DataContext is DocumentModel doc)
                {
                    Player.Play(SOUND_TYPES.CLICK);
                    StopTimer();
                    var vm = MainViewModel.Instance;
                    vm.Document = doc;

                    // Price of 1 or less -> skip AcceptMenuPage
                    if (vm.Menu.TotalPrice <= 1)
                    {
                        // Totals of 0 or 1 take this path, while 2 goes to AcceptMenuPage. The
                        // usage writes run on a thread-pool task that isn't awaited, so the camera
                        // page appears without waiting for them, and country usage is skipped when
                        // no destination is set.
                        Task.Run(() => {
                            LocalDBHandler.AddMenuUsage(vm.Device.Id, vm.Menu.Name);
                            if (vm.Destination != null) LocalDBHandler.AddCountryUsage(vm.Device.Id, vm.Destination.CountryCode);
                        });
                        vm.CurrentPage = new BiometricCameraPage();
                    }
                    else
                    {
                        // No usage is recorded on this path.
                        vm.CurrentPage = new AcceptMenuPage();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only logs; the countdown may already be stopped at this point.
                LogHandler.Log($"DocumentCard_Click Error: {ex.Message}");
            }
        }
    }
}
