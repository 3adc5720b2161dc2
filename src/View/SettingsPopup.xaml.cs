/*
 * Drives a maintenance popup. A numeric keypad builds a code in the password box, and the
 * settings, exit and update buttons act only when that code equals the configured maintenance
 * value; otherwise they just close the popup. A 15-second DispatcherTimer is created on load and
 * torn down on unload. It closes the popup unless it is restarted by keypad, delete or update
 * presses. On load a tech-support QR image is built from the current device's Id. The update
 * button configures AutoUpdater for a forced, synchronous check and subscribes a handler that
 * downloads the update and ends the process on success.
 */
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Threading;
using SelfUI.Enums;
using AutoUpdaterDotNET;

namespace SelfUI.View
{
    public partial class SettingsPopup : Base.BasePopup
    {
        /// <summary>
        /// Null before Window_Loaded and after Window_Unloaded, so every use is null-checked.
        /// </summary>
        private DispatcherTimer Timer { get; set; }

        // Bakım şifresi, App.config "MaintenancePassword" ayarından okunur
        private static readonly string MaintenancePassword = ConfigurationManager.AppSettings["MaintenancePassword"];

        public SettingsPopup()
        {
            InitializeComponent();
            // XAML bindings resolve against the popup itself.
            DataContext = this;
        }

        [LogAspect] // IMethodDecorator: Log çıkış ve giriş işlemlerinin handle edildiği yer
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The guard keeps a repeated Loaded from creating a second timer and a second Tick
            // subscription.
            if (Timer == null)
            {
                Timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(15) // 15 saniye inactivty kalırsa pop-up kapanıyor
                };
                Timer.Tick += Timer_Tick;
                Timer.Start();
            }

            try
            {
                // With no device, no QR is shown. A failure while generating it is only logged, so
                // the popup still opens.
                if (MainViewModel.Instance.Device != null)
                {
                    string link = MainViewModel.Instance.Device.Id.ToString();
                    TechSupportQR.Source = ImageHandler.GenerateTechSupportQR(link);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"Tech Support QR oluşturulurken hata: {ex.Message}");
            }
        }

        [LogAspect] // IMethodDecorator: Log çıkış ve giriş işlemlerinin handle edildiği yer
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // Nulling the timer after unsubscribing lets a later Loaded build a fresh one.
            if (Timer != null)
            {
                Timer.Stop();
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }

            // Drops the handler that BtnUpdate_Click may have added; removing a handler that was
            // never added does nothing.
            AutoUpdater.CheckForUpdateEvent -= AutoUpdaterOnCheckForUpdateEvent;
        }

        [LogAspect] // IMethodDecorator: Log çıkış ve giriş işlemlerinin handle edildiği yer
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Stopping first keeps the timer from ticking again while the window closes.
            if (Timer != null)
                Timer.Stop();
            Close();
        }

        /// <summary>
        /// Stop then Start restarts the full interval. For example, a key press at 12 s pushes the
        /// auto-close to 27 s from opening.
        /// </summary>
        private void ResetTimer()
        {
            if (Timer != null)
            {
                Timer.Stop();
                Timer.Start();
            }
        }

        #region Numeric Keys

        [LogAspect] // IMethodDecorator: Log çıkış ve giriş işlemlerinin handle edildiği yer
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                if (Timer != null) Timer.Stop();
                Close();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"SettingsPopup Close_Click Error: {ex.Message}");
            }
        }

        [LogAspect] // IMethodDecorator: Log çıkış ve giriş işlemlerinin handle edildiği yer
        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            // A wrong or empty code closes silently. The right one stops the timer so it cannot
            // also fire Close, then switches the main page to SliderPage.
            if (password.Password != MaintenancePassword)
            {
                Close();
            }
            else
            {
                if (Timer != null) Timer.Stop();

                MainViewModel.Instance.CurrentPage = new SliderPage();
                Close();
            }
        }

        [LogAspect] // IMethodDecorator: Log çıkış ve giriş işlemlerinin handle edildiği yer
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            ResetTimer();
            // Without this check, Remove would get index -1 on an empty code and throw.
            if (password.Password.Length > 0)
                password.Password = password.Password.Remove(password.Password.Length - 1);
        }

        [LogAspect] // IMethodDecorator: Log çıkış ve giriş işlemlerinin handle edildiği yer
        private void NumberButton_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            ResetTimer();
            var button = sender as System.Windows.Controls.Button;
            // The appended text is the button's Content, so each keypad button's content must be
            // the character it types. A sender that is not a Button is ignored.
            if (button != null)
                password.Password += button.Content.ToString();
        }
        #endregion

        [LogAspect] // IMethodDecorator: Log çıkış ve giriş işlemlerinin handle edildiği yer
        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            if (password.Password != MaintenancePassword)
            {
                Close();
            }
            else
                Environment.Exit(0);
        }

        [LogAspect] // IMethodDecorator: Log çıkış ve giriş işlemlerinin handle edildiği yer
        private void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            ResetTimer(); // Pop-up açık kalsın, otomatik kapanmasın
            try
            { 
                if (password.Password != MaintenancePassword)
                {
                    Close();
                    return;
                }

                // With Synchronous, Mandatory and ForcedDownload set, a found update is downloaded
                // without offering the user a choice.
                AutoUpdater.Synchronous = true;
                AutoUpdater.Mandatory = true; // Eğer manuel kontrol sonrasında güncelleme başladıysa uygulamanın kapanması kesin olsun.
                AutoUpdater.UpdateMode = Mode.ForcedDownload;
                AutoUpdater.ReportErrors = false;
                AutoUpdater.RunUpdateAsAdmin = true;
                AutoUpdater.OpenDownloadPage = true;
                // Removing before adding leaves exactly one subscription, however many times the
                // button is pressed.
                AutoUpdater.CheckForUpdateEvent -= AutoUpdaterOnCheckForUpdateEvent;
                AutoUpdater.CheckForUpdateEvent += AutoUpdaterOnCheckForUpdateEvent;
                AutoUpdater.Start("https://updates.example/SelfUI/version.xml", null);
            }
            catch (Exception ex)
            {
                LogHandler.Log($"Exception during manual update check: {ex.Message}");
            }
        }

        /// <summary>
        /// This handler is what downloads the update. Only a successful download exits the process;
        /// when there is no update or an error, it only logs and the popup stays open.
        /// </summary>
        private void AutoUpdaterOnCheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            if (args.Error == null)
            {
                if (args.IsUpdateAvailable)
                {
                    LogHandler.Log($"Manual Update: New Version: {args.CurrentVersion} - Current Version: {args.InstalledVersion}");
                    if (AutoUpdater.DownloadUpdate(args))
                    {
                        LogHandler.Log("Manual update downloaded successfully.");
                        Environment.Exit(0);
                    }
                }
                else
                {
                    LogHandler.Log("No update available on manual check.");
                }
            }
            else
            {
                LogHandler.Log("Manual update check error: " + args.Error.Message);
            }
        }
    }
}
