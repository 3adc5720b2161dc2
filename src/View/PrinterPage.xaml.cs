/*
 * Runs the kiosk's after-capture sales page. On load it prints and uploads the customer's photo in
 * the background, then offers extra prints: a SelfiMix collage or a duplicate copy when enough
 * shots exist, otherwise a single extra-copy offer. An accepted offer sets a target amount that
 * drives a POS (Pavo or Hugin) or cash-validator payment, and hardware results arrive through
 * events that are marshalled to the UI thread. ChangeState's step number picks the visible panel
 * and countdown, the _isProcessingPayment flag blocks double taps, and cancelling _paymentCts
 * marks a payment attempt as over.
 */
using Manager.DnpHandlers;
using Manager.HuginHandlers;
using Manager.KodakHandlers;
using Manager.PavoHandlers;
using Manager.ValidatorHandlers;
using QRCoder;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;

namespace SelfUI.View
{
    /// <summary>
    /// PrinterPage.xaml için etkileşim mantığı
    /// </summary>
    public partial class PrinterPage : Page
    {
        #region Değişkenler
        /// <summary>
        /// The single countdown for the current panel. StartTimer replaces it and StopTimer sets it
        /// back to null, so ResetTimer does nothing while no countdown is running.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Seconds left on the countdown. Timer_Tick acts once this reaches zero.
        /// </summary>
        private int _remainingSeconds;
        /// <summary>
        /// A new source is created for each payment attempt. Cancelling it makes PrinterOnStacked
        /// ignore further notes and stops the POS flow from reporting a failure.
        /// </summary>
        private System.Threading.CancellationTokenSource _paymentCts;
        /// <summary>
        /// Chooses between the POS and cash processing panels in ChangeState, and which device
        /// CancelActiveHardwareAsync shuts down.
        /// </summary>
        private PAYMENT_TYPES _currentPaymentType;

        // Mini Kampanya Sepet Değişkenleri
        private MenuModel _selfiMixMenu;
        /// <summary>
        /// Non-null only after the collage has been rendered and saved. Several places use it to
        /// decide whether "back" means the dual-offer panel (0) or the single-offer panel (1). It
        /// also carries the collage's OutputPath for PrintMix.
        /// </summary>
        private ImageProcessRequest _mixPrintRequest;
        /// <summary>
        /// The offer the user tapped but has not yet confirmed on the overlay.
        /// BtnConfirmAccept_Click reads it to set the price.
        /// </summary>
        private PendingOffer _pendingOffer = PendingOffer.None;

        // Sepet Optimizasyonu ve Çift Tetiklenme (Race Condition) Engeli
        private bool _isProcessingPayment = false;
        /// <summary>
        /// Cash inserted so far in this attempt. It is compared against _targetPaymentAmount in
        /// PrinterOnStacked.
        /// </summary>
        private double _paidAmount = 0;
        /// <summary>
        /// Cash still owed, clamped at zero. For example, a target of 100 with 50 then 100 inserted
        /// gives 50, then 0 instead of -50.
        /// </summary>
        private double _remainAmount = 0;
        /// <summary>
        /// Price of the accepted offer, fixed at confirmation. It is both the POS charge and the
        /// cash target.
        /// </summary>
        private int _targetPaymentAmount = 0;

        // İşin gidişatı: Mix mi kabul edildi, yoksa normal (2. Kopya vs) mi?
        private bool _isMixOfferAccepted = false;

        /// <summary>
        /// Which confirmation is open. DualMix is priced from the SelfiMix menu, and every other
        /// value is priced from the current menu's UpsellTotalPrice.
        /// </summary>
        private enum PendingOffer { None, DualMix, DualDuplicate, Single }

        // POS eşzamanlılık kilidi (Event birikmesini engeller)
        private static readonly SemaphoreSlim PosLock = new SemaphoreSlim(1, 1);
        #endregion

        /// <summary>
        /// The bindings read the shared MainViewModel singleton rather than a per-page model.
        /// </summary>
        public PrinterPage()
        {
            InitializeComponent();
            this.DataContext = MainViewModel.Instance;
        }

        #region Lifecycle & Events
        /// <summary>
        /// Resets the per-visit state, subscribes to payment device events, starts printing in the
        /// background and decides which offer panel to show. The loading panel (-1) stays up while
        /// the SelfiMix collage is rendered.
        /// </summary>
        [LogAspect]
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            ChangeState(-1);

            GridConfirmationOverlay.Visibility = Visibility.Collapsed;

            // The page may be shown again, so every flag from a previous sale is cleared here.
            _pendingOffer = PendingOffer.None;
            _isProcessingPayment = false;
            _isMixOfferAccepted = false;
            _targetPaymentAmount = 0;
            ImgMainPreview.Source = MainViewModel.Instance.Preview;

            // The extra-copy offer always starts at one copy. PrintExtraCopies later reads this
            // count.
            if (MainViewModel.Instance.Menu != null)
                MainViewModel.Instance.Menu.UpsellPrintCount = 1;

            var device = MainViewModel.Instance.Device;

            // Subscribes to the validator only if some menu on the device accepts cash, and to
            // Hugin only if some menu accepts POS and the device uses Hugin. Pavo results are
            // awaited directly, so Pavo needs no event.
            if (device.Menus.Any(m => m.Payments.Any(p => p.Type == PAYMENT_TYPES.CASH)))
            {
                // Önce eski abone varsa temizle (sayfa tekrar açılırsa çift eklenmesin)
                ValidatorHandler.Validator.Stacked -= PrinterOnStacked;
                ValidatorHandler.Validator.Stacked += PrinterOnStacked;
            }
            if (device.Menus.Any(m => m.Payments.Any(p => p.Type == PAYMENT_TYPES.POS)))
            {
                if (device.PosType == POS_TYPES.HUGIN)
                {
                    // Removing the handler before adding it keeps a second visit from running
                    // PrinterPaymentHandler twice per result.
                    HuginHandler.PaymentHandler -= PrinterPaymentHandler;
                    HuginHandler.PaymentHandler += PrinterPaymentHandler;
                }
            }
            // The photo the customer already chose is printed and uploaded without blocking the
            // offer screens. It runs on the thread pool, so any UI change inside must go through
            // the Dispatcher.
            _ = Task.Run(() => InitialPrintAndUploadAsync());

            // The collage offer needs at least nine captured shots and a SelfiMix menu on the
            // device. In every other case, including a failed render, the single-offer panel is
            // shown.
            if ((MainViewModel.Instance.Menu.Type == MENU_TYPES.SELFIMIX || MainViewModel.Instance.Menu.Type == MENU_TYPES.PASSPHOTO) && MainViewModel.Instance.Captureds != null && MainViewModel.Instance.Captureds.Count >= 9)
            {
                _selfiMixMenu = device.Menus.FirstOrDefault(m => m.Type == MENU_TYPES.SELFIMIX);
                if (_selfiMixMenu != null)
                {
                    bool isCampaignReady = await PrepareSelfiMixCampaignAsync();

                    if (isCampaignReady)
                        ChangeState(0); // Çift Fırsatlar Ekranı
                    else
                        ChangeState(1); // İşlem başarısızsa direkt tekli ekran
                }
                else
                {
                    ChangeState(1);
                }
            }
            else
            {
                ChangeState(1); // Tekli Fırsatlar Ekranı
            }
        }

        /// <summary>
        /// Stops the countdown, shuts down any payment device in the background and drops the event
        /// subscriptions, so notes or card results that arrive after leaving no longer reach this
        /// page.
        /// </summary>
        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
            _ = Task.Run(() => CancelActiveHardwareAsync());

            var device = MainViewModel.Instance.Device;
            if (device.Menus.Any(m => m.Payments.Any(p => p.Type == PAYMENT_TYPES.CASH)))
            {
                ValidatorHandler.Validator.Stacked -= PrinterOnStacked;
            }
            if (device.PosType == POS_TYPES.HUGIN)
            {
                HuginHandler.PaymentHandler -= PrinterPaymentHandler;
            }
        }
        #endregion

        #region State & Timer Management
        /// <summary>
        /// Shows exactly one panel for the step: -1 loading, 0 dual offers, 1 single offer, 2
        /// payment choice, 3 processing, 4 success, 5 failure. Step 3 shows the POS or the cash
        /// panel according to _currentPaymentType, so that field must be set first.
        /// </summary>
        private void ChangeState(int step)
        {
            if (GridLoading != null)
                GridLoading.Visibility = step == -1 ? Visibility.Visible : Visibility.Collapsed;

            GridDualOffers.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;
            GridSingleOffer.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            GridPaymentSelection.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            GridPosProcessing.Visibility = step == 3 && _currentPaymentType == PAYMENT_TYPES.POS ? Visibility.Visible : Visibility.Collapsed;
            GridCashProcessing.Visibility = step == 3 && _currentPaymentType == PAYMENT_TYPES.CASH ? Visibility.Visible : Visibility.Collapsed;
            GridPaymentSuccess.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
            GridPaymentFailed.Visibility = step == 5 ? Visibility.Visible : Visibility.Collapsed;

            // The processing step gets 60 seconds and the offer, choice and success steps get 30.
            // Steps -1 and 5 start no countdown, and ChangeState itself never stops a countdown
            // that is already running.
            if (step == 3)
                StartTimer(60);
            else if (step == 1 || step == 0) // FIRSATLAR EKRANI
                StartTimer(30);
            else if (step == 2 || step == 4)
                StartTimer(30);
        }

        /// <summary>
        /// Always stops the old timer first, so only one Tick handler is ever attached. A missing
        /// or non-positive argument falls back to 30 seconds.
        /// </summary>
        private void StartTimer(int seconds = -1)
        {
            StopTimer();
            _remainingSeconds = seconds > 0 ? seconds : 30;
            UpdateTimerUI();

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }

        private void StopTimer()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= Timer_Tick;
                _timer = null;
            }
        }

        /// <summary>
        /// Any touch or click restarts the countdown, except while a payment is running, so a
        /// customer cannot keep a payment open by tapping.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            if (!_isProcessingPayment) ResetTimer();
        }

        /// <summary>
        /// Marking the event handled stops WPF from shifting the window when a touch pan reaches
        /// its edge.
        /// </summary>
        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Restarts the running countdown instead of making a new one: 30 seconds while an offer
        /// panel is visible, 60 on any other panel. It does nothing when no countdown exists.
        /// </summary>
        private void ResetTimer()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _remainingSeconds = GridSingleOffer.Visibility == Visibility.Visible || GridDualOffers.Visibility == Visibility.Visible ? 30 : 60;
                UpdateTimerUI();
                _timer.Start();
            }
        }

        /// <summary>
        /// Counts down once per second on the UI thread. At zero it either leaves the page or
        /// abandons the payment, depending on the visible panel.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            _remainingSeconds--;
            UpdateTimerUI();

            if (_remainingSeconds <= 0)
            {
                StopTimer();

                // Fırsat ekranı veya başarılı ödeme anıysa sayfayı değiştir, diğer durumlarda Offer ekranına dön!
                if ((GridDualOffers.Visibility == Visibility.Visible || GridSingleOffer.Visibility == Visibility.Visible) || GridPaymentSuccess.Visibility == Visibility.Visible)
                {
                    // Idle time on an offer panel or after a successful payment ends the session
                    // by going to SliderPage.
                    MainViewModel.Instance.CurrentPage = new SliderPage();
                }
                else
                {
                    // On the payment panels a timeout counts as a cancel. The device is stopped in
                    // the background and the customer is returned to the offer they came from.
                    _isProcessingPayment = false;
                    _ = Task.Run(() => CancelActiveHardwareAsync());

                    // Satış iptal edildi, Onay panelini kapat ve Ana resmi eski haline getir
                    ImgMainPreview.Source = MainViewModel.Instance.Preview;
                    GridConfirmationOverlay.Visibility = Visibility.Collapsed;
                    _pendingOffer = PendingOffer.None;

                    // A rendered collage means the dual-offer panel was the starting point.
                    ChangeState(_mixPrintRequest != null ? 0 : 1);
                }
            }
        }

        /// <summary>
        /// CountdownText is checked for null because StartTimer can run before the named element
        /// exists.
        /// </summary>
        private void UpdateTimerUI()
        {
            if (CountdownText != null)
                CountdownText.Text = _remainingSeconds.ToString();
        }
        #endregion

        #region Offer Actions
        /// <summary>
        /// Prints the photo already chosen, then uploads it. It runs off the UI thread, and errors
        /// are only logged, so a print failure never blocks the offers.
        /// </summary>
        [LogAspect]
        private async Task InitialPrintAndUploadAsync()
        {
            try
            {
                var vm = MainViewModel.Instance;

                // 1. BASKI HAZIRLIĞI
                vm.CloseSession();

                // With no shifted print file on disk the print is skipped, but the upload still
                // runs.
                if (!string.IsNullOrEmpty(vm.ShiftedPrintImagePath) && File.Exists(vm.ShiftedPrintImagePath))
                {
                    bool isPrinterReady = false;
                    int currentPaperCount = 0;

                    // Only DNP and Kodak printers are queried. Any other type leaves
                    // isPrinterReady false, which leads to the early return below.
                    if (vm.Device.Printer.Type == PRINTER_TYPES.DNP)
                    {
                        var dnpStatus = DnpHandler.Check();
                        isPrinterReady = dnpStatus.Success;
                        currentPaperCount = dnpStatus.Count;
                    }
                    else if (vm.Device.Printer.Type == PRINTER_TYPES.KODAK)
                    {
                        var kodakStatus = KodakHandler.Check();
                        isPrinterReady = kodakStatus.Success;
                        currentPaperCount = kodakStatus.Count;
                    }

                    // Returning here also skips the upload at the end of the method, not only the
                    // print.
                    if (!isPrinterReady || currentPaperCount <= 0)
                    {
                        LogHandler.Log($"Baskı iptal edildi. Yazıcı hazır değil veya kağıt bitti. Kalan Kağıt: {currentPaperCount}", true);
                        return;
                    }

                    // RemainPaper belongs to the view model that the UI binds to, so it is written
                    // on the UI thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        vm.Device.RemainPaper = currentPaperCount;
                    });

                    // These menu types print with the multi-channel option turned on.
                    // PrintExtraCopies repeats the same list so that extra copies match.
                    bool enableMultiChannel = false;
                    switch (vm.Menu.Type)
                    {
                        case MENU_TYPES.CARIBOU_STYLE:
                        case MENU_TYPES.SELFIBOOM:
                        case MENU_TYPES.SELFIROLL:
                        case MENU_TYPES.SELFIRETRO:
                        case MENU_TYPES.VINTAGE:
                        case MENU_TYPES.SELFILOVE:
                        case MENU_TYPES.SELFIPOP:
                            enableMultiChannel = true;
                            break;
                    }

                    // Prints vm.Menu.Count copies of the shifted image.
                    if (vm.Device.Printer.Type == PRINTER_TYPES.DNP)
                        DnpHandler.Print(vm.ShiftedPrintImagePath, vm.Menu.Count, enableMultiChannel);
                    else if (vm.Device.Printer.Type == PRINTER_TYPES.KODAK)
                        KodakHandler.Print(vm.ShiftedPrintImagePath, vm.Menu.Count, enableMultiChannel);
                }

                // 2. SUNUCUYA YÜKLEME
                await vm.UploadImageAsync().ConfigureAwait(false);
            }
            catch (Exception ex) { LogHandler.Log("InitialPrintAndUpload Error: " + ex.Message); }
        }

        /// <summary>
        /// Builds the SelfiMix collage offer. It picks up to nine random shots, sets the SelfiMix
        /// menu's theme, palette and sticker choices, renders off the UI thread, shows a preview
        /// and saves a JPEG for printing. It returns false, with _mixPrintRequest null, if
        /// rendering fails or throws.
        /// </summary>
        [LogAspect]
        private async Task<bool> PrepareSelfiMixCampaignAsync()
        {
            try
            {
                var vm = MainViewModel.Instance;
                // Sorting by a random key shuffles the shots. Take(9) then keeps at most nine,
                // with slots numbered 0 to 8 in that order.
                var rnd = new Random();
                var randomSources = vm.SelfimixCaptureds.OrderBy(x => rnd.Next()).Take(9).ToList();

                var mixCaptureds = new System.Collections.Generic.List<CapturedModel>();
                for (int i = 0; i < randomSources.Count; i++)
                {
                    mixCaptureds.Add(new CapturedModel { Path = randomSources[i].Path, IsSelected = true, SlotIndex = i });
                }

                // --- FİLTRE & ÇERÇEVE SÖKÜCÜ (Bozuk & Filtreli Renklerin Engellenmesi) ---
                if (_selfiMixMenu.ThemeCategories != null)
                {
                    // These flags are written on the menu objects held by the device, so the
                    // cleared selection stays in place for any later use of the SelfiMix menu.
                    foreach (var cat in _selfiMixMenu.ThemeCategories)
                        if (cat.Themes != null)
                            foreach (var t in cat.Themes) t.IsSelected = false;
                }
                if (_selfiMixMenu.Pallets != null)
                {
                    foreach (var p in _selfiMixMenu.Pallets) p.IsSelected = false;

                    // Her zaman siyah olması şartı: Eğer SelfiMix siyah kalıbı varsa onu seç, yoksa paketteki ilk palet siyahtır.
                    var blackPallet = _selfiMixMenu.Pallets.FirstOrDefault(p =>
                        !string.IsNullOrEmpty(p.Background) &&
                        (p.Background.Contains("000000") || p.Background.Equals("Black", StringComparison.OrdinalIgnoreCase) || p.Background.Equals("Siyah", StringComparison.OrdinalIgnoreCase)));

                    // A palette counts as black when its Background contains "000000" or equals
                    // "Black" or "Siyah", ignoring case. If none matches, the first palette is
                    // selected.
                    if (blackPallet != null)
                        blackPallet.IsSelected = true;
                    else if (_selfiMixMenu.Pallets.Any())
                        _selfiMixMenu.Pallets.First().IsSelected = true;
                }

                // Varsayılan harita kalıntılarını uçur
                if (_selfiMixMenu.StickerCategories != null)
                {
                    // Clearing SlotIndex as well as IsSelected stops stickers from being placed in
                    // the collage.
                    foreach (var cat in _selfiMixMenu.StickerCategories)
                        if (cat.Stickers != null)
                            foreach (var s in cat.Stickers)
                            {
                                s.IsSelected = false;
                                s.SlotIndex = null;
                            }
                }

                _mixPrintRequest = new ImageProcessRequest
                {
                    SelectedMenu = _selfiMixMenu,
                    Captureds = mixCaptureds,
                    IsPreview = false,
                    FilterType = FILTER_TYPES.NORMAL,
                    ImageId = Guid.NewGuid(),
                    Text = DateTime.Now.ToShortDateString(),
                    IsResize = false
                };

                // The render runs on the thread pool. The await resumes on the UI thread, which is
                // why the Image controls below can be set directly.
                var result = await Task.Run(() => ImageHandler.SelfiMix(_mixPrintRequest));

                if (result.Success && result.Image != null)
                {
                    // The bitmap is encoded to PNG in memory and loaded with OnLoad, so it is
                    // fully read before the stream is disposed. Freeze lets the image be shared
                    // safely across threads.
                    using (var ms = new MemoryStream())
                    {
                        result.Image.Save(ms, ImageFormat.Png);
                        ms.Position = 0;
                        var bi = new BitmapImage();
                        bi.BeginInit(); bi.StreamSource = ms; bi.CacheOption = BitmapCacheOption.OnLoad; bi.EndInit();
                        bi.Freeze();
                        ImgDualSelfiMixPreview.Source = bi;
                        // Halving uses integer division, so 75 shows as 37. BtnConfirmAccept_Click
                        // charges the same value.
                        TxtDualMixPrice.Text = (_selfiMixMenu.UpsellNormalPrice / 2).ToString("N0");
                    }

                    // The print copy goes under the user's local application data in SelfUI\Print,
                    // with a new GUID in its name so that earlier files are not overwritten.
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI", "Print");
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    _mixPrintRequest.OutputPath = Path.Combine(dir, $"MixCampaign_{Guid.NewGuid()}.jpg");
                    result.Image.Save(_mixPrintRequest.OutputPath, ImageFormat.Jpeg);
                    result.Image.Dispose();
                    return true;
                }
            }
            catch (Exception ex) { LogHandler.Log("SelfiMix Campaign Error: " + ex.Message); }
            // Reached on any failure. It clears the request so that return paths fall back to the
            // single-offer panel.
            _mixPrintRequest = null;
            return false;
        }
        #endregion

        #region Navigation & Confirmation
        /// <summary>
        /// Opens the confirmation overlay with the collage preview. The offer is only recorded
        /// here, and the price is set on confirmation.
        /// </summary>
        [LogAspect]
        private void BtnAcceptDualMix_Click(object sender, RoutedEventArgs e)
        {
            if (_isProcessingPayment) return;
            Player.Play(SOUND_TYPES.CLICK);
            _pendingOffer = PendingOffer.DualMix;

            ImgConfirmPreview.Source = ImgDualSelfiMixPreview.Source;
            GridConfirmationOverlay.Visibility = Visibility.Visible;
            ResetTimer();
        }

        /// <summary>
        /// The duplicate offer reuses the main preview, because it reprints the same photo.
        /// </summary>
        [LogAspect]
        private void BtnAcceptDualDuplicate_Click(object sender, RoutedEventArgs e)
        {
            if (_isProcessingPayment) return;
            Player.Play(SOUND_TYPES.CLICK);
            _pendingOffer = PendingOffer.DualDuplicate;

            ImgConfirmPreview.Source = MainViewModel.Instance.Preview;
            GridConfirmationOverlay.Visibility = Visibility.Visible;
            ResetTimer();
        }

        /// <summary>
        /// Same as the duplicate offer, but chosen from the single-offer panel. Both are priced at
        /// the menu's UpsellTotalPrice.
        /// </summary>
        [LogAspect]
        private void BtnAcceptSingleOffer_Click(object sender, RoutedEventArgs e)
        {
            if (_isProcessingPayment) return;
            Player.Play(SOUND_TYPES.CLICK);
            _pendingOffer = PendingOffer.Single;

            ImgConfirmPreview.Source = MainViewModel.Instance.Preview;
            GridConfirmationOverlay.Visibility = Visibility.Visible;
            ResetTimer();
        }

        /// <summary>
        /// The flag is set before anything else, so a second tap cannot start a second payment. The
        /// countdown stops, and the payment steps start their own.
        /// </summary>
        [LogAspect]
        private async void BtnConfirmAccept_Click(object sender, RoutedEventArgs e)
        {
            if (_isProcessingPayment) return;
            _isProcessingPayment = true;

            Player.Play(SOUND_TYPES.CLICK);
            StopTimer();
            GridConfirmationOverlay.Visibility = Visibility.Collapsed;

            // Kampanya Parametreleri
            if (_pendingOffer == PendingOffer.DualMix)
            {
                // After accepting the collage, the main preview shows the collage, and
                // ExecuteSuccessFlowAsync prints the collage instead of extra copies.
                ImgMainPreview.Source = ImgDualSelfiMixPreview.Source;
                _isMixOfferAccepted = true;
                _targetPaymentAmount = _selfiMixMenu.UpsellNormalPrice / 2;
            }
            else
            {
                _isMixOfferAccepted = false;
                _targetPaymentAmount = MainViewModel.Instance.Menu.UpsellTotalPrice;
            }

            // The offer is cleared once it has been priced, so a later cancel or failure starts
            // from no pending choice.
            _pendingOffer = PendingOffer.None;

            await ProcessSelectedOfferAsync();
        }

        /// <summary>
        /// Closes the overlay without buying anything and restores the original preview. The
        /// countdown keeps running from a fresh start.
        /// </summary>
        [LogAspect]
        private void BtnConfirmCancel_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            GridConfirmationOverlay.Visibility = Visibility.Collapsed;

            // Ana önizleme kartını tekrar MainViewModel'den çekiyoruz
            ImgMainPreview.Source = MainViewModel.Instance.Preview;

            _pendingOffer = PendingOffer.None;
            ResetTimer();
        }

        /// <summary>
        /// With exactly one payment method on the menu, that method starts at once and
        /// _isProcessingPayment stays set. Otherwise the flag is released so that a method can be
        /// tapped on panel 2.
        /// </summary>
        private async Task ProcessSelectedOfferAsync()
        {
            var vm = MainViewModel.Instance;

            // Sadece 1 tane ödeme varsa ekranı atlayıp tetiklenecektir
            if (vm.Menu.Payments != null && vm.Menu.Payments.Count == 1)
            {
                await TriggerPaymentProcessAsync(vm.Menu.Payments[0]);
            }
            else
            {
                // Birden fazla kredi/nakit seçeneğimiz var. Ödeme Seçim Kartını Açıyoruz.
                _isProcessingPayment = false; // Tekrar seçim yapabilmek için serbest bırakılır
                ChangeState(2);
            }
        }
        #endregion

        #region Payment Selection
        /// <summary>
        /// The flag is set before the await to block repeated taps. The chosen method arrives as
        /// the button's CommandParameter.
        /// </summary>
        [LogAspect]
        private async void BtnSelectPayment_Click(object sender, RoutedEventArgs e)
        {
            if (_isProcessingPayment) return;
            _isProcessingPayment = true;
            Player.Play(SOUND_TYPES.CLICK);

            if (sender is Button btn && btn.CommandParameter is PaymentModel paymentMethod)
            {
                await TriggerPaymentProcessAsync(paymentMethod);
            }
        }

        /// <summary>
        /// Starts one payment attempt. It creates a new cancellation source, resets the paid and
        /// remaining amounts to the target, and sends the attempt to POS or cash.
        /// _currentPaymentType is set first because ChangeState(3) reads it.
        /// </summary>
        private async Task TriggerPaymentProcessAsync(PaymentModel paymentMethod)
        {
            _currentPaymentType = paymentMethod.Type;
            _paymentCts = new System.Threading.CancellationTokenSource();

            // Mevcut tekil ödeme kısmı;
            _paidAmount = 0;
            _remainAmount = _targetPaymentAmount;
            TxtPosTotalAmount.Text = _targetPaymentAmount.ToString();
            TxtCashTotalAmount.Text = _targetPaymentAmount.ToString();
            TxtCashRemain.Text = _targetPaymentAmount.ToString();

            if (_currentPaymentType == PAYMENT_TYPES.POS)
            {
                // İnternet yoksa POS işlemleri gerçekleşmez
                bool isPosOnline = await ApiHandler.CheckInternetAsync();
                // Without internet the card payment is not attempted. The flag is released and the
                // customer returns to the method choice after the popup closes.
                if (!isPosOnline)
                {
                    _isProcessingPayment = false;

                    NotificationPopup popup = new NotificationPopup(NOTIFICATION_TYPES.SystemError,
                            "Kredi kartı işlemleri için internet bağlantısı kurulamadı. Lütfen Nakit işlemini seçiniz.", 5);
                    popup.ShowDialog();


                    ChangeState(2); // Hata mesajını gösterip geri dön
                    return;
                }

                ChangeState(3); // Sadece İnternet varsa Loading ekranını aç
                await ProcessPosPaymentAsync(_paymentCts.Token);
            }
            else if (_currentPaymentType == PAYMENT_TYPES.CASH)
            {
                TxtCashPaid.Text = _paidAmount.ToString();
                TxtCashRemain.Text = _remainAmount.ToString();
                ChangeState(3);
                await ProcessCashPaymentAsync(_paymentCts.Token);
            }
            else
            {
                // A payment type that is neither POS nor cash returns to the method choice.
                _isProcessingPayment = false;
                ChangeState(2);
            }
        }

        /// <summary>
        /// Cancels the device in the background and returns to the offer panel. Cancelling the
        /// source first means late notes or POS errors are ignored rather than shown.
        /// </summary>
        [LogAspect]
        private void BtnCancelPayment_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            _isProcessingPayment = false;
            _ = Task.Run(() => CancelActiveHardwareAsync());

            // Satış iptal edildi, Onay panelini kapat ve Ana resmi eski haline getir
            ImgMainPreview.Source = MainViewModel.Instance.Preview;
            GridConfirmationOverlay.Visibility = Visibility.Collapsed;
            _pendingOffer = PendingOffer.None;

            // Ödeme ekranından iptal edildiğinde geri dönüşü ilgili sayfaya dön!
            ChangeState(_mixPrintRequest != null ? 0 : 1);
        }
        #endregion

        #region Payment Logic (POS & Cash)

        // --- POS Entegrasyonu (Kilit Kapısı) ---
        private async Task ProcessPosPaymentAsync(System.Threading.CancellationToken token)
        {
            // The lock is static, so two page instances or repeated triggers cannot drive the POS
            // terminal at once. It is released in finally on every path.
            await PosLock.WaitAsync();

            try
            {
                Player.Play(SOUND_TYPES.POS);
                // The amount is fixed when the attempt starts. For Hugin, PrinterPaymentHandler
                // records _targetPaymentAmount instead.
                int amountToPay = _targetPaymentAmount;

                var posType = MainViewModel.Instance.Device.PosType;

                if (posType == POS_TYPES.PAVO)
                {
                    // The serial is fetched only if it is not known yet, and is kept on the device
                    // as TerminalNo. Pairing runs on every attempt.
                    if (string.IsNullOrEmpty(PavoHandlers.DeviceSerialNumber))
                    {
                        var info = await PavoHandlers.GetDeviceInfoAsync();
                        if (info?.TransactionHandle == null) throw new Exception("Pavo POS bilgisi alınamadı.");
                        MainViewModel.Instance.Device.TerminalNo = info.TransactionHandle.SerialNumber;
                    }

                    var paired = await PavoHandlers.PairDeviceAsync();
                    if (paired == null || paired.HasError) throw new Exception("Pavo POS eşleştirme hatası.");

                    var payment = await PavoHandlers.StartPaymentAsync(amountToPay, MainViewModel.Instance.Menu.Name, false);

                    // If the customer cancelled meanwhile, an unsuccessful result ends quietly
                    // with no failure screen. A successful charge still goes on to be recorded and
                    // printed.
                    if (token.IsCancellationRequested && payment?.Data?.isSuccessful != true) return;

                    if (payment != null && payment.Data != null && payment.Data.isSuccessful)
                    {
                        DateTime parsedDate = Convert.ToDateTime(payment.Data.createDate);

                        // The card record and menu usage are written on the thread pool, so the
                        // success screen is not held back.
                        _ = Task.Run(() =>
                        {
                            var vm = MainViewModel.Instance;
                            LocalDBHandler.AddCreditCard(
                                vm.Device.Id, vm.Menu, amountToPay,
                                payment.Data.cardNo, payment.TransactionHandle.SerialNumber,
                                payment.Data.batchNo, payment.Data.authorizationCode,
                                parsedDate.Date.ToShortDateString(), parsedDate.ToString("HH:mm:ss"),
                                payment.Data.retrievalReferenceNo, payment.Data.merchant,
                                payment.Data.acquirerId, "POS",
                                -1, "None", true, false
                            );
                            LocalDBHandler.AddMenuUsage(vm.Device.Id, vm.Menu.Name);
                        });

                        // The async lambda runs as an async void delegate, so Invoke returns as
                        // soon as the success flow yields, and the POS lock is released without
                        // waiting for printing.
                        Application.Current.Dispatcher.Invoke(async () => { await ExecuteSuccessFlowAsync(); });
                    }
                    else throw new Exception("Ödeme iptal edildi veya başarısız.");
                }
                else if (posType == POS_TYPES.HUGIN)
                {
                    // Connection runs in the background while the loop checks it once a second, 61
                    // times, about one minute. A faulted connect is rethrown as its underlying
                    // exception.
                    var connectTask = HuginHandler.ConnectAsync(token);

                    bool paymentTriggered = false;
                    for (int i = 0; i <= 60; i++)
                    {
                        if (token.IsCancellationRequested) return;
                        if (connectTask.IsFaulted) throw connectTask.Exception.GetBaseException();
                        if (HuginHandler.IsConnected && !paymentTriggered)
                        {
                            // Hugin only sends the charge here. The method returns and releases
                            // the lock, and the result arrives later through
                            // PrinterPaymentHandler.
                            HuginHandler.Payment(amountToPay);
                            paymentTriggered = true;
                            return;
                        }
                        // A cancel during the wait throws here. Because the token is then
                        // cancelled, the catch below shows nothing.
                        await Task.Delay(1000, token);
                    }

                    throw new Exception("Hugin POS bağlantı zaman aşımı.");
                }
            }
            catch (Exception ex)
            {
                // Failures are shown only when the attempt was not cancelled, so a user cancel or
                // a timeout returns silently instead of flashing the failure panel.
                if (!token.IsCancellationRequested)
                {
                    LogHandler.Log("POS Hatası: " + ex.Message);
                    Application.Current.Dispatcher.Invoke(async () => { await ShowFailureAndReturnAsync("Ödeme işlemi iptal edildi veya başarısız oldu."); });
                }
            }
            finally
            {
                PosLock.Release();
            }
        }

        // --- Hugin Geri Dönüşü (Bilerek Metot İçi Handle'layarak Kilitli Race Condition Engeli) ---
        [LogAspect]
        public void PrinterPaymentHandler(object sender, HuginPaymentResult e)
        {
            // Called by Hugin when the card result arrives, possibly off the UI thread. A success
            // records the sale in the background and shows success, and a decline shows the
            // failure panel for three seconds.
            try
            {
                if (e.IsSuccess)
                {
                    _ = Task.Run(() =>
                    {
                        var vm = MainViewModel.Instance;
                        LocalDBHandler.AddCreditCard(
                            vm.Device.Id, vm.Menu, _targetPaymentAmount,
                            e.Card, e.TerminalId, e.BatchNo,
                            e.AuthorizationCode, e.Date, e.Time,
                            e.ReferanceNo, e.MerchantId, e.AcquirerId,
                            e.PaymentType, -1, "None", true, false
                        );
                        LocalDBHandler.AddMenuUsage(vm.Device.Id, vm.Menu.Name);
                    });

                    Application.Current.Dispatcher.Invoke(async () => { await ExecuteSuccessFlowAsync(); });
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(async () => { await ShowFailureAndReturnAsync("POS işlem sırasında reddedildi."); });
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
            }
        }

        // --- Nakit Cihazı Entegrasyonu ---
        private async Task ProcessCashPaymentAsync(System.Threading.CancellationToken token)
        {
            // Only connects the validator. Payment then moves forward one note at a time through
            // PrinterOnStacked, and the 60-second countdown still applies.
            try
            {
                Player.Play(SOUND_TYPES.CASH);
                var result = ValidatorHandler.Connect();
                if (!result.Success) throw new Exception(result.Message);
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                {
                    LogHandler.Log("Para sayma cihazı hatası: " + ex.Message, true);
                    Application.Current.Dispatcher.Invoke(async () => { await ShowFailureAndReturnAsync("Nakit ünitesi başlatılamadı."); });
                }
            }
        }

        /// <summary>
        /// Runs for each note the validator stacks. The note is recorded in the database, then on
        /// the UI thread it is added to the paid total, the countdown restarts at 60, and the sale
        /// completes once nothing remains. For example, with a target of 100: a 50 leaves 50, and a
        /// further 100 clamps the remainder to 0 and completes the sale.
        /// </summary>
        [LogAspect]
        public void PrinterOnStacked(object sender, double value)
        {
            try
            {
                // A note that arrives before any attempt, after a cancel, or after the target is
                // reached is neither counted nor recorded here.
                if (_paymentCts == null || _paymentCts.IsCancellationRequested) return;

                // The amount is converted to an int before recording, while the running totals
                // below keep it as a double.
                _ = Task.Run(() => LocalDBHandler.AddCash(MainViewModel.Instance.Device.Id, MainViewModel.Instance.Menu, Convert.ToInt32(value), true, false));

                Application.Current.Dispatcher.Invoke(async () =>
                {
                    _paidAmount += value;
                    _remainAmount = _targetPaymentAmount - _paidAmount;
                    if (_remainAmount < 0) _remainAmount = 0;

                    TxtCashPaid.Text = _paidAmount.ToString();
                    TxtCashRemain.Text = _remainAmount.ToString();
                    StartTimer(60);

                    if (_remainAmount <= 0)
                    {
                        // Cancelling first makes any further stacked note return early, before the
                        // validator is disconnected in the background.
                        _paymentCts.Cancel();
                        _ = Task.Run(() => ValidatorHandler.Disconnect());
                        _ = Task.Run(() => LocalDBHandler.AddMenuUsage(MainViewModel.Instance.Device.Id, MainViewModel.Instance.Menu.Name));
                        await ExecuteSuccessFlowAsync();
                    }
                });
            }
            catch (Exception ex)
            {
                LogHandler.Log("PrinterOnStacked Error: " + ex.Message);
            }
        }
        #endregion

        #region Post-Payment Flow

        /// <summary>
        /// Shows the failure panel for three seconds, then returns to the offer panel. It may be
        /// called from background threads, so each UI step goes through the Dispatcher.
        /// </summary>
        private async Task ShowFailureAndReturnAsync(string message)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                StopTimer();
                TxtFailMessage.Text = message;
                ChangeState(5);
            });

            await Task.Delay(3000);

            Application.Current.Dispatcher.Invoke(() =>
            {
                // If the page was left during the three seconds, nothing is reset.
                if (this.IsLoaded)
                {
                    _isProcessingPayment = false;
                    ImgMainPreview.Source = MainViewModel.Instance.Preview;
                    GridConfirmationOverlay.Visibility = Visibility.Collapsed;
                    _pendingOffer = PendingOffer.None;

                    // Kalktığımız yere dön
                    ChangeState(_mixPrintRequest != null ? 0 : 1);
                }
            });
        }

        /// <summary>
        /// Shows success (step 4, which Timer_Tick turns into SliderPage after 30 seconds),
        /// releases the payment flag, and prints the purchased item on the thread pool.
        /// </summary>
        public async Task ExecuteSuccessFlowAsync()
        {
            Player.Play(SOUND_TYPES.CLICK);
            ChangeState(4);
            _isProcessingPayment = false;

            if (_isMixOfferAccepted)
            {
                _ = Task.Run(() => PrintMix());
            }
            else
            {
                _ = Task.Run(() => PrintExtraCopies()); // Ekstra kopya tetikleyicisi
            }
        }

        /// <summary>
        /// Prints one copy of the saved collage with multi-channel off. If the file is missing,
        /// nothing is printed.
        /// </summary>
        [LogAspect]
        private void PrintMix()
        {
            try
            {
                var vm = MainViewModel.Instance;
                string mixPath = _mixPrintRequest.OutputPath;

                if (!string.IsNullOrEmpty(mixPath) && File.Exists(mixPath))
                {
                    if (vm.Device.Printer.Type == PRINTER_TYPES.DNP) DnpHandler.Print(mixPath, 1, false);
                    else if (vm.Device.Printer.Type == PRINTER_TYPES.KODAK) KodakHandler.Print(mixPath, 1, false);
                }
            }
            catch (Exception ex) { LogHandler.Log("Mix Print Error: " + ex.Message); }
        }

        /// <summary>
        /// Reprints the shifted image already used for the first print, UpsellPrintCount times.
        /// This count is set to 1 on load, and multi-channel is chosen by the same menu list as the
        /// first print.
        /// </summary>
        private void PrintExtraCopies()
        {
            try
            {
                var vm = MainViewModel.Instance;
                int eklenecekKopya = vm.Menu.UpsellPrintCount;

                bool isMulti = false;
                switch (vm.Menu.Type)
                {
                    case MENU_TYPES.CARIBOU_STYLE:
                    case MENU_TYPES.SELFIBOOM:
                    case MENU_TYPES.SELFIROLL:
                    case MENU_TYPES.SELFIRETRO:
                    case MENU_TYPES.VINTAGE:
                    case MENU_TYPES.SELFILOVE:
                    case MENU_TYPES.SELFIPOP:
                        isMulti = true;
                        break;
                }

                string printPath = vm.ShiftedPrintImagePath; // KÖKTEN VAR OLAN SHIFTED JPG'Yİ KULLAN

                if (!string.IsNullOrEmpty(printPath) && File.Exists(printPath))
                {
                    if (vm.Device.Printer.Type == PRINTER_TYPES.DNP) DnpHandler.Print(printPath, eklenecekKopya, isMulti);
                    else if (vm.Device.Printer.Type == PRINTER_TYPES.KODAK) KodakHandler.Print(printPath, eklenecekKopya, isMulti);
                }
                else
                {
                    LogHandler.Log("Upsell Print Error: Orijinal Shift dosyası bulunamadı -> " + printPath);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("Upsell Print Error: " + ex.Message);
            }
        }
        #endregion

        #region Timeout
        /// <summary>
        /// Hides the timeout overlay, if it exists, and restarts the running countdown.
        /// </summary>
        [LogAspect]
        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            if (TimeoutOverlay != null) TimeoutOverlay.Visibility = Visibility.Collapsed;
            ResetTimer();
        }
        #endregion
        #region Helpers

        /// <summary>
        /// Cancels the token first, so event handlers and the POS flow see the attempt as over
        /// before the device is touched. It then stops the device for the current payment type and
        /// ignores any error, since it runs unobserved on the thread pool.
        /// </summary>
        private async Task CancelActiveHardwareAsync()
        {
            if (_paymentCts != null && !_paymentCts.IsCancellationRequested)
                _paymentCts.Cancel();

            try
            {
                if (_currentPaymentType == PAYMENT_TYPES.POS)
                {
                    if (MainViewModel.Instance.Device.PosType == POS_TYPES.PAVO)
                        await PavoHandlers.CancelPaymentAsync();
                    else if (MainViewModel.Instance.Device.PosType == POS_TYPES.HUGIN)
                    {
                        // Hugin gets half a second after cancelling before it is disconnected.
                        HuginHandler.Cancel();
                        await Task.Delay(500);
                        HuginHandler.Disconnect();
                    }
                }
                else if (_currentPaymentType == PAYMENT_TYPES.CASH)
                {
                    ValidatorHandler.Disconnect();
                }
            }
            catch { }
        }
        #endregion
    }
}
