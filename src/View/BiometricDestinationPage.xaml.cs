/*
 * Runs the destination-country step of the biometric flow. On load it sets the source country,
 * then either skips straight ahead for GIV devices or starts an idle countdown. A one-second
 * DispatcherTimer counts down 60 seconds, shows a timeout overlay, counts 10 more and then returns
 * to SliderPage, while any mouse press on the page restarts the 60 seconds. Every choice is
 * written to the shared MainViewModel.Instance, and navigation works by assigning its CurrentPage.
 * StopTimer runs before the page navigates away and again on unload.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using SelfUI.Models;

namespace SelfUI.View
{
    public partial class BiometricDestinationPage : Page
    {
        /// <summary>
        /// Null while no countdown runs: StartTimer creates it, StopTimer discards it, and
        /// ResetTimer does nothing while it is null.
        /// </summary>
        private DispatcherTimer Timer { get; set; }
        /// <summary>
        /// Seconds left in the idle phase, lowered by one on each tick.
        /// </summary>
        private int _remainingSeconds = 60;
        /// <summary>
        /// Set once the idle phase reaches zero and the overlay shows; from then on ticks lower
        /// _finalSeconds instead.
        /// </summary>
        private bool _isTimeoutPromptActive = false;
        /// <summary>
        /// Seconds the timeout overlay stays up before the page returns to SliderPage.
        /// </summary>
        private int _finalSeconds = 10;

        public BiometricDestinationPage()
        {
            InitializeComponent();
            this.DataContext = MainViewModel.Instance;
        }

        /// <summary>
        /// The preview event fires before any child button handles the press, so every touch on the
        /// page, including one on the overlay, counts as activity.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            ResetTimer();
        }

        [LogAspect]
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            var vm = MainViewModel.Instance;

            // Always force to Turkey defaults on arrival
            if (vm.Menu.Countries != null)
            {
                // The first entry matching the code or either spelling of the name is used.
                var turkey = vm.Menu.Countries.FirstOrDefault(c => c.CountryCode == "TR" || c.Country == "Türkiye" || c.Country == "Turkey");
                if (turkey != null)
                {
                    vm.Source = turkey;
                }
                else if (vm.Source == null)
                {
                    // Without a Turkey entry, an existing Source is kept; only a null Source falls
                    // back to the first country, which is null when the list is empty.
                    vm.Source = vm.Menu.Countries.FirstOrDefault();
                }
            }

            // GIV group: skip destination and document selection, go straight to AcceptMenuPage
            if (vm.Device.Group == GROUP_TYPES.GIV)
            {
                // Either value is null if no entry matches or its list is null, and no timer is
                // started on this path.
                vm.Destination = vm.Menu.Countries?.FirstOrDefault(f => f.CountryCode == "TR");
                vm.Document = vm.Menu.Documents?.FirstOrDefault(f => f.Document == "Göç İşlemleri");
                vm.CurrentPage = new AcceptMenuPage();
                return;
            }

            // Only non-GIV devices reach this point, so only they get the idle countdown.
            StartTimer();
        }

        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stopping here keeps a page that is no longer shown from later sending the kiosk to
            // SliderPage.
            StopTimer();
        }

        /// <summary>
        /// Reuses an existing timer or creates one with a one-second interval, then puts the
        /// counter and overlay back in the 60-second idle state before starting.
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
                // Unhooking and dropping the timer means the next StartTimer builds a fresh one
                // with a single handler.
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        private void ResetTimer()
        {
            if (Timer != null)
            {
                // Stop followed by Start also restarts the one-second interval, so the next tick
                // comes a full second after the press.
                Timer.Stop();
                _remainingSeconds = 60;
                if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();
                _isTimeoutPromptActive = false;
                if (TimeoutOverlay != null) TimeoutOverlay.Visibility = Visibility.Collapsed;
                Timer.Start();
            }
        }

        /// <summary>
        /// Each tick serves one of two phases. In the idle phase, 60 ticks bring _remainingSeconds
        /// to 0, and on that tick the overlay appears showing 10. In the overlay phase, ten more
        /// ticks bring _finalSeconds to 0, so about 70 seconds without a press end on SliderPage.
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
                    // Stopping first keeps further ticks from firing while the page is replaced.
                    StopTimer();
                    MainViewModel.Instance.CurrentPage = new SliderPage();
                }
            }
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            // Plays the click and restarts the idle countdown, which also hides the timeout
            // overlay.
            Player.Play(SOUND_TYPES.CLICK);
            ResetTimer();
        }

        [LogAspect]
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                StopTimer();
                var vm = MainViewModel.Instance;

                // Return to the parent menu (categories) by filtering OtherMenus by current collection
                var tempMenus = vm.Device.OtherMenus.Where(m => m.Collection == vm.Menu.Collection).ToList();
                // If no menu shares the current collection, the whole OtherMenus list is shown
                // instead.
                if (tempMenus.Count == 0) tempMenus = vm.Device.OtherMenus.ToList();

                vm.CurrentPage = new MenuPage(tempMenus);
            }
            catch (Exception ex)
            {
                // A failure is only logged, and no navigation takes place.
                LogHandler.Log($"BiometricDestinationPage Back Error: {ex.Message}");
            }
        }

        [LogAspect]
        private void DestinationCard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each card's DataContext is its country item; a click whose sender or DataContext
                // doesn't match is ignored and leaves the countdown running.
                if (sender is Button btn && btn.DataContext is CountryModel country)
                {
                    Player.Play(SOUND_TYPES.CLICK);
                    StopTimer();
                    var vm = MainViewModel.Instance;
                    vm.Destination = country;

                    // Move to next step: Document Page
                    vm.CurrentPage = new BiometricDocumentPage();
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"DestinationCard_Click Error: {ex.Message}");
            }
        }
    }
}
