/*
 * Composes the captured photos into a print. On load it shows or hides option panels by menu type
 * and builds a random starting design. Each click handler then changes selection flags on the
 * shared MainViewModel singleton (photos, themes, pallets, stickers, filters) and regenerates a
 * preview on the thread pool. A 60-second inactivity countdown, followed by a 10-second prompt,
 * sends the user back to the capture or upload page. Most clicks and any pointer press restart
 * that countdown. Preview and print both build an ImageProcessRequest from the view model, route
 * it through ProcessImageRequest to a per-menu ImageHandler method, and turn the System.Drawing
 * result into a frozen BitmapImage that is assigned on the dispatcher. A static version counter
 * stops an older preview from replacing a newer one.
 */
using NMT.Wpf.Controls;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SelfUI.View
{
    public partial class CapturedPage : Page
    {
        /// <summary>
        /// Main inactivity timer. StartTimer creates it lazily and StopTimer detaches and nulls it,
        /// so ResetTimer does nothing between a stop and the next start.
        /// </summary>
        private DispatcherTimer Timer { get; set; }
        /// <summary>
        /// Seconds left in the main countdown; StartTimer and ResetTimer both put it back to 60.
        /// </summary>
        private int _remainingSeconds = 60;
        /// <summary>
        /// Blocks a second entry into BtnPrint_Click and keeps pointer presses from restarting the
        /// countdown while a print is being prepared.
        /// </summary>
        private bool _isPrinting = false;
        /// <summary>
        /// While true, Timer_Tick counts down _finalSeconds instead of _remainingSeconds.
        /// </summary>
        private bool _isTimeoutPromptActive = false;
        /// <summary>
        /// Static, so every instance of the page draws its shuffles and coin flips from one shared
        /// sequence.
        /// </summary>
        private static readonly Random _random = new Random();
        private int _finalSeconds = 10; // Timeout prompt after main timer

        /// <summary>
        /// Timer for the cancel confirmation shown when there is no camera. Unlike the main timer,
        /// it is only stopped and never discarded, so later starts reuse it.
        /// </summary>
        private DispatcherTimer _cancelTimer;
        /// <summary>
        /// Seconds left before the cancel confirmation gives up on its own; StartCancelTimer resets
        /// it to 15.
        /// </summary>
        private int _cancelRemainingSeconds = 15;
        /// <summary>
        /// Set once the user confirms cancelling, so pointer presses during navigation do not
        /// restart the main timer. Page_Loaded clears it again.
        /// </summary>
        private bool _isUserCancelling = false;
        /// <summary>
        /// Slot that the next sticker will overwrite once every sticker slot is full.
        /// SelectSticker_Click advances it cyclically and CreateSurpriseDesign puts it back to 0.
        /// </summary>
        private int _nextStickerReplaceSlot = 0;
        /// <summary>
        /// Static counter bumped by each GeneratePreview call. A finished preview is published only
        /// if its number is still the latest, so when overlapping Task.Run previews finish out of
        /// order, the older image is dropped.
        /// </summary>
        private static int _previewVersion = 0;

        public CapturedPage()
        {
            InitializeComponent();
            // Every binding on the page reads from the singleton view model, which also holds the
            // state that the static generator methods use.
            DataContext = MainViewModel.Instance;
        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the feedback handled suppresses the window shift WPF applies when a touch
            // manipulation reaches the edge of a scrollable area.
            e.Handled = true;
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);

            // A tunnelling mouse-down arrives before any child handles it, so any press counts as
            // activity. It is ignored while printing, after a confirmed cancel, or while the
            // cancel confirmation is visible, where the cancel countdown is in charge.
            if (!_isPrinting && !_isUserCancelling && (GridCancelConfirmation == null || GridCancelConfirmation.Visibility != Visibility.Visible))
            {
                ResetTimer();
            }
        }

        #region Page Load/Unload
        /// <summary>
        /// Order matters here: flags and timer first, then panel visibility, then default
        /// categories and forced filter settings. CreateSurpriseDesign runs last because it reads
        /// PanelPallete's visibility to decide whether pallets may be picked.
        /// </summary>
        [Handlers.LogAspect]
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _isUserCancelling = false;
            StartTimer();
            var vm = MainViewModel.Instance;
            var menuType = vm.Menu.Type;

            // Show/hide Theme and Sticker panels based on menu type
            bool isSpecialFilter = menuType == MENU_TYPES.FILMARK || menuType == MENU_TYPES.CARIBOU_STYLE || menuType == MENU_TYPES.VINTAGE || menuType == MENU_TYPES.SELFIRETRO;
            bool isSelfiLove = menuType == MENU_TYPES.SELFILOVE;

            // The four special-filter menus lose the pallet and theme panels; SELFILOVE loses only
            // the sticker panel. For example, FILMARK collapses the pallet, theme, pallet
            // separator and sticker separator, but leaves the sticker panel visible.
            PanelPallete.Visibility = isSpecialFilter ? Visibility.Collapsed : Visibility.Visible;
            if (PanelTheme != null)
            {
                PanelTheme.Visibility = isSpecialFilter ? Visibility.Collapsed : Visibility.Visible;
            }
            SeparatorPallete.Visibility = isSpecialFilter ? Visibility.Collapsed : Visibility.Visible;
            PanelSticker.Visibility = isSelfiLove ? Visibility.Collapsed : Visibility.Visible;
            SeparatorSticker.Visibility = (isSpecialFilter || isSelfiLove) ? Visibility.Collapsed : Visibility.Visible;

            // Select the first theme category by default
            var selectedCat = vm.Menu.ThemeCategories.FirstOrDefault(c => c.IsSelected) ?? vm.Menu.ThemeCategories.FirstOrDefault();
            // A category still flagged from an earlier visit is kept, otherwise the first one is
            // used. With no categories nothing is bound and the surprise design below is skipped.
            if (selectedCat != null)
            {
                selectedCat.IsSelected = true;
                ThemeItemsControl.ItemsSource = selectedCat.Themes;
            }

            // Select the first sticker category by default
            var selectedStickerCat = vm.Menu.StickerCategories.FirstOrDefault(c => c.IsSelected) ?? vm.Menu.StickerCategories.FirstOrDefault();
            // CreateSurpriseDesign later rebinds the sticker panel to the category whose name
            // matches the theme category. This binding therefore stays in place only when no theme
            // category exists.
            if (selectedStickerCat != null)
            {
                selectedStickerCat.IsSelected = true;
                StickerItemsControl.ItemsSource = selectedStickerCat.Stickers;
            }

            // Special handling: force RETRO filter, no theme, but allow pallete selection
            if (menuType == MENU_TYPES.VINTAGE || menuType == MENU_TYPES.SELFIRETRO)
            {
                // Hide filter panel — RETRO filter is forced
                if (PanelFilter != null) PanelFilter.Visibility = Visibility.Collapsed;

                // Force RETRO filter selection
                foreach (var flt in vm.FilterCaptureds)
                {
                    // Each filter ends up selected exactly when its type is RETRO. If none has
                    // that type, nothing is selected and the generators fall back to
                    // FILTER_TYPES.NORMAL.
                    flt.IsSelected = flt.Type == Enums.FILTER_TYPES.RETRO;
                }

                // Deselect all themes
                foreach (var cat in vm.Menu.ThemeCategories)
                    foreach (var t in cat.Themes) t.IsSelected = false;

                // Deselect all pallets first
                foreach (var p in vm.Menu.Pallets) p.IsSelected = false;

                // Auto-select black pallete if available
                var blackPallete = vm.Menu.Pallets.FirstOrDefault(p =>
                    p.Background != null && (p.Background.Contains("000000") ||
                    p.Background.Equals("Black", StringComparison.OrdinalIgnoreCase) ||
                    p.Background.Equals("Siyah", StringComparison.OrdinalIgnoreCase)));
                // A pallet counts as black if its Background contains "000000" or equals "Black"
                // or "Siyah" ignoring case. Otherwise the first pallet is taken, and with no
                // pallets none is selected.
                if (blackPallete != null)
                    blackPallete.IsSelected = true;
                else if (vm.Menu.Pallets.Any())
                    vm.Menu.Pallets.First().IsSelected = true;
            }
            else
            {
                // Show filter panel if filters are available for other menus
                if (PanelFilter != null)
                {
                    // For every other menu the filter panel appears only when at least one filter
                    // exists.
                    PanelFilter.Visibility = vm.FilterCaptureds.Any() ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            // Generate initial surprise combination
            if (selectedCat != null)
            {
                // CreateSurpriseDesign starts its own preview, so no separate GeneratePreview call
                // is needed on this path.
                CreateSurpriseDesign(selectedCat);
            }
            else
            {
                // Fallback if no categories, just generate preview with whatever was set
                Task.Run(() => GeneratePreview(false));
            }
        }

        /// <summary>
        /// Both timers are stopped so a tick cannot navigate away from a page that is no longer
        /// shown. The main timer is also detached and dropped; the cancel timer is only stopped.
        /// </summary>
        [Handlers.LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
            StopCancelTimer();
        }
        #endregion

        #region Timer Logic
        /// <summary>
        /// Used at load, when resuming from the cancel dialog, and after a failed print. It always
        /// restarts from 60 and hides the timeout overlay, even if the prompt was open.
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

        /// <summary>
        /// Detaching and nulling the timer means the next StartTimer builds a fresh one, and
        /// ResetTimer is a no-op until then.
        /// </summary>
        private void StopTimer()
        {
            if (Timer != null)
            {
                Timer.Stop();
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        /// <summary>
        /// Stop then Start restarts the one-second interval, so the next tick is a full second
        /// away. When Timer is null, for example after BtnBack_Click or while printing, clicks do
        /// not revive the countdown.
        /// </summary>
        private void ResetTimer()
        {
            if (Timer != null)
            {
                Timer.Stop();
                _remainingSeconds = 60;
                if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();

                // If timeout prompt was showing, revert to normal
                _isTimeoutPromptActive = false;
                if (TimeoutOverlay != null) TimeoutOverlay.Visibility = Visibility.Collapsed;

                Timer.Start();
            }
        }

        /// <summary>
        /// Runs in two phases: the main count from 60 to 0, then the prompt from 10 to 0. After 60
        /// ticks without input the overlay appears, and ten more ticks navigate away, about 70
        /// seconds in all. During the prompt _remainingSeconds stays at 0.
        /// </summary>
        [Handlers.LogAspect]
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
                    // Stopped before navigating so no further tick can fire. Without a camera, the
                    // captured photos and preview are cleared and the user goes to
                    // PhoneUploadPage. With a camera, the photos are kept and the user returns to
                    // the biometric camera page for PASSPHOTO or the normal camera page otherwise.
                    StopTimer();
                    var vm = MainViewModel.Instance;
                    if (vm.Device.Camera.Type == CAMERA_TYPES.NONE)
                    {
                        vm.Captureds.Clear();
                        vm.Preview = null;
                        vm.CurrentPage = new PhoneUploadPage();
                    }
                    else
                    {
                        if (vm.Menu.Type == Enums.MENU_TYPES.PASSPHOTO)
                            vm.CurrentPage = new BiometricCameraPage();
                        else
                            vm.CurrentPage = new CameraPage();
                    }
                }
            }
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            // ResetTimer both hides the timeout overlay and restarts the main count at 60, which
            // is what closes the prompt.
            Player.Play(SOUND_TYPES.CLICK);

            // User wants to keep editing, reset the main timer
            ResetTimer();
        }
        #endregion

        #region Back and Cancel
        /// <summary>
        /// The main timer is stopped and nulled first. Without a camera, a confirmation with a
        /// 15-second countdown is shown instead of leaving. With a camera, the user goes straight
        /// back to the camera page for the menu and the captured list is kept.
        /// </summary>
        [Handlers.LogAspect]
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            StopTimer();

            var vm = MainViewModel.Instance;
            if (vm.Device.Camera.Type == CAMERA_TYPES.NONE)
            {
                if (GridCancelConfirmation != null)
                    GridCancelConfirmation.Visibility = Visibility.Visible;

                StartCancelTimer();
            }
            else
            {
                if (vm.Menu.Type == Enums.MENU_TYPES.PASSPHOTO)
                    vm.CurrentPage = new BiometricCameraPage();
                else
                    vm.CurrentPage = new CameraPage();
            }
        }

        /// <summary>
        /// BtnBack_Click destroyed the main timer, so StartTimer is needed here; ResetTimer would
        /// do nothing.
        /// </summary>
        private void BtnResume_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);

            StopCancelTimer();
            if (GridCancelConfirmation != null)
                GridCancelConfirmation.Visibility = Visibility.Collapsed;

            // Resume main timer
            StartTimer();
        }

        /// <summary>
        /// _isUserCancelling is set before anything else so pointer presses during navigation are
        /// not taken as activity. The captured photos and preview are then discarded, the same way
        /// a timeout does it without a camera.
        /// </summary>
        private void BtnConfirmCancel_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);

            _isUserCancelling = true;
            StopCancelTimer();
            if (GridCancelConfirmation != null)
                GridCancelConfirmation.Visibility = Visibility.Collapsed;

            var vm = MainViewModel.Instance;
            vm.Captureds.Clear();
            vm.Preview = null;
            vm.CurrentPage = new PhoneUploadPage();
        }

        /// <summary>
        /// The timer is created once and reused. The countdown restarts at 15 and is shown with an
        /// "s" suffix, for example "15s".
        /// </summary>
        private void StartCancelTimer()
        {
            if (_cancelTimer == null)
            {
                _cancelTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _cancelTimer.Tick += CancelTimer_Tick;
            }

            _cancelRemainingSeconds = 15;
            if (TxtCancelCountdown != null) TxtCancelCountdown.Text = $"{_cancelRemainingSeconds}s";
            _cancelTimer.Start();
        }

        /// <summary>
        /// Only stops the timer; the Tick handler stays attached so StartCancelTimer can restart
        /// it.
        /// </summary>
        private void StopCancelTimer()
        {
            if (_cancelTimer != null)
                _cancelTimer.Stop();
        }

        /// <summary>
        /// Counts from 15 to 0. At zero it discards the captured photos and preview and returns to
        /// PhoneUploadPage, as confirming the cancel does.
        /// </summary>
        private void CancelTimer_Tick(object sender, EventArgs e)
        {
            _cancelRemainingSeconds--;
            if (TxtCancelCountdown != null) TxtCancelCountdown.Text = $"{_cancelRemainingSeconds}s";

            if (_cancelRemainingSeconds <= 0)
            {
                StopCancelTimer();

                var vm = MainViewModel.Instance;
                vm.Captureds.Clear();
                vm.Preview = null;
                vm.CurrentPage = new PhoneUploadPage();
            }
        }
        #endregion

        #region Selection Methods
        /// <summary>
        /// Picking a category always rebuilds the whole design at random, so any manual choices of
        /// photos, stickers, theme or pallet are replaced.
        /// </summary>
        private void SelectCategory_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            ResetTimer();

            var button = sender as Button;
            if (button is null) return;
            var selectedCat = button.DataContext as ThemeCategoryModel;
            if (selectedCat is null) return;

            CreateSurpriseDesign(selectedCat);
        }

        /// <summary>
        /// Clears every selection, binds the theme and sticker panels to the category, then
        /// randomly picks photos, theme or pallet, and stickers. It also sets the filter, sets the
        /// print button and starts a preview. Any exception is logged and swallowed, which can
        /// leave selections partly rebuilt.
        /// </summary>
        private void CreateSurpriseDesign(ThemeCategoryModel selectedCat)
        {
            try
            {
                var vm = MainViewModel.Instance;
                if (selectedCat is null) return;

                // 1. Properly deselect all first (clears badges and borders)
                foreach (var cat in vm.Menu.ThemeCategories)
                {
                    cat.IsSelected = false;
                    foreach (var theme in cat.Themes) theme.IsSelected = false;
                }
                foreach (var scat in vm.Menu.StickerCategories)
                {
                    scat.IsSelected = false;
                    foreach (var sticker in scat.Stickers)
                    {
                        sticker.IsSelected = false;
                        sticker.SlotIndex = null;
                    }
                }
                // Slot indexes are cleared as well as flags, so slot numbering starts again from 0
                // for this design.
                foreach (var captured in vm.Captureds)
                {
                    captured.IsSelected = false;
                    captured.IsPreview = false;
                    captured.SlotIndex = null;
                }
                foreach (var pallet in vm.Menu.Pallets) pallet.IsSelected = false;

                // 2. Select new category and update themes panel
                selectedCat.IsSelected = true;
                ThemeItemsControl.ItemsSource = selectedCat.Themes;

                // 3. Switch sticker panel to match the newly selected theme category
                var matchingStickerCat = vm.Menu.StickerCategories
                    .FirstOrDefault(c => c.CategoryName == selectedCat.CategoryName);
                // The sticker category is matched by exact CategoryName equality. With no match
                // the sticker panel is unbound and step 6 selects no stickers.
                if (matchingStickerCat != null)
                {
                    matchingStickerCat.IsSelected = true;
                    StickerItemsControl.ItemsSource = matchingStickerCat.Stickers;
                }
                else
                {
                    // Fallback: no matching category found, clear stickers
                    StickerItemsControl.ItemsSource = null;
                }

                // 4. Surprise Selection: Pick random images & set sequential slot numbers
                var maxThresholds = GetThreasHolds();
                // A menu type missing from the map, such as SELFILAB, is treated as needing 6
                // photos.
                var maxCount = maxThresholds.TryGetValue(vm.Menu.Type, out int threshold) ? threshold : 6;

                // Ordering by a random key shuffles the photos before taking at most maxCount.
                // With 10 photos and SELFIWAVE (3), three random photos get slots 0, 1 and 2. With
                // only 2 photos, both are taken with slots 0 and 1, and the print button stays
                // hidden because 2 is not 3.
                var randomCaptureds = vm.Captureds.OrderBy(x => _random.Next()).Take(Math.Min(maxCount, vm.Captureds.Count)).ToList();
                for (int i = 0; i < randomCaptureds.Count; i++)
                {
                    randomCaptureds[i].IsSelected = true;
                    randomCaptureds[i].IsPreview = false;
                    randomCaptureds[i].SlotIndex = i; // Assign sequential slots for vertical order maintenance
                }

                // 5. Surprise Selection: Random filter and pallet
                bool isForcedRetroAndBlack = vm.Menu.Type == Enums.MENU_TYPES.VINTAGE || vm.Menu.Type == Enums.MENU_TYPES.SELFIRETRO;
                // Each filter is selected exactly when its type is RETRO for VINTAGE and
                // SELFIRETRO, or NORMAL for all other menus. This step therefore resets the filter
                // rather than drawing one.
                foreach (var filter in vm.FilterCaptureds)
                {
                    filter.IsSelected = filter.Type == (isForcedRetroAndBlack ? FILTER_TYPES.RETRO : FILTER_TYPES.NORMAL);
                }

                if (isForcedRetroAndBlack)
                {
                    // Force black background for Vintage and SelfiRetro
                    var blackPallet = vm.Menu.Pallets.FirstOrDefault(p =>
                        p.Background != null && (p.Background.Contains("000000") ||
                        p.Background.Equals("Black", StringComparison.OrdinalIgnoreCase) ||
                        p.Background.Equals("Siyah", StringComparison.OrdinalIgnoreCase)));
                    // Same black test as in Page_Loaded: "000000" in the Background, or the names
                    // "Black" or "Siyah", else the first pallet.
                    if (blackPallet != null)
                    {
                        blackPallet.IsSelected = true;
                    }
                    else if (vm.Menu.Pallets.Any())
                    {
                        vm.Menu.Pallets.First().IsSelected = true;
                    }
                }
                else
                {
                    // Randomly select either theme or pallete if both are available
                    var availableThemes = selectedCat.Themes.ToList();
                    // Pallets count only when their panel is visible. FILMARK and CARIBOU_STYLE,
                    // whose pallet panel Page_Loaded collapsed, can therefore only get a theme.
                    bool hasPallets = PanelPallete != null && PanelPallete.Visibility == Visibility.Visible && vm.Menu.Pallets.Any();

                    // With both themes and pallets available, a coin flip chooses. With only
                    // pallets, a random pallet is used; with only themes, a random theme; with
                    // neither, nothing is selected.
                    bool useSelection = hasPallets && (availableThemes.Count == 0 || _random.Next(0, 2) == 0);

                    if (useSelection)
                    {
                        var randomPallet = vm.Menu.Pallets[_random.Next(vm.Menu.Pallets.Count)];
                        randomPallet.IsSelected = true;
                    }
                    else if (availableThemes.Count > 0)
                    {
                        var randomTheme = availableThemes[_random.Next(availableThemes.Count)];
                        randomTheme.IsSelected = true;
                    }
                    else if (hasPallets)
                    {
                        var randomPallet = vm.Menu.Pallets[_random.Next(vm.Menu.Pallets.Count)];
                        randomPallet.IsSelected = true;
                    }
                }

                // 6. Surprise Sticker Selection: Pick random stickers from sticker pallet & set slots
                int maxCountStickers = GetStickerSlotCount(vm.Menu.Type);
                if (matchingStickerCat != null)
                {
                    var availableStickers = matchingStickerCat.Stickers.ToList();
                    var randomStickers = availableStickers.OrderBy(x => _random.Next())
                                                          .Take(Math.Min(maxCountStickers, availableStickers.Count))
                                                          .ToList();
                    for (int i = 0; i < randomStickers.Count; i++)
                    {
                        randomStickers[i].IsSelected = true;
                        randomStickers[i].SlotIndex = i;
                    }
                }
                // Restarts the cyclic replacement at slot 0 for the new design.
                _nextStickerReplaceSlot = 0;

                // 7. Print button state (only visible when limit is met)
                if (BtnPrint != null)
                {
                    // The print button appears only when the exact photo count for the menu was
                    // reached, for example all 9 for SELFIMIX.
                    BtnPrint.Visibility = (randomCaptureds.Count == maxCount) ? Visibility.Visible : Visibility.Collapsed;
                }

                // 8. Update preview immediately since we changed categories
                Task.Run(() => GeneratePreview(false));
            }
            catch (Exception ex)
            {
                // Logged without rethrowing, so a failure leaves the page usable with whatever
                // selections were already applied.
                LogHandler.Log($"CreateSurpriseDesign Error: {ex}", false);
            }
        }

        /// <summary>
        /// Toggles one photo, looked up by Path so the flags change on the view model's own item. A
        /// selection beyond the menu's limit is ignored. Deselecting frees that slot, and the next
        /// selection takes the lowest free slot: with 4 slots full, deselecting the photo in slot 1
        /// and picking another puts the new one in slot 1, leaving the others in place.
        /// </summary>
        private void SelectCaptured_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            ResetTimer();

            var button = sender as Button;
            if (button is null) return;
            var selectCaptured = button.DataContext as CapturedModel;

            if (selectCaptured != null)
            {
                var vm = MainViewModel.Instance;
                var captured = vm.Captureds.FirstOrDefault(f => f.Path == selectCaptured.Path);
                if (captured == null) return;

                var thresholdsMap = GetThreasHolds();
                if (!thresholdsMap.TryGetValue(vm.Menu.Type, out int maxCount))
                    maxCount = 6;

                // This count, taken before the change, is what the limit check below uses.
                var selectedCount = vm.Captureds.Count(f => f.IsSelected);

                if (captured.IsSelected)
                {
                    // Deselect
                    captured.SlotIndex = null;
                    captured.IsSelected = false;
                }
                else
                {
                    // Select and find the first empty slot number
                    if (selectedCount >= maxCount)
                        return;

                    var emptySlot = FindFirstEmptySlot(maxCount, vm.Captureds);
                    if (!emptySlot.HasValue)
                        return;

                    captured.IsSelected = true;
                    captured.IsPreview = false;
                    captured.SlotIndex = emptySlot.Value;
                }

                selectedCount = vm.Captureds.Count(f => f.IsSelected);
                // Recounted after the toggle so the print button tracks whether the exact required
                // number is selected.
                BtnPrint.Visibility = selectedCount == maxCount ? Visibility.Visible : Visibility.Collapsed;

                Task.Run(() => GeneratePreview(false));
            }
        }

        /// <summary>
        /// Pallet and theme exclude each other: every theme is cleared and the pallet whose
        /// Background equals the clicked one is selected. If several share that Background, the
        /// first wins.
        /// </summary>
        private void SelectPallete_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            ResetTimer();

            var button = sender as Button;
            if (button is null) return;
            var selectedPalette = button.DataContext as PalleteModel;

            if (selectedPalette != null)
            {
                var vm = MainViewModel.Instance;
                // Deselect any theme
                foreach (var cat in vm.Menu.ThemeCategories)
                {
                    foreach (var t in cat.Themes) t.IsSelected = false;
                }
                // Deselect all and select chosen pallete
                foreach (var p in vm.Menu.Pallets) p.IsSelected = false;
                var targetPallet = vm.Menu.Pallets.FirstOrDefault(f => f.Background == selectedPalette.Background);
                if (targetPallet != null) targetPallet.IsSelected = true;

                Task.Run(() => GeneratePreview(false));
            }
        }

        /// <summary>
        /// Clicking a theme always selects it and never toggles it off. Every pallet and every
        /// theme in every category is cleared first, so exactly one theme remains.
        /// </summary>
        private void SelectTheme_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            ResetTimer();

            var button = sender as Button;
            if (button is null) return;
            var selectedTheme = button.DataContext as ThemeModel;

            if (selectedTheme != null)
            {
                var vm = MainViewModel.Instance;
                // Deselect all pallets to let theme take seamless priority
                foreach (var p in vm.Menu.Pallets) p.IsSelected = false;
                // Deselect all themes in all categories
                foreach (var cat in vm.Menu.ThemeCategories)
                {
                    foreach (var t in cat.Themes) t.IsSelected = false;
                }
                // Select the chosen theme
                selectedTheme.IsSelected = true;

                Task.Run(() => GeneratePreview(false));
            }
        }

        /// <summary>
        /// Toggles a sticker. A new sticker fills the lowest free slot; when every slot is taken,
        /// it replaces a sticker in turn, starting at _nextStickerReplaceSlot.
        /// </summary>
        private void SelectSticker_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            ResetTimer();

            var button = sender as Button;
            if (button is null) return;
            var selectedSticker = button.DataContext as StickerModel;

            if (selectedSticker != null)
            {
                var vm = MainViewModel.Instance;
                // Stickers from all categories are gathered, so slots are counted across
                // categories and not only the one on screen.
                var allStickers = vm.Menu.StickerCategories.SelectMany(c => c.Stickers).ToList();
                int slotCount = GetStickerSlotCount(vm.Menu.Type);

                if (selectedSticker.IsSelected)
                {
                    // Deselect
                    selectedSticker.IsSelected = false;
                    selectedSticker.SlotIndex = null;
                    Task.Run(() => GeneratePreview(false));
                }
                else
                {
                    // Count currently selected
                    var selectedStickers = allStickers.Where(s => s.IsSelected && s.SlotIndex.HasValue)
                                                       .OrderBy(s => s.SlotIndex.Value)
                                                       .ToList();

                    // Select and find empty slot, or replace slot cyclically
                    var emptySlot = FindFirstEmptyStickerSlot(slotCount, allStickers);
                    if (emptySlot.HasValue)
                    {
                        selectedSticker.IsSelected = true;
                        selectedSticker.SlotIndex = emptySlot.Value;
                    }
                    else if (selectedStickers.Count > 0)
                    {
                        // Replace a slot cyclically starting from _nextStickerReplaceSlot
                        int replaceSlot = _nextStickerReplaceSlot % slotCount;
                        var replacedEntry = selectedStickers.FirstOrDefault(s => s.SlotIndex == replaceSlot);

                        if (replacedEntry == null)
                        {
                            // Fallback
                            replacedEntry = selectedStickers.OrderBy(s => (s.SlotIndex!.Value - replaceSlot + slotCount) % slotCount).FirstOrDefault();
                        }

                        if (replacedEntry != null && replacedEntry.SlotIndex.HasValue)
                        {
                            replaceSlot = replacedEntry.SlotIndex.Value;
                            replacedEntry.IsSelected = false;
                            replacedEntry.SlotIndex = null;

                            selectedSticker.IsSelected = true;
                            selectedSticker.SlotIndex = replaceSlot;
                            // The new sticker takes the replaced slot and the cursor moves one
                            // past it. Successive replacements with 4 full slots therefore go 0,
                            // 1, 2, 3, 0.
                            _nextStickerReplaceSlot = (replaceSlot + 1) % slotCount;
                        }
                    }
                    // The preview is regenerated even when no slot could be taken, so it also runs
                    // when nothing changed.
                    Task.Run(() => GeneratePreview(false));
                }
            }
        }

        /// <summary>
        /// Only one filter is selected at a time, and clicking one always selects it.
        /// </summary>
        private void SelectFilter_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            ResetTimer();

            var button = sender as Button;
            if (button is null) return;
            var selectedFilter = button.DataContext as FilterModel;
            if (selectedFilter is null) return;

            if (selectedFilter != null)
            {
                // Deselect all and select chosen filter
                foreach (var f in MainViewModel.Instance.FilterCaptureds) f.IsSelected = false;
                selectedFilter.IsSelected = true;

                Task.Run(() => GeneratePreview(false));
            }
        }

        /// <summary>
        /// Rebuilds the design within the selected category, or the first one. With no categories
        /// at all the click has no effect beyond the sound and the timer reset.
        /// </summary>
        private void RandomizeSelections_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                ResetTimer();

                var vm = MainViewModel.Instance;
                // Get selected category, or fallback to first category
                var selectedCat = vm.Menu.ThemeCategories.FirstOrDefault(c => c.IsSelected)
                                  ?? vm.Menu.ThemeCategories.FirstOrDefault();
                if (selectedCat != null)
                {
                    CreateSurpriseDesign(selectedCat);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"RandomizeSelections Error: {ex}", false);
            }
        }

        /// <summary>
        /// The flag is set before the first await so a double tap cannot start two prints, and the
        /// timer is stopped so a timeout cannot navigate away meanwhile. The print is built on the
        /// thread pool, and each await resumes on the UI thread, where the grids, popup and
        /// navigation are handled.
        /// </summary>
        private async void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (_isPrinting) return;
            _isPrinting = true;

            try
            {
                StopTimer();
                Player.Play(SOUND_TYPES.PRINT);

                var vm = MainViewModel.Instance;
                ImageProcessResponse printResult = null;

                // SELFIDREAM shows a processing overlay with rotating text while it runs; that
                // overlay's visibility is also what ends the text loop.
                if (vm.Menu.Type == Enums.MENU_TYPES.SELFIDREAM)
                {
                    GridAiProcessing.Visibility = Visibility.Visible;
                    StartAiTextAnimation();

                    await Task.Run(async () => 
                    { 
                        printResult = await GeneratePrintAsync(); 
                    });
                    
                    GridAiProcessing.Visibility = Visibility.Collapsed;
                }
                else
                {
                    await Task.Run(async () => 
                    { 
                        // PASSPHOTO generates nothing here, so printResult stays null and only an
                        // existing OrginalPrintImage decides what happens next.
                        if (vm.Menu.Type != Enums.MENU_TYPES.PASSPHOTO)
                            printResult = await GeneratePrintAsync(); 
                    });
                }

                // A null result skips this branch. A failed one restores editing: the flag is
                // cleared, the timer restarted, and the handler's message shown in a
                // NotificationPopup.
                if (printResult != null && !printResult.Success)
                {
                    _isPrinting = false;
                    StartTimer();

                    var errorPopup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, printResult.Message, 4);
                    errorPopup.ShowDialog();
                    return;
                }

                // GeneratePrintAsync sets OrginalPrintImage only on success, so PrinterPage opens
                // only when a print image exists. Otherwise the user stays on the page and the
                // timer restarts.
                if (vm.OrginalPrintImage != null)
                {
                    vm.CurrentPage = new PrinterPage();
                }
                else
                {
                    _isPrinting = false;
                    StartTimer();
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. Hiding the overlay also ends StartAiTextAnimation's
                // loop, and an empty message is passed to the popup.
                LogHandler.Log($"An error occurred during the prepare print process: {ex.Message}", false);
                GridAiProcessing.Visibility = Visibility.Collapsed;
                _isPrinting = false;
                StartTimer();

                var errorPopup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, string.Empty, 4);
                errorPopup.ShowDialog();
            }
        }

        /// <summary>
        /// Loops while the processing grid is visible and swaps the text every 3.5 seconds, cycling
        /// through the phrases. The fifth change, index 5, shows the first phrase again. The loop
        /// notices the grid closing within 3.5 seconds.
        /// </summary>
        private async void StartAiTextAnimation()
        {
            var phrases = new List<string>
            {
                "Yüz hatları analiz ediliyor...",
                "Dijital 3D modelleme başlatıldı...",
                "Işık ve gölge hesaplanıyor...",
                "Renk paleti uygulanıyor...",
                "Harika görünüyorsun, son rötüşlar yapılıyor..."
            };

            int index = 0;
            while (GridAiProcessing.Visibility == Visibility.Visible)
            {
                TxtAiProcessing.Text = phrases[index % phrases.Count];
                index++;
                await Task.Delay(3500);
            }
        }
        #endregion

        #region Generator Methods

        #region Attributes

        /// <summary>
        /// Generates a preview of the selected menu and its associated captured pictures.
        /// </summary>
        /// <param name="resize">Specifies whether to resize the preview image. Default is false.</param>
        internal static void GeneratePreview(bool resize = false)
        {
            // Interlocked gives each call its own number even when several Task.Run calls start at
            // once; this number is compared with _previewVersion before publishing.
            int version = System.Threading.Interlocked.Increment(ref _previewVersion);
            var vm = MainViewModel.Instance;
            // PASSPHOTO gets a new image id with each preview, and GeneratePrintAsync keeps it.
            // Other menus use Guid.Empty here and receive a real id when printing.
            if (vm.Menu.Type == MENU_TYPES.PASSPHOTO)
                vm.OrginalImageID = Guid.NewGuid();
            else
                vm.OrginalImageID = Guid.Empty;
            // ToList takes the current membership of Captureds so the handler does not enumerate
            // the live collection. The photo objects and their flags are still shared.
            ImageProcessRequest request = new()
            {
                SelectedMenu = vm.Menu,
                Captureds = vm.Captureds.ToList(),
                IsPreview = true,
                FilterType = vm.FilterCaptureds.FirstOrDefault(f => f.IsSelected)?.Type ?? FILTER_TYPES.NORMAL,
                ImageId = vm.OrginalImageID,
                IsResize = resize
            };
            // Usually runs on a thread-pool thread, because every caller starts GeneratePreview
            // through Task.Run.
            var response = ProcessImageRequest(request);
            if (response.Success)
            {
                // Built before response.Image is disposed at the end of this branch.
                vm.PreviewPrintImage = new(response.Image);

                // The image is encoded to PNG in memory. OnLoad makes the BitmapImage decode
                // during EndInit, so the stream can be disposed when the method ends. Freeze lets
                // the UI thread use a bitmap made on this worker thread.
                using var ms = new MemoryStream();
                response.Image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;


                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = ms;
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();

                // Invoke blocks until the UI thread has run the check. If a click produced version
                // 5 and a later click version 6, and version 5 finishes last, 5 is not 6 and its
                // image is discarded.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (version == _previewVersion) vm.Preview = bitmapImage;
                });

                // The System.Drawing images are disposed once they have been encoded.
                response.Image?.Dispose();
                response.QR?.Dispose();
            }
            else if (version == _previewVersion)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // A failed preview matters only if it is still the latest. Then the print
                    // button is hidden when this page is current, and the preview is cleared.
                    if (vm.CurrentPage is CapturedPage page) page.BtnPrint.Visibility = Visibility.Collapsed;
                });
                vm.Preview = null;
            }
        }

        /// <summary>
        /// Uses the selected captured pictures to print
        /// </summary>
        /// <param name="resize">Specifies whether to resize the preview image. Default is false.</param>
        internal static async Task<ImageProcessResponse> GeneratePrintAsync(bool resize = false)
        {
            var vm = MainViewModel.Instance;

            // Always create AppData/SelfUI/Print folder if it doesn't exist (prevents FileNotFoundException)
            var appDataPrintPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelfUI", "Print");
            if (!Directory.Exists(appDataPrintPath))
                Directory.CreateDirectory(appDataPrintPath);

            // PASSPHOTO keeps the id from its latest preview; other menus get a fresh one for each
            // print.
            if (vm.Menu.Type != MENU_TYPES.PASSPHOTO)
                vm.OrginalImageID = Guid.NewGuid();
            // Both paths get new GUID file names, so repeated prints never overwrite each other.
            // Only OrginalPrintImagePath goes into the request below.
            vm.OrginalPrintImagePath = Path.Combine(appDataPrintPath, $"{Guid.NewGuid()}.jpg");
            vm.ShiftedPrintImagePath = Path.Combine(appDataPrintPath, $"{Guid.NewGuid()}.jpg");

            // Stays empty for PASSPHOTO, which skips the API call.
            string generatedBarcode = string.Empty;
            if (vm.Menu.Type != MENU_TYPES.PASSPHOTO)
            {
                // Call API async BEFORE drawing the combined image using .ConfigureAwait(false) so the Task.Run thread completes it without returning to UI thread context!
                var fileNameWithoutExt = Path.GetFileNameWithoutExtension(vm.OrginalPrintImagePath);
                // Sends the device name, image id, menu name, output file name without extension,
                // an empty string and the device id. The returned string becomes the request's
                // barcode.
                generatedBarcode = await ApiHandler.AddPrintedLogAsync(
                    vm.Device.DeviceName, 
                    vm.OrginalImageID, 
                    vm.Menu.Name, 
                    fileNameWithoutExt, 
                    "", 
                    vm.Device.Id).ConfigureAwait(false);
            }

            ImageProcessRequest request = new()
            {
                SelectedMenu = vm.Menu,
                Captureds = vm.Captureds.ToList(),
                OutputPath = vm.OrginalPrintImagePath,
                ImageId = vm.OrginalImageID,
                IsPreview = false,
                FilterType = vm.FilterCaptureds.FirstOrDefault(f => f.IsSelected)?.Type ?? FILTER_TYPES.NORMAL,
                IsResize = resize,
                Barcode = generatedBarcode
            };
            // Today's date in the current culture's short format is passed as the request text.
            request.Text = DateTime.Now.ToShortDateString();

            var response = ProcessImageRequest(request);

            if (response.Success)
            {
                // The QR image is optional; PrintQR is set only when the handler returned one.
                if (response.QR != null)
                {
                    using var memoryStream = new MemoryStream();
                    response.QR.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                    memoryStream.Position = 0;

                    var bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = memoryStream;
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                    bitmapImage.Freeze();

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        vm.PrintQR = bitmapImage;
                    });
                }

                // Set only on success, and BtnPrint_Click checks it to decide whether to open
                // PrinterPage.
                vm.OrginalPrintImage = new(response.Image);

                using (var memoryStream = new MemoryStream())
                {
                    response.Image.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                    memoryStream.Position = 0;

                    var bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = memoryStream;
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                    bitmapImage.Freeze();

                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The preview is replaced with the print render without the version check
                        // that GeneratePreview uses.
                        vm.Preview = bitmapImage;
                    });
                }

                response.Image?.Dispose();
                response.QR?.Dispose();

                return response;
            }
            else
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // On failure the print button is hidden and the preview cleared, and the
                    // response is returned so the caller can show its message.
                    if (vm.CurrentPage is CapturedPage page) page.BtnPrint.Visibility = Visibility.Collapsed;
                });
                vm.Preview = null;

                return response;
            }
        }

        /// <summary>
        /// Dispatches the image request to the handler of the selected menu.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private static ImageProcessResponse ProcessImageRequest(ImageProcessRequest request)
        {
            // The handler is chosen from the view model's current menu type rather than from
            // request.SelectedMenu; both refer to vm.Menu in the callers here.
            var menu = MainViewModel.Instance.Menu.Type;

            switch (menu)
            {
                case MENU_TYPES.SELFIBOOM: return ImageHandler.SelfiBoom(request);
                case MENU_TYPES.SELFILOOP: return ImageHandler.SelfiLoop(request);
                case MENU_TYPES.SELFIWAVE: return ImageHandler.SelfiWave(request);
                case MENU_TYPES.SELFIPRIME: return ImageHandler.SelfiPrime(request);
                case MENU_TYPES.SELFIMIX: return ImageHandler.SelfiMix(request);
                case MENU_TYPES.SELFICUTE: return ImageHandler.SelfiCute(request);
                case MENU_TYPES.SELFIROLL: return ImageHandler.SelfiRoll(request);
                case MENU_TYPES.SELFIPOP: return ImageHandler.SelfiPop(request);
                case MENU_TYPES.SELFIMAX: return ImageHandler.SelfiMax(request);
                case MENU_TYPES.SELFIBOX: return ImageHandler.SelfiBox(request);
                case MENU_TYPES.SELFI4CUT: return ImageHandler.Selfi4Cut(request);
                case MENU_TYPES.SELFICARD: return ImageHandler.SelfiCard(request);
                case MENU_TYPES.SELFIRETRO: return ImageHandler.SelfiRetro(request);
                case MENU_TYPES.VINTAGE: return ImageHandler.Vintage(request);
                case MENU_TYPES.SELFILOVE: return ImageHandler.SelfiLove(request);
                case MENU_TYPES.CARIBOU_STYLE: return ImageHandler.CaribouStyle(request);
                case MENU_TYPES.FILMARK: return ImageHandler.Filmark(request);
                // SelfiDream is asynchronous, so its result is waited for on a thread-pool task to
                // keep the wait off the caller's synchronization context.
                case MENU_TYPES.SELFIDREAM: return Task.Run(() => ImageHandler.SelfiDream(request)).GetAwaiter().GetResult();
                case MENU_TYPES.SELFILAB:
                case MENU_TYPES.PASSPHOTO:
                // SELFILAB, PASSPHOTO and any unlisted type fail with no message. The preview is
                // then cleared and the print button hidden.
                default: return new ImageProcessResponse { Success = false };
            }
        }

        /// <summary>
        /// Number of photos each menu needs; a new dictionary is built on every call. Callers treat
        /// a type missing from the map as 6.
        /// </summary>
        private Dictionary<MENU_TYPES, int> GetThreasHolds()
        {
            return new Dictionary<MENU_TYPES, int>
            {
                { MENU_TYPES.SELFIBOOM, 4 },
                { MENU_TYPES.SELFILOOP, 6 },
                { MENU_TYPES.SELFIWAVE, 3 },
                { MENU_TYPES.SELFIPRIME, 4 },
                { MENU_TYPES.SELFIMIX, 9 },
                { MENU_TYPES.SELFICUTE, 5 },
                { MENU_TYPES.SELFIROLL, 3 },
                { MENU_TYPES.SELFI4CUT, 4 },
                { MENU_TYPES.SELFICARD, 2 },
                { MENU_TYPES.SELFIRETRO, 3 },
                { MENU_TYPES.VINTAGE, 4 },
                { MENU_TYPES.SELFILOVE, 4 },
                { MENU_TYPES.PASSPHOTO, 1 },
                { MENU_TYPES.SELFIDREAM, 1 },
                { MENU_TYPES.FILMARK, 3 },
                { MENU_TYPES.CARIBOU_STYLE, 2 },
                { MENU_TYPES.SELFIPOP, 2 },
                { MENU_TYPES.SELFIMAX, 1 },
                { MENU_TYPES.SELFIBOX, 4 }
            };
        }

        /// <summary>
        /// Number of sticker slots per menu. Unlisted types, including PASSPHOTO and SELFILAB, get
        /// 3.
        /// </summary>
        private int GetStickerSlotCount(MENU_TYPES type)
        {
            switch (type)
            {
                case MENU_TYPES.SELFICARD: return 2;
                case MENU_TYPES.SELFIBOOM:
                case MENU_TYPES.SELFIPRIME:
                case MENU_TYPES.SELFI4CUT:
                case MENU_TYPES.VINTAGE:
                case MENU_TYPES.SELFILOVE:
                case MENU_TYPES.SELFIBOX: return 4;
                case MENU_TYPES.CARIBOU_STYLE:
                case MENU_TYPES.SELFIPOP: return 2;
                case MENU_TYPES.FILMARK:
                case MENU_TYPES.SELFILOOP:
                case MENU_TYPES.SELFIWAVE:
                case MENU_TYPES.SELFIROLL:
                case MENU_TYPES.SELFIRETRO:
                case MENU_TYPES.SELFIDREAM: return 3;
                case MENU_TYPES.SELFIMIX: return 9;
                case MENU_TYPES.SELFICUTE: return 5;
                case MENU_TYPES.SELFIMAX: return 1;
                default: return 3;
            }
        }

        /// <summary>
        /// Returns the lowest index from 0 to slotCount - 1 not held by a selected photo, or null
        /// when all are taken. With slots 0 and 2 occupied and slotCount 3, it returns 1; indexes
        /// at or above slotCount are ignored.
        /// </summary>
        private int? FindFirstEmptySlot(int slotCount, IEnumerable<CapturedModel> list)
        {
            var occupiedSlots = new HashSet<int>(list.Where(c => c.IsSelected && c.SlotIndex.HasValue)
                                                      .Select(c => c.SlotIndex!.Value));
            for (int i = 0; i < slotCount; i++)
            {
                if (!occupiedSlots.Contains(i)) return i;
            }
            return null;
        }

        /// <summary>
        /// Same search over stickers: with slotCount 4 and slots 0 to 3 all held it returns null,
        /// which makes SelectSticker_Click replace a sticker.
        /// </summary>
        private int? FindFirstEmptyStickerSlot(int slotCount, IEnumerable<StickerModel> list)
        {
            var occupiedSlots = new HashSet<int>(list.Where(s => s.IsSelected && s.SlotIndex.HasValue)
                                                     .Select(s => s.SlotIndex!.Value));
            for (int i = 0; i < slotCount; i++)
            {
                if (!occupiedSlots.Contains(i)) return i;
            }
            return null;
        }
        #endregion
        #endregion
    }
}
