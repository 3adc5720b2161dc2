using System;
using System.Windows;
using System.Windows.Threading;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.View;

namespace SelfUI
{
    /// <summary>
    /// Uygulamanın başlangıcı: cihaz verisi yoksa kurulum (BootPopup), varsa donanım testleri (InitializePopup).
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// İndirilmiş ve kurulmayı bekleyen bir güncelleme varsa true; SliderPage boşta iken uygulamayı yeniden başlatır.
        /// </summary>
        public static bool IsUpdateDownloadedAndPending { get; set; }

        private DispatcherTimer _syncTimer;

        [LogAspect]
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            HelperHandler.AutoBoot();
            Taskbar.Hide();
            KioskNetworkMonitor.InitializeAndStart();

            if (!LocalDBHandler.IsDeviceJsonExists())
            {
                new BootPopup().Show();
                return;
            }

            LocalDBHandler.AddBoot(LocalDBHandler.GetDeviceId(), "APP_START");
            new InitializePopup().Show();

            _syncTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            _syncTimer.Tick += async (s, args) => await LocalDBHandler.SyncDatabaseAsync();
            _syncTimer.Start();
            await LocalDBHandler.SyncDatabaseAsync();
        }

        [LogAspect]
        protected override void OnExit(ExitEventArgs e)
        {
            _syncTimer?.Stop();
            KioskNetworkMonitor.StopMonitoring();
            Taskbar.Show();
            base.OnExit(e);
        }
    }
}
