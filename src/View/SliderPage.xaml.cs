/*
 * Shows the device's menus as a slideshow, sliding to the next one every 1.5 seconds, and sends a
 * tapped selection into the capture or purchase flow. On load it picks a starting menu if none is
 * set, then creates and starts two DispatcherTimers: one advances the slide and the other syncs
 * the UI language to the device language every 60 seconds. Unload stops and detaches both timers
 * and clears the init flag, so the next load sets everything up again. A tap on a device without a
 * camera first shows a warning overlay with a 10-second countdown. Confirming it, or tapping on a
 * device with a camera, reaches the static SelectMenu, which sets the required photo count and
 * picks the next page.
 */
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
using SelfUI.Enums;

namespace SelfUI.View
{
    public partial class SliderPage : Page
    {
        /// <summary>
        /// Advances the slideshow. It is created in InitTimers and detached and nulled in
        /// Page_Unloaded.
        /// </summary>
        private DispatcherTimer Timer;
        private DispatcherTimer LanguageTimer;
        /// <summary>
        /// Stops a repeated Loaded from clearing the cache, re-picking the menu and restarting the
        /// timers until Page_Unloaded resets it.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Set when a slide animation starts and cleared when the outgoing slide completes or
        /// fails. While it is true, ticks and new animations are ignored.
        /// </summary>
        private bool _isMenuAnimating = false;
        private DispatcherTimer _warningTimer;
        /// <summary>
        /// Seconds left before the no-camera overlay hides itself. It is reset to 10 on every
        /// StartWarningTimer.
        /// </summary>
        private int _warningCountdown = 10;

        public SliderPage()
        {
            InitializeComponent();
            // The page binds to the shared singleton, so any Menu or CurrentPage change made here
            // is seen by every other user of MainViewModel.Instance.
            DataContext = MainViewModel.Instance;
        }

        [LogAspect]
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // This runs before any setup, so whenever a pending update exists, showing this
                // page ends the process before any timer starts.
                if (App.IsUpdateDownloadedAndPending)
                {
                    LogHandler.Log("Güncelleme kurulumu için cihaz ana ekrandayken uygulama kapatılıyor...");
                    System.Environment.Exit(0);
                    return;
                }

                if (!_isInitialized)
                {
                    _isInitialized = true;

                    MainViewModel.Instance.ClearCache();
                    // Only fills in a menu when none is set or its name is empty. With OtherMenus
                    // [A (no file), B (file), C (file)] it picks B; if no entry has an image on
                    // disk it takes A; if the list is null or empty, Menu stays as it was.
                    if (MainViewModel.Instance.Menu == null || string.IsNullOrEmpty(MainViewModel.Instance.Menu.Name))
                    {
                        // Yüklemesi tamamlanmış ve görüntüsü mevcut olan İLK ürünü bul
                        var loadedMenus = MainViewModel.Instance.Device.OtherMenus?
                            .Where(m => !string.IsNullOrEmpty(m.ImagePath) && System.IO.File.Exists(m.ImagePath))
                            .ToList();

                        if (loadedMenus != null && loadedMenus.Count > 0)
                        {
                            MainViewModel.Instance.Menu = loadedMenus[0];
                        }
                        else if (MainViewModel.Instance.Device.OtherMenus != null && MainViewModel.Instance.Device.OtherMenus.Count > 0)
                        {
                            MainViewModel.Instance.Menu = MainViewModel.Instance.Device.OtherMenus[0];
                        }
                    }



                    // Must run before StartTimers, because StartTimers uses null-conditional calls
                    // and silently starts nothing for a timer that doesn't exist yet.
                    InitTimers();
                    StartTimers();
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"SliderPage_Loaded Error: {ex}");
            }
        }

        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Stopping comes before unsubscribing, so no tick lands on the unloaded page;
                // nulling the fields makes InitTimers build fresh timers on the next load.
                StopTimers();
                // The warning timer is only stopped, not discarded; StartWarningTimer reuses the
                // same instance.
                StopWarningTimer();

                if (Timer != null)
                {
                    Timer.Tick -= Timer_Tick;
                    Timer = null;
                }

                if (LanguageTimer != null)
                {
                    LanguageTimer.Tick -= LanguageTimer_Tick;
                    LanguageTimer = null;
                }

                // Lets the next Loaded run the full setup again.
                _isInitialized = false;
            }
            catch (Exception ex)
            {
                LogHandler.Log($"SliderPage_Unloaded Error: {ex}");
            }
        }
        /// <summary>
        /// Creates only the timers that are missing, so a repeated call never adds a second Tick
        /// subscription.
        /// </summary>
        private void InitTimers()
        {
            if (Timer == null)
            {
                Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                Timer.Tick += Timer_Tick;
            }
            if (LanguageTimer == null)
            {
                LanguageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
                LanguageTimer.Tick += LanguageTimer_Tick;
            }

        }

        private void StartTimers()
        {
            Timer?.Start();
            LanguageTimer?.Start();
        }
        private void StopTimers()
        {
            Timer?.Stop();
            LanguageTimer?.Stop();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (App.IsUpdateDownloadedAndPending)
                {
                    LogHandler.Log("Cihaz boşta beklerken arkada güncelleme indi. Uygulama kapatılıyor...");
                    StopTimers();
                    System.Environment.Exit(0);
                    return;
                }

                // A slide that is still running makes this tick do nothing; the slideshow simply
                // advances on the next tick.
                if (_isMenuAnimating) return;

                // The menu change happens inside the callback so AnimateMenuChange can capture the
                // displayed content both before and after it.
                AnimateMenuChange(() =>
                {
                    // The filter is rebuilt on every tick, so image files that appear on or vanish
                    // from disk affect the rotation from the next tick on.
                    var availableMenus = MainViewModel.Instance.Device.OtherMenus?
                        .Where(m => !string.IsNullOrEmpty(m.ImagePath) && System.IO.File.Exists(m.ImagePath))
                        .ToList();

                    // Returning here only leaves Menu unchanged; AnimateMenuChange still plays its
                    // slide, with the same content as both old and new.
                    if (availableMenus == null || availableMenus.Count == 0) return;

                    var currentMenu = MainViewModel.Instance.Menu;
                    
                    // Eğer sadece 1 tane ürün varsa değişimi gerçekleştirme
                    if (availableMenus.Count == 1 && availableMenus.Contains(currentMenu))
                    {
                        return;
                    }

                    // A current menu missing from the list falls back to index 0, so rotation
                    // resumes at index 1. With one available menu that isn't current, (0 + 1) % 1
                    // = 0 switches to it.
                    int currentIndex = availableMenus.IndexOf(currentMenu);
                    if (currentIndex == -1) currentIndex = 0;

                    // Wraps around: with 3 menus, index 2 gives (2 + 1) % 3 = 0.
                    int nextIndex = (currentIndex + 1) % availableMenus.Count;
                    MainViewModel.Instance.Menu = availableMenus[nextIndex];
                });
            }
            catch (Exception ex)
            {
                LogHandler.Log($"Timer_Tick Error: {ex}");
            }
        }

        private void LanguageTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Assigns only when the codes differ. A null Language or Device throws, and the
                // catch below logs it.
                if (LanguageViewModel.Instance.CurrentLanguage != MainViewModel.Instance.Device.Language.LanguageCode)
                {
                    LanguageViewModel.Instance.CurrentLanguage = MainViewModel.Instance.Device.Language.LanguageCode;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"LanguageTimer Error: {ex}");
            }
        }

        [LogAspect]
        private void SelectMenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The sound plays before the camera check, so the tap gives feedback even when the
                // warning appears instead.
                Player.Play(SOUND_TYPES.CLICK);
                var viewModel = MainViewModel.Instance;
                
                // No Camera Uyarısı Ekranı
                if (viewModel.Device != null && viewModel.Device.Camera.Type == CAMERA_TYPES.NONE)
                {
                    StartWarningTimer();
                    NoCameraWarningOverlay.Visibility = Visibility.Visible;
                    return;
                }
                
                ProceedWithSelection();

            }
            catch (Exception ex)
            {
                LogHandler.Log($"SelectMenu_Click Error: {ex}");
            }
        }

        /// <summary>
        /// Restarts the count at 10 on every call and creates the timer once, so repeated warnings
        /// don't stack Tick handlers.
        /// </summary>
        private void StartWarningTimer()
        {
            _warningCountdown = 10;
            WarningCountdownText.Text = _warningCountdown.ToString();
            
            if (_warningTimer == null)
            {
                _warningTimer = new DispatcherTimer();
                _warningTimer.Interval = TimeSpan.FromSeconds(1);
                _warningTimer.Tick += WarningTimer_Tick;
            }
            
            _warningTimer.Start();
        }

        private void WarningTimer_Tick(object sender, EventArgs e)
        {
            // After 10 ticks, about 10 seconds, the count reaches 0 and the overlay hides without
            // proceeding, so a timeout acts like Cancel.
            _warningCountdown--;
            WarningCountdownText.Text = _warningCountdown.ToString();
            
            if (_warningCountdown <= 0)
            {
                StopWarningTimer();
                NoCameraWarningOverlay.Visibility = Visibility.Collapsed; // İşlem bitti gizle
            }
        }

        private void StopWarningTimer()
        {
            if (_warningTimer != null)
            {
                _warningTimer.Stop();
            }
        }

        /// <summary>
        /// Continues even though there is no camera; for a bypassed menu, SelectMenu then routes to
        /// PhoneUploadPage.
        /// </summary>
        private void BtnConfirmWarning_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            StopWarningTimer();
            NoCameraWarningOverlay.Visibility = Visibility.Collapsed;
            
            ProceedWithSelection();
        }

        private void BtnCancelWarning_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            StopWarningTimer();
            NoCameraWarningOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Chooses from Device.Menus rather than the slide currently shown. Exactly one entry is
        /// selected directly; any other count passes null, which leads to CollectionPage.
        /// </summary>
        private void ProceedWithSelection()
        {
            var viewModel = MainViewModel.Instance;
            bool isSingleMenu = viewModel.Device != null && viewModel.Device.Menus != null && viewModel.Device.Menus.Count == 1;
            SelectMenu(isSingleMenu ? viewModel.Device.Menus.First() : null);
        }

        /// <summary>
        /// Seçilen menüyle akışı başlatır (MenuPage de kullanır); menü yoksa koleksiyon sayfasına gider.
        /// </summary>
        public static void SelectMenu(MenuModel menu)
        {
            try
            {
                var viewModel = MainViewModel.Instance;
                if (menu != null)
                {
                    viewModel.Menu = menu;

                    var thresholds = GetThreasHolds();
                    // A type that isn't in the table gets 9. For example, SELFICARD gets 2.
                    viewModel.RequiredPhotoCount = thresholds.TryGetValue(viewModel.Menu.Type, out var required) ? required : 9;

                    bool shouldBypass = false;
                    // A price of at most 1 skips AcceptMenuPage: 0 or 1 bypasses, while 1.01 does
                    // not.
                    if (viewModel.Menu.TotalPrice <= 1)
                        shouldBypass = true;

                    // PASSPHOTO never bypasses; whatever its price, it goes to
                    // BiometricDestinationPage.
                    if (shouldBypass && viewModel.Menu.Type != MENU_TYPES.PASSPHOTO)
                    {
                        // The usage writes run on a thread-pool task that isn't awaited, so the
                        // page switches at once and errors inside the task never reach the catch
                        // below.
                        System.Threading.Tasks.Task.Run(() => 
                        {
                            LocalDBHandler.AddMenuUsage(viewModel.Device.Id, viewModel.Menu.Name);
                            if (viewModel.Destination != null)
                                LocalDBHandler.AddCountryUsage(viewModel.Device.Id, viewModel.Destination.CountryCode);
                        });

                        // Without a camera the photos come from a phone upload; otherwise the
                        // camera page opens.
                        if (viewModel.Device.Camera.Type == CAMERA_TYPES.NONE)
                            viewModel.CurrentPage = new PhoneUploadPage();
                        else
                            viewModel.CurrentPage = new CameraPage();
                    }
                    else if (viewModel.Menu.Type == MENU_TYPES.PASSPHOTO)
                    {
                        viewModel.CurrentPage = new BiometricDestinationPage();
                    }
                    else
                    {
                        viewModel.CurrentPage = new AcceptMenuPage();
                    }
                }
                else
                {
                    // A null menu means no single menu could be chosen, so the user picks from the
                    // collection.
                    viewModel.CurrentPage = new CollectionPage();
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"ProceedWithSelection Error: {ex}");
            }
        }

        [LogAspect]
        private void HelpButton_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                var popup = new HelpPopup("Destek için lütfen iletişime geçiniz", 10);
                // ShowDialog returns only after the popup has closed.
                popup.ShowDialog();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"HelpButton_Click Error: {ex}");
            }
        }

        [LogAspect]
        private void AgreementsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                var popup = new AgreementsPopup();
                popup.ShowDialog();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"AgreementsButton_Click Error: {ex}");
            }
        }

        private void SlideImage_Click(object sender, MouseButtonEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            // Passes null as the event args; SelectMenu_Click never reads them. Marking the event
            // handled stops it from bubbling to parent elements.
            SelectMenu_Click(sender, null);
            e.Handled = true;
        }
        private void AnimateMenuChange(Action changeMenuAction, bool forward = true)
        {
            try
            {
                // A call that arrives mid-animation is dropped entirely, including its
                // changeMenuAction.
                if (_isMenuAnimating) return;
                _isMenuAnimating = true;

                // 1. ESKİ İÇERİĞİ YAKALA (Değişimden hemen önce)
                object oldContent = MenuContentControl.Content;
                // The new content is read right after the action, so the slide shows whatever the
                // control holds at that moment.
                changeMenuAction?.Invoke();
                object newContent = MenuContentControl.Content;

                // 2. GEÇİCİ İÇERİKLERİ OLUŞTUR
                var oldPresenter = new ContentPresenter
                {
                    Content = oldContent,
                    ContentTemplate = MenuContentControl.ContentTemplate
                };

                // Both copies use the control's own template, so they render like the real control
                // while they slide.
                var newPresenter = new ContentPresenter
                {
                    Content = newContent,
                    ContentTemplate = MenuContentControl.ContentTemplate
                };

                // 3. TRANSFORMS
                var oldTransform = new System.Windows.Media.TranslateTransform();
                var newTransform = new System.Windows.Media.TranslateTransform();

                oldPresenter.RenderTransform = oldTransform;
                newPresenter.RenderTransform = newTransform;

                // Container genişliği
                double width = BackgroundContainer.ActualWidth;
                // ActualWidth is 0 before layout has run; 800 is then used for the offsets.
                if (width == 0) width = 800; // Fallback

                // Yeni eleman başlangıcı (Sağdan veya Soldan, yarım kalmış halde)
                newTransform.X = forward ? width * 0.8 : -width * 0.8;

                // 4. ANIMASYONLAR
                var duration = TimeSpan.FromMilliseconds(700);

                // Eski eleman: Normal -> Hedef (Sola dış / Sağa dış)
                var oldSlideOut = new System.Windows.Media.Animation.DoubleAnimation
                {
                    To = forward ? -width : width,
                    Duration = duration,
                    EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
                };

                // Yeni eleman: Offset değerinden -> 0 (Ortaya)
                var newSlideIn = new System.Windows.Media.Animation.DoubleAnimation
                {
                    To = 0,
                    Duration = duration,
                    EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                };

                // 5. TEMİZLİK VE EKLEME
                BackgroundContainer.Children.Add(oldPresenter);
                // Adding the new copy after the old one draws it on top where they overlap.
                BackgroundContainer.Children.Add(newPresenter);

                // Animasyon bitince temizlik yap
                oldSlideOut.Completed += (s, args) =>
                {
                    // Cleanup waits only for the outgoing animation, which is enough because both
                    // share one duration. Clearing the flag here lets the next tick animate.
                    BackgroundContainer.Children.Remove(oldPresenter);
                    BackgroundContainer.Children.Remove(newPresenter);
                    _isMenuAnimating = false;
                };

                // 6. BAŞLAT
                oldTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, oldSlideOut);
                newTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, newSlideIn);
            }
            catch (Exception ex)
            {
                LogHandler.Log($"AnimateMenuChange Error: {ex}");
                // Clearing the flag here keeps one failed animation from blocking every later
                // tick.
                _isMenuAnimating = false;
            }
        }

        /// <summary>
        /// Builds a new dictionary on each call. Any type not listed falls back to 9 in SelectMenu.
        /// </summary>
        private static Dictionary<MENU_TYPES, int> GetThreasHolds() => new Dictionary<MENU_TYPES, int>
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
}
