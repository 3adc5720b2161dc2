/*
 * Binds the window to the shared MainViewModel, starts on a slider page, keeps the frame's back
 * history empty and opens a modal settings dialog after three quick grid clicks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using SelfUI.Handlers;
using SelfUI.View;
using SelfUI.ViewModel;
namespace SelfUI.View
{
    /// <summary>
    /// Логика взаимодействия для MainPage.xaml
    /// </summary>
    public partial class MainPage : Window
    {
        private int ClickCount { get; set; } = 0;
        /// <summary>
        /// MinValue makes the first click's gap exceed 3000 ms, so counting starts at 1.
        /// </summary>
        private DateTime _lastClickTime = DateTime.MinValue;

        public MainPage()
        {
            InitializeComponent();
            DataContext = MainViewModel.Instance;
            MainViewModel.Instance.CurrentPage = new SliderPage();
        }

        /// <summary>
        /// Frame hiç geri gitmez: gösterilen sayfalar geri geçmişinde tutulmaz.
        /// </summary>
        private void Frame_Navigated(object sender, NavigationEventArgs e)
        {
            var frame = (Frame)sender;
            // RemoveBackEntry returns null once the journal is empty, so this loop clears every
            // entry.
            while (frame.RemoveBackEntry() != null)
            {
            }
        }


        [LogAspect]
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var now = DateTime.Now;
            // Clicks at 0, 1000 and 2500 ms count 1, 2, 3 and open settings; a gap over 3000 ms
            // restarts at 1.
            if ((now - _lastClickTime).TotalMilliseconds > 3000)
            {
                ClickCount = 1; // сбросить если долго не кликали
            }
            else
            {
                ClickCount++;
            }
            _lastClickTime = now;

            if (ClickCount >= 3)
            {
                // Reset before ShowDialog, which blocks until the popup closes.
                ClickCount = 0;
                var popup = new SettingsPopup();
                popup.ShowDialog();

            }

        }
    }
}
