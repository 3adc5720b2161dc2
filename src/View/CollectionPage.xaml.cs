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
        private DispatcherTimer Timer { get; set; }
        private int _remainingSeconds = 60;
        private bool _isTimeoutPromptActive = false;
        private int _finalSeconds = 10;

        public CollectionPage()
        {
            InitializeComponent();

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
            e.Handled = true;
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            ResetTimer();
        }

        [LogAspect]
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            StartTimer();
        }

        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
        }

        #region Timer Logic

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
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        private void ResetTimer()
        {
            if (Timer != null)
            {
                Timer.Stop();
                _remainingSeconds = 60;
                if (CountdownText != null) CountdownText.Text = _remainingSeconds.ToString();
                _isTimeoutPromptActive = false;
                if (TimeoutOverlay != null) TimeoutOverlay.Visibility = Visibility.Collapsed;
                Timer.Start();
            }
        }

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
                    StopTimer();
                    MainViewModel.Instance.CurrentPage = new SliderPage();
                }
            }
        }

        [LogAspect]
        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            ResetTimer();
        }

        #endregion

        [LogAspect]
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                StopTimer();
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
                if (sender is Button btn && btn.DataContext is CollectionModel collection)
                {
                    Player.Play(SOUND_TYPES.CLICK);
                    StopTimer();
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
