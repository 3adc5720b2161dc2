/*
 * Shows one card per collection, built by grouping the device's OtherMenus. Picking a card opens
 * MenuPage with that collection's menus. Back, or sixty seconds without a touch, returns to a new
 * SliderPage. The idle timer runs between Loaded and Unloaded, restarts on every press, and is
 * stopped before any navigation.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.ViewModel;

namespace SelfUI.View
{
    /// <summary>
    /// Ana sayfa menülerinin koleksiyonları: her koleksiyon için bir kart, seçilen koleksiyonun menüleri MenuPage'de açılır.
    /// </summary>
    public partial class CollectionPage : Page
    {
        private readonly DispatcherTimer _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };

        public CollectionPage()
        {
            InitializeComponent();
            // Subscribed once in the constructor; Loaded and Unloaded only start and stop the
            // timer.
            _idleTimer.Tick += IdleTimer_Tick;

            // GroupBy keeps the order in which collections first appear, and the order of menus
            // within each. Each card's image is the first menu's ImagePath. Menus with a null
            // Collection form one group with a null Name, and an empty OtherMenus gives an empty
            // list.
            CollectionList.ItemsSource = MainViewModel.Instance.Device.OtherMenus
                .GroupBy(m => m.Collection)
                .Select(g => new CollectionModel
                {
                    Name = g.Key,
                    ProductPath = g.First().ImagePath,
                    Menus = g.ToList()
                })
                .ToList();
        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the event handled stops the whole window from bouncing when a touch pan
            // reaches the end of a scroll area.
            e.Handled = true;
        }

        /// <summary>
        /// The preview event runs even when a child button handles the press, so every touch counts
        /// as activity. Stop followed by Start restarts the full sixty seconds.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            _idleTimer.Stop();
            _idleTimer.Start();
        }

        [LogAspect]
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _idleTimer.Start();
        }

        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _idleTimer.Stop();
        }

        private void IdleTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first keeps the timer from firing again while the page is being replaced.
            _idleTimer.Stop();
            MainViewModel.Instance.CurrentPage = new SliderPage();
        }

        [LogAspect]
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                _idleTimer.Stop();
                MainViewModel.Instance.CurrentPage = new SliderPage();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"CollectionPage Back Error: {ex.Message}");
            }
        }

        [LogAspect]
        private void CollectionCard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only a Button whose DataContext is a CollectionModel, meaning a card from the
                // list, triggers navigation; any other sender is ignored.
                if (sender is Button btn && btn.DataContext is CollectionModel collection)
                {
                    Player.Play(SOUND_TYPES.CLICK);
                    _idleTimer.Stop();
                    MainViewModel.Instance.CurrentPage = new MenuPage(collection.Menus);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"CollectionCard_Click Error: {ex.Message}");
            }
        }
    }
}
