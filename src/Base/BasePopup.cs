/*
 * Sets the shared kiosk window style in the constructor, before derived popups call
 * InitializeComponent. When a loaded main window exists, the popup is owned by it and centered on
 * it; otherwise it is centered on the screen.
 */
using System.Windows;

namespace SelfUI.Base
{
    /// <summary>
    /// Kiosk açılır pencerelerinin temeli: çerçevesiz, en üstte, ekranın ortasında, ShowDialog ile gösterilir.
    /// </summary>
    public class BasePopup : Window
    {
        public BasePopup()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // WPF makes the first window created the MainWindow, which can be this popup itself.
            // Setting Owner to a window that has not been shown throws, hence the IsLoaded check.
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this && Application.Current.MainWindow.IsLoaded)
            {
                Owner = Application.Current.MainWindow;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }
    }
}
