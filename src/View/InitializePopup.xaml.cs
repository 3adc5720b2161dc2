/*
 * Runs the kiosk's start-up hardware checks in a fixed order and shows each one's progress in a
 * list of steps with a shared progress bar. The constructor builds seven step models and binds
 * them to the list. Window_Loaded then runs each check on a worker thread, and each check pushes
 * interim text through UpdateStepDetail. Each check ends with one CompleteStep call that counts it
 * toward the percentage. The device record loaded in the first check is shared state that every
 * later check reads, so a failed first check shuts the application down, while later failures are
 * only marked and the sequence continues.
 */
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.ViewModel;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SelfUI.View
{
    public partial class InitializePopup : Window
    {
        /// <summary>
        /// Bound as the list's ItemsSource; the order items are added is the order the rows appear.
        /// </summary>
        public ObservableCollection<LoadingStepModel> LoadingSteps { get; set; }

        /// <summary>
        /// Divisor for the progress percentage; it matches the seven steps added in the
        /// constructor, so both must change together.
        /// </summary>
        private readonly int _totalSteps = 7;
        /// <summary>
        /// Incremented once per CompleteStep call; the percentage is derived from it, so calling
        /// CompleteStep twice for one step would overcount.
        /// </summary>
        private int _completedSteps = 0;

        private LoadingStepModel _dbStep;
        private LoadingStepModel _templateStep;
        private LoadingStepModel _validatorStep;
        private LoadingStepModel _posStep;
        private LoadingStepModel _lightStep;
        private LoadingStepModel _printerStep;
        private LoadingStepModel _cameraStep;

        /// <summary>
        /// Builds the step rows before the window is shown. Window_Loaded relies on every step
        /// field being non-null here.
        /// </summary>
        public InitializePopup()
        {
            InitializeComponent();
            // Binding context is the shared view-model singleton, the same object whose Device
            // property the checks fill in later.
            this.DataContext = MainViewModel.Instance;
            LoadingSteps = new ObservableCollection<LoadingStepModel>();
            StepsList.ItemsSource = LoadingSteps;

            // The first step starts with waiting-for-connection text and the rest start with
            // queued text, until their check posts an update.
            _dbStep = new LoadingStepModel { StepName = "Veritabanı Senkronizasyonu", DetailText = "Bağlantı bekleniyor..." };
            _templateStep = new LoadingStepModel { StepName = "Arayüz Şablonlarının Hazırlanması", DetailText = "Kuyruğa alındı..." };
            _printerStep = new LoadingStepModel { StepName = "Yazıcı ve Kağıt Miktarı Kontrolü", DetailText = "Kuyruğa alındı..." };
            _cameraStep = new LoadingStepModel { StepName = "Kamera Modülü Bağlantısı", DetailText = "Kuyruğa alındı..." };
            _validatorStep = new LoadingStepModel { StepName = "Para Okuyucu (Validator) Testi", DetailText = "Kuyruğa alındı..." };
            _lightStep = new LoadingStepModel { StepName = "Kabin Aydınlatma Sistemi", DetailText = "Kuyruğa alındı..." };
            _posStep = new LoadingStepModel { StepName = "POS Terminali Bağlantısı", DetailText = "Kuyruğa alındı..." };

            // Display order: database, templates, printer, camera, validator, lighting, POS, which
            // is also the order Window_Loaded runs them.
            LoadingSteps.Add(_dbStep);
            LoadingSteps.Add(_templateStep);
            LoadingSteps.Add(_printerStep);
            LoadingSteps.Add(_cameraStep);
            LoadingSteps.Add(_validatorStep);
            LoadingSteps.Add(_lightStep);
            LoadingSteps.Add(_posStep);
        }

        /// <summary>
        /// Called from inside Task.Run bodies, so it marshals to the UI thread. Dispatcher.Invoke
        /// is synchronous, so the worker waits until both the row and the status line show the
        /// text.
        /// </summary>
        private void UpdateStepDetail(LoadingStepModel step, string detailText)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                step.DetailText = detailText;
                StatusText.Text = detailText; 
            });
        }

        /// <summary>
        /// Marks one step finished and advances the bar. The count is taken before switching
        /// threads, so the percentage reflects this call even when it runs off the UI thread.
        /// </summary>
        private void CompleteStep(LoadingStepModel step, string finalDetailText, bool isSuccess)
        {
            int completedCount = Interlocked.Increment(ref _completedSteps);
            // Integer truncation: after 1 step 1/7*100 = 14.28 gives 14, after 3 steps 42.85 gives
            // 42, and only the seventh call reaches exactly 100.
            int percentage = (int)(((double)completedCount / _totalSteps) * 100.0);

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Status is set as a plain string, "Success" or "Failed", which the step row
                // presumably styles on.
                step.Status = isSuccess ? "Success" : "Failed";
                step.DetailText = finalDetailText;

                LoadingProgress.Value = percentage;
                // The percent sign is placed before the number, so 42 shows as "%42".
                ProgressText.Text = string.Format("%{0}", percentage);
                StatusText.Text = finalDetailText;
            });
        }

        /// <summary>
        /// Entry point of the whole start-up sequence, run when the window loads. As an async void
        /// handler, each await returns here on the UI thread. Each check's own try/catch turns
        /// errors into a failed step, and the outer catch handles anything else by logging and
        /// shutting down.
        /// </summary>
        [SelfUI.Handlers.LogAspect]private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LogHandler.Log("Sıralı donanım testleri başlatılıyor...", false);
                bool dbSuccess = false;
                // Database step: it refreshes local tables from the server only when internet is
                // reachable, then loads the device record from the local store in either case.
                // With no connection, a previously saved record still lets start-up continue.
                await Task.Run(async () =>
                {
                    try
                    {
                        UpdateStepDetail(_dbStep, "Sunucuya bağlanılıyor...");
                        bool isInternetActive = await ApiHandler.CheckInternetAsync().ConfigureAwait(false);
                        if (isInternetActive)
                        {
                            UpdateStepDetail(_dbStep, "İnternet erişimi sağlandı. Cihaz verileri çekiliyor...");
                            int stationId = LocalDBHandler.GetDeviceId();
                            // Uses the station id read locally to fetch and save this device's
                            // table data as JSON before the record is read back.
                            await LocalDBHandler.SaveTablesDataAsJsonAsync(stationId).ConfigureAwait(false);
                        }
                        MainViewModel.Instance.Device = LocalDBHandler.GetDevice();
                        // Success is defined purely by a device record being present; an exception
                        // earlier in the block leaves it false.
                        if (MainViewModel.Instance.Device != null) dbSuccess = true;
                    }
                    catch (Exception dbEx)
                    {
                        LogHandler.Log($"DB Error: {dbEx.Message}", false);
                    }
                });
                // Safe to read Device.Volume here only because dbSuccess guarantees Device is
                // non-null.
                if (dbSuccess) Utilities.Player.SetVolume(MainViewModel.Instance.Device.Volume);
                if (dbSuccess) CompleteStep(_dbStep, "Veritabanı bağlantısı başarıyla sağlandı.", true);
                else CompleteStep(_dbStep, "Sunucuya ulaşılamadı.", false);

                // Every later step dereferences Device, so without it the app shows a 15-second
                // system-error notice and shuts down instead of continuing.
                if (!dbSuccess)
                {
                    NotificationPopup popup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, "Cihaz bilgileri okunamadı. Lütfen Boot kurulumunu yapın.", 15);
                    popup.ShowDialog(); System.Windows.Application.Current.Shutdown(); return;
                }

                // A short 200 ms pause between steps, repeated before each check, so each
                // completed row is visible before the next begins.
                await Task.Delay(200);
                bool templateSuccess = false;
                // Template step: prepares the device's background and frame assets. A failure is
                // only marked and logged, and the sequence moves on.
                await Task.Run(async () =>
                {
                    try
                    {
                        UpdateStepDetail(_templateStep, "Arka plan ve çerçeve dosyaları işleniyor...");
                        await TemplateHandler.InitializeDeviceAsync(MainViewModel.Instance.Device).ConfigureAwait(false);
                        templateSuccess = true;
                    }
                    catch (Exception templateEx)
                    {
                        LogHandler.Log($"Template Error: {templateEx.Message}", false);
                    }
                });
                if (templateSuccess) CompleteStep(_templateStep, "Şablon dosyaları başarıyla render edildi.", true);
                else CompleteStep(_templateStep, "Şablon dosyaları yüklenirken hata oluştu.", false);

                await Task.Delay(200);
                bool printerSuccess = false;
                // Default message for the case where every attempt fails or an exception is
                // swallowed by the empty catch below.
                string printerInfo = "Fotoğraf yazıcısı bulunamadı.";
                await Task.Run(async () =>
                {
                    try
                    {
                        PrinterModel printer = MainViewModel.Instance.Device.Printer;
                        int paperCount = 0;
                        // Up to three probes, with a 2-second wait after the first and second
                        // failures but none after the third, so an absent printer costs about 4
                        // seconds. Any printer type other than the first enum value checked goes
                        // to the second handler.
                        for (int i = 0; i < 3; i++)
                        {
                            UpdateStepDetail(_printerStep, $"USB portları taranıyor... (Deneme {i + 1}/3)");
                            if (printer.Type == PRINTER_TYPES.KODAK)
                            {
                                var res = Manager.KodakHandlers.KodakHandler.Check();
                                printerSuccess = res.Success;
                                paperCount = res.Count;
                            }
                            else
                            {
                                var res = Manager.DnpHandlers.DnpHandler.Check();
                                printerSuccess = res.Success;
                                paperCount = res.Count;
                            }

                            if (printerSuccess)
                            {
                                printerInfo = $"Fotoğraf Yazıcısı Aktif - Kalan Kağıt: {paperCount} Adet";
                                // Stops retrying on the first successful probe and keeps that
                                // attempt's paper count.
                                break;
                            }
                            if (i < 2) await Task.Delay(2000).ConfigureAwait(false);
                        }

                        if (printerSuccess)
                        {
                            // RemainPaper is written on the UI thread, since the device model is
                            // presumably bound in the UI.
                            Application.Current.Dispatcher.Invoke(() => { MainViewModel.Instance.Device.RemainPaper = paperCount; });
                        }
                    }
                    catch { }
                });
                CompleteStep(_printerStep, printerInfo, printerSuccess);

                await Task.Delay(200);
                // Starts as success so that camera types other than the one probed below count as
                // passed with the default message.
                bool cameraSuccess = true;
                string cameraInfo = "Kamera ayarları yapıldı.";
                await Task.Run(() =>
                {
                    try
                    {
                        DeviceModel device = MainViewModel.Instance.Device;
                        if (device.Camera.Type == CAMERA_TYPES.LOGITECH)
                        {
                            UpdateStepDetail(_cameraStep, "USB üzerinden kamera aranıyor...");
                            // Opens the camera, applies all configured image settings, then
                            // disconnects. This step only configures and verifies the camera; it
                            // does not keep it open for the main page.
                            var camResult = Manager.CameraHandlers.LogitechCameraHandler.Instance.Connect(0, false, device.Camera.LogitechOrientation);
                            cameraSuccess = camResult.Success;

                            if (camResult.Success)
                            {
                                UpdateStepDetail(_cameraStep, "Kamera bulundu. Görüntü ayarları uygulanıyor...");
                                Manager.CameraHandlers.LogitechCameraHandler.Instance.Settings(
                                    device.Camera.LogitechAntiFlickerMode, device.Camera.LogitechAutoFocus, device.Camera.LogitechAutoExposure,
                                    device.Camera.LogitechExposure, device.Camera.LogitechGain, device.Camera.LogitechAutoWhiteBalance,
                                    device.Camera.LogitechWhiteBalanceTemperature, device.Camera.LogitechBrightness, device.Camera.LogitechContrast,
                                    device.Camera.LogitechSaturation, device.Camera.LogitechSharpness);
                                Manager.CameraHandlers.LogitechCameraHandler.Instance.Disconnect();
                                cameraInfo = "Kamera modülü bağlandı ve kalibre edildi.";
                            }
                            else cameraInfo = "Kamera donanımı bulunamadı.";
                        }
                    }
                    catch { cameraSuccess = false; cameraInfo = "Kamera başlatılırken hata oluştu."; }
                });
                CompleteStep(_cameraStep, cameraInfo, cameraSuccess);

                await Task.Delay(200);
                // Defaults to success with a not-used message; the validator is probed only when
                // some menu offers a cash payment.
                bool validatorSuccess = true;
                string validatorInfo = "Bu cihazda nakit okuyucu kullanılmıyor.";
                await Task.Run(() =>
                {
                    try
                    {
                        // Any returns false for an empty Menus collection or menus with no cash
                        // payments, which skips the probe.
                        bool needsValidator = MainViewModel.Instance.Device.Menus.Any(m => m.Payments.Any(p => p.Type == PAYMENT_TYPES.CASH));
                        if (needsValidator)
                        {
                            UpdateStepDetail(_validatorStep, "Seri portlar (COM) taranıyor...");
                            // Init runs before Search on every probe, so the port search always
                            // starts from a freshly initialised handler.
                            Manager.ValidatorHandlers.ValidatorHandler.Init();
                            var validatorResult = Manager.ValidatorHandlers.ValidatorHandler.Search();
                            validatorSuccess = validatorResult.Success;

                            if (validatorResult.Success)
                            {
                                // Prefers the handler's message (firmware or similar info) inside
                                // the parentheses, falling back to a generic connected text when
                                // it is empty.
                                string firmwareOrInfo = !string.IsNullOrEmpty(validatorResult.Message) ? validatorResult.Message : "Bağlantı sağlandı.";
                                validatorInfo = $"Para okuyucu modülü aktif. ({firmwareOrInfo})";
                            }
                            else
                            {
                                validatorInfo = $"Bağlantı başarısız. ({validatorResult.Message})";
                                LogHandler.Log($"Para sayma cihazı hatası: {validatorResult.Message}", true);
                            }
                        }
                    }
                    catch { validatorSuccess = false; validatorInfo = "Port taramasında hata oluştu."; }
                });
                CompleteStep(_validatorStep, validatorInfo, validatorSuccess);

                await Task.Delay(200);
                // Same pattern as the validator: only the one light type is probed, and all others
                // pass with the default message.
                bool lightSuccess = true;
                string lightInfo = "Bu cihazda aydınlatma entegrasyonu yok.";
                await Task.Run(async () =>
                {
                    try
                    {
                        LightModel light = MainViewModel.Instance.Device.Light;
                        if (light.Type == LIGHT_TYPES.ARDUINO)
                        {
                            UpdateStepDetail(_lightStep, "Aydınlatma kontrol modülü aranıyor...");
                            var connectResult = Manager.ArduinoHandlers.ArduinoHandler.Search();
                            lightSuccess = connectResult.Success;

                            if (connectResult.Success)
                            {
                                UpdateStepDetail(_lightStep, "Modül bulundu. Sistem senkronize ediliyor...");
                                // Finding the module is not enough. The hex load must also
                                // succeed, otherwise the step fails with a found-but-not-started
                                // message.
                                var hexResult = Manager.ArduinoHandlers.ArduinoHandler.LoadHex();
                                if (hexResult.Success)
                                {
                                    lightInfo = "Aydınlatma sistemi hazır ve senkronize edildi.";
                                    // A one-second pause after a successful load, before the step
                                    // is reported complete.
                                    await Task.Delay(1000).ConfigureAwait(false);
                                }
                                else { lightSuccess = false; lightInfo = "Modül bulundu ancak sistem başlatılamadı."; }
                            }
                            else lightInfo = "Aydınlatma modülü bağlantı noktasında bulunamadı.";
                        }
                    }
                    catch { lightSuccess = false; lightInfo = "Modül taramasında hata oluştu."; }
                });
                CompleteStep(_lightStep, lightInfo, lightSuccess);

                await Task.Delay(200);
                // POS is probed only when some menu offers a POS payment; otherwise, and for POS
                // types not handled below, the defaults stand.
                bool posSuccess = true;
                string posInfo = "Bu cihazda POS terminali kullanılmıyor.";
                await Task.Run(async () =>
                {
                    try
                    {
                        bool needsPos = MainViewModel.Instance.Device.Menus.Any(m => m.Payments.Any(p => p.Type == PAYMENT_TYPES.POS));
                        if (needsPos)
                        {
                            UpdateStepDetail(_posStep, "Ödeme terminali ağ üzerinden aranıyor...");
                            if (MainViewModel.Instance.Device.PosType == POS_TYPES.HUGIN)
                            {
                                Manager.HuginHandlers.HuginHandler.Init();
                                // Bounds the first POS type's connection attempt to 10 seconds.
                                // Success is then read from IsConnected rather than from the
                                // awaited call itself.
                                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                                await Manager.HuginHandlers.HuginHandler.ConnectAsync(cts.Token).ConfigureAwait(false);
                                posSuccess = Manager.HuginHandlers.HuginHandler.IsConnected;
                                posInfo = posSuccess ? "POS terminaline bağlanıldı." : "POS terminaline ulaşılamadı.";
                            }
                            else if (MainViewModel.Instance.Device.PosType == POS_TYPES.PAVO)
                            {
                                UpdateStepDetail(_posStep, "Ağ üzerinde Pavo POS cihazı aranıyor...");

                                // Second POS type: discover on the network, read device info,
                                // pair, then call the end-of-day operation. Each stage must
                                // succeed for the next to run, and each failure sets its own
                                // message.
                                bool foundPavo = await Manager.PavoHandlers.PavoHandlers.AutoDiscoverPavoDeviceAsync().ConfigureAwait(false);

                                if (foundPavo)
                                {
                                    UpdateStepDetail(_posStep, "POS bulundu, ödeme servislerine bağlanılıyor...");
                                    Manager.PavoHandlers.GetDeviceInfoResponse info = await Manager.PavoHandlers.PavoHandlers.GetDeviceInfoAsync().ConfigureAwait(false);

                                    if (info?.TransactionHandle != null)
                                    {
                                        // The terminal's serial number is stored on the shared
                                        // device record before pairing, so it appears in the
                                        // progress text and in the final message.
                                        MainViewModel.Instance.Device.TerminalNo = info.TransactionHandle.SerialNumber;
                                        UpdateStepDetail(_posStep, $"Terminal bulundu (No: {MainViewModel.Instance.Device.TerminalNo}). Eşleşme yapılıyor...");

                                        Manager.PavoHandlers.PairingResponse pair = await Manager.PavoHandlers.PavoHandlers.PairDeviceAsync().ConfigureAwait(false);

                                        if (pair != null)
                                        {
                                            // End-of-day runs only after a non-null pairing
                                            // response. Its result is not checked, so it cannot
                                            // fail the step except by throwing.
                                            await Manager.PavoHandlers.PavoHandlers.EndOfDayAsync().ConfigureAwait(false);
                                            posInfo = $"POS terminali bağlandı. (No: {MainViewModel.Instance.Device.TerminalNo})";
                                        }
                                        else
                                        {
                                            posSuccess = false;
                                            posInfo = "POS eşleşmesi reddedildi veya başarısız.";
                                        }
                                    }
                                    else
                                    {
                                        posSuccess = false;
                                        posInfo = "POS cihaz bilgisi alınamadı (Bağlantı Hatası).";
                                    }
                                }
                                else
                                {
                                    posSuccess = false;
                                    posInfo = "Ağda Pavo POS cihazı bulunamadı. Lütfen cihazın açık ve aynı ağa bağlı olduğunu kontrol edin.";
                                }
                            }
                        }
                    }
                    catch { posSuccess = false; posInfo = "POS bağlantısı denemesinde hata oluştu."; }
                });
                CompleteStep(_posStep, posInfo, posSuccess);

                // Forces the bar and label to 100% with a final message. The seventh CompleteStep
                // already yields 100, and this also sets the closing status line.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LoadingProgress.Value = 100;
                    ProgressText.Text = "%100";
                    StatusText.Text = "Donanım testleri bitti, sistem başlatılıyor...";
                });

                // A 2-second hold so the finished state is readable before the main page replaces
                // this window. The main page is shown before this window closes.
                await Task.Delay(2000);
                MainPage page = new MainPage();
                page.Show();
                this.Close();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"Program yüklenirken beklenmedik bir hata oluştu: {ex.Message}", true);
                NotificationPopup popup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, "Program yüklenirken beklenmedik bir hata oluştu.", 15);
                popup.ShowDialog(); System.Windows.Application.Current.Shutdown();
            }
        }
    }
}
