/*
 * Starts the kiosk and keeps it running. It first hooks process-exit cleanup, sets up auto-boot,
 * hides the taskbar and starts network monitoring. If no device data exists yet, it shows only the
 * setup popup. Otherwise it logs the boot and shows the hardware-test popup. It then schedules a
 * database sync every five minutes and an update check every hour, and runs one of each at once. A
 * finished download is reported through IsUpdateDownloadedAndPending, which other pages read to
 * decide when to restart.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using AutoUpdaterDotNET;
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

        /// <summary>
        /// Created only on the path where device data exists, so it stays null during first-run
        /// setup.
        /// </summary>
        private DispatcherTimer _syncTimer;

        private DispatcherTimer _updateTimer;

        [LogAspect]
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Registered before the setup branch can return early, so the taskbar is restored on
            // exit even on first run.
            AppDomain.CurrentDomain.ProcessExit += App_ProcessExit;
            HelperHandler.AutoBoot();
            Taskbar.Hide();
            KioskNetworkMonitor.InitializeAndStart();

            // With no device data, the return skips both timers and the initial sync, so this
            // process schedules no sync or update check.
            if (!LocalDBHandler.IsDeviceJsonExists())
            {
                new BootPopup().Show();
                return;
            }

            LocalDBHandler.AddBoot(LocalDBHandler.GetDeviceId(), "APP_START");
            new InitializePopup().Show();

            _syncTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            // DispatcherTimer keeps ticking regardless of the previous tick, so a new sync can
            // start while an earlier one is still awaiting.
            _syncTimer.Tick += async (s, args) => await LocalDBHandler.SyncDatabaseAsync();
            _syncTimer.Start();

            _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
            _updateTimer.Tick += (s, args) => CheckForUpdate();
            _updateTimer.Start();
            // Called directly because the first hourly tick would otherwise come only an hour
            // after startup.
            CheckForUpdate();

            // Awaited last, after the timers are running, so startup does not wait five minutes
            // for the first sync.
            await LocalDBHandler.SyncDatabaseAsync();
        }

        /// <summary>
        /// Arka planda güncelleme denetimi başlatır; sonucu yalnızca App'in kendi olay işleyicisi alır.
        /// </summary>
        [LogAspect]
        private void CheckForUpdate()
        {
            try
            {
                AutoUpdater.Synchronous = false;
                // Removing before adding leaves at most one subscription, so repeated hourly
                // checks never stack handlers or process one result twice.
                AutoUpdater.CheckForUpdateEvent -= AutoUpdaterOnCheckForUpdateEvent;
                AutoUpdater.CheckForUpdateEvent += AutoUpdaterOnCheckForUpdateEvent;
                AutoUpdater.Start("https://updates.example/SelfUI/version.xml", null);
            }
            catch (Exception ex)
            {
                LogHandler.Log($"Exception during background update check: {ex.Message}");
            }
        }

        private void AutoUpdaterOnCheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            // The handler detaches itself on its first call; later checks are handled only because
            // CheckForUpdate subscribes it again.
            AutoUpdater.CheckForUpdateEvent -= AutoUpdaterOnCheckForUpdateEvent;
            if (args.Error != null)
            {
                LogHandler.Log("Background update check error: " + args.Error.Message);
                return;
            }

            if (args.IsUpdateAvailable)
            {
                LogHandler.Log($"Background Update: New Version: {args.CurrentVersion} - Current Version: {args.InstalledVersion}");
                // The pending flag is set only when the download succeeds; on failure it stays
                // false and the next hourly check tries again.
                if (AutoUpdater.DownloadUpdate(args))
                {
                    LogHandler.Log("Background update downloaded; waiting for the idle home screen.");
                    IsUpdateDownloadedAndPending = true;
                }
            }
        }

        /// <summary>
        /// Her çıkışta (Shutdown ya da Environment.Exit) bir kez: ağ kullanımını kaydeder ve görev çubuğunu geri getirir.
        /// </summary>
        [LogAspect]
        private void App_ProcessExit(object sender, EventArgs e)
        {
            KioskNetworkMonitor.StopMonitoring();
            Taskbar.Show();
        }
    }
}
