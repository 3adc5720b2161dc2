/*
 * Runs the extra-prints offer shown after a session: the user picks 1 to 5 copies, pays by card
 * terminal or cash, and the copies are printed. The popup moves through five steps (offer, payment
 * selection, processing, success, failure), and each step except failure has its own countdown. On
 * load it takes the cash validator's Stacked event and the Hugin terminal's PaymentHandler event
 * from the main view model, and on unload it gives them back. Pavo card payments are awaited
 * inline; Hugin results and cash notes arrive later through those events. Any success path ends in
 * ExecuteSuccessFlowAsync, which shows the success step and prints in the background.
 */
using Manager.DnpHandlers;
using Manager.HuginHandlers;
using Manager.KodakHandlers;
using Manager.PavoHandlers;
using Manager.ValidatorHandlers;
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models; // PaymentModel
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Threading;

namespace SelfUI.View
{
    public partial class PrinterPopup : BasePopup
    {
        /// <summary>
        /// Only one timer exists at a time: StartTimer stops and replaces it, and StopTimer
        /// unsubscribes it and sets it to null.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Counts down once per tick and is shown in every countdown text block.
        /// </summary>
        private int _remainingSeconds;

        /// <summary>
        /// A new source is created for each payment attempt. Cancel paths and a completed cash
        /// payment cancel it, and PrinterOnStacked only counts notes while it is not cancelled.
        /// </summary>
        private CancellationTokenSource _paymentCts;
        /// <summary>
        /// Selects which processing grid step 3 shows and which device CancelActiveHardwareAsync
        /// stops.
        /// </summary>
        private PAYMENT_TYPES _currentPaymentType;
        /// <summary>
        /// Static, so all popup instances share it; only one POS session can run at a time.
        /// </summary>
        private static readonly SemaphoreSlim PosLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Running cash totals for the current attempt. TriggerPaymentProcessAsync resets them, and
        /// PrinterOnStacked updates them on the UI thread.
        /// </summary>
        private double _paidAmount = 0;
        private double _remainAmount = 0;

        public PrinterPopup()
        {
            InitializeComponent();
            // Bindings read shared state such as Menu.UpsellPrintCount from the main view model.
            DataContext = MainViewModel.Instance;
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The offer always opens at one extra copy, whatever was chosen last time.
            if (MainViewModel.Instance.Menu != null)
                MainViewModel.Instance.Menu.UpsellPrintCount = 1;

            DeviceModel device = MainViewModel.Instance.Device;

            if (device.Menus.Any(m => m.Payments.Any(p => p.Type == PAYMENT_TYPES.CASH)))
            {
                // Removing the main handler first means an inserted note credits this popup only,
                // not the main session as well.
                ValidatorHandler.Validator.Stacked -= MainViewModel.Instance.OnStacked;
                ValidatorHandler.Validator.Stacked += PrinterOnStacked;
            }
            if (device.Menus.Any(m => m.Payments.Any(p => p.Type == PAYMENT_TYPES.POS)))
            {
                // Only Hugin needs an event swap, because Pavo results are awaited directly in
                // ProcessPosPaymentAsync.
                if (device.PosType == POS_TYPES.HUGIN)
                {
                    HuginHandler.PaymentHandler -= MainViewModel.Instance.PaymentHandler;
                    HuginHandler.PaymentHandler += PrinterPaymentHandler;
                }
            }

            // Step 1 starts a 30-second countdown; if it runs out, the popup closes with
            // DialogResult false.
            ChangeState(1);
        }

        [LogAspect]
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            StopTimer();
            // The hardware is cancelled on a background thread so the Hugin 500 ms wait does not
            // block unloading.
            Task.Run(() => CancelActiveHardwareAsync());

            DeviceModel device = MainViewModel.Instance.Device;

            // These conditions mirror the ones in Window_Loaded, so only handlers that were
            // swapped in are swapped back.
            if (device.Menus.Any(m => m.Payments.Any(p => p.Type == PAYMENT_TYPES.CASH)))
            {
                ValidatorHandler.Validator.Stacked -= PrinterOnStacked;
                ValidatorHandler.Validator.Stacked += MainViewModel.Instance.OnStacked;
            }
            if (device.Menus.Any(m => m.Payments.Any(p => p.Type == PAYMENT_TYPES.POS)) && device.PosType == POS_TYPES.HUGIN)
            {
                HuginHandler.PaymentHandler -= PrinterPaymentHandler;
                HuginHandler.PaymentHandler += MainViewModel.Instance.PaymentHandler;
            }
        }

        /// <summary>
        /// Shows the grid for the given step. At step 3 the POS or cash grid is chosen by
        /// _currentPaymentType, and any other type shows no grid. Steps 1, 2 and 4 get 30 seconds
        /// and step 3 gets 60. Step 5 starts no timer; ShowFailureAndReturnAsync stops it before
        /// showing that step.
        /// </summary>
        private void ChangeState(int step)
        {
            GridOffer.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            GridPaymentSelection.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;

            GridPosProcessing.Visibility = (step == 3 && _currentPaymentType == PAYMENT_TYPES.POS) ? Visibility.Visible : Visibility.Collapsed;
            GridCashProcessing.Visibility = (step == 3 && _currentPaymentType == PAYMENT_TYPES.CASH) ? Visibility.Visible : Visibility.Collapsed;

            GridPaymentSuccess.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
            GridPaymentFailed.Visibility = step == 5 ? Visibility.Visible : Visibility.Collapsed;

            if (step == 3) StartTimer(60);
            else if (step == 1) StartTimer(30);
            else if (step == 2 || step == 4) StartTimer(30);
        }

        /// <summary>
        /// Calling this again resets the countdown, so every button press or inserted note gives
        /// the user the full time again.
        /// </summary>
        private void StartTimer(int seconds)
        {
            StopTimer();
            _remainingSeconds = seconds;
            // Shows the starting value at once; otherwise the display would show the old number
            // until the first tick, one second later.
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
        /// When the count reaches zero, the visible grid decides what happens. The success step
        /// closes with true and the offer step closes with false. The selection and processing
        /// steps cancel the hardware and return to the offer, which restarts 30 seconds.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            _remainingSeconds--;
            UpdateTimerUI();

            if (_remainingSeconds <= 0)
            {
                StopTimer();

                if (GridPaymentSuccess.Visibility == Visibility.Visible)
                {
                    DialogResult = true;
                    Close();
                }
                else if (GridOffer.Visibility == Visibility.Visible)
                {
                    DialogResult = false;
                    Close();
                }
                else
                {
                    Task.Run(() => CancelActiveHardwareAsync());
                    ChangeState(1);
                }
            }
        }

        /// <summary>
        /// Writes the same value to every countdown text block, so whichever step is visible shows
        /// the current count.
        /// </summary>
        private void UpdateTimerUI()
        {
            if (CountdownTextOffer != null) CountdownTextOffer.Text = _remainingSeconds.ToString();
            if (CountdownTextSelection != null) CountdownTextSelection.Text = _remainingSeconds.ToString();
            if (CountdownTextPos != null) CountdownTextPos.Text = _remainingSeconds.ToString();
            if (CountdownTextCash != null) CountdownTextCash.Text = _remainingSeconds.ToString();
            if (CountdownTextSuccess != null) CountdownTextSuccess.Text = _remainingSeconds.ToString();
        }

        // --- BTN EVENTS ---
        [LogAspect]
        private void AddPrint_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            // Keeps the count between 1 and 5; RemovePrint_Click enforces the lower bound.
            if (MainViewModel.Instance.Menu.UpsellPrintCount < 5)
            {
                MainViewModel.Instance.Menu.UpsellPrintCount++;
                StartTimer(30);
            }
        }

        [LogAspect]
        private void RemovePrint_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            if (MainViewModel.Instance.Menu.UpsellPrintCount > 1)
            {
                MainViewModel.Instance.Menu.UpsellPrintCount--;
                StartTimer(30);
            }
        }

        [LogAspect]
        private async void BtnAcceptOffer_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            // Stops the offer countdown so it cannot close the popup while payment starts; the
            // next ChangeState starts a new timer.
            StopTimer();

            var vm = MainViewModel.Instance;

            // Eğer menüde sadece 1 ödeme yolu varsa (Örn: 3 Kopya ücretli, sadece Nakit vardır), 
            // kullanıcıyı 2. sayfaya (Seçim sayfasına) HİÇ ALMADAN direkt ödeme sürecine fırlat!
            if (vm.Menu.Payments != null && vm.Menu.Payments.Count == 1)
            {
                await TriggerPaymentProcessAsync(vm.Menu.Payments[0]);
            }
            else
            {
                // Çoklu ödeme seçeneği varsa seçim sayfasını aç
                ChangeState(2);
            }
        }

        [LogAspect]
        private async void BtnSelectPayment_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            // Each payment button carries its PaymentModel in CommandParameter; a click from
            // anything else is ignored.
            if (sender is Button btn && btn.CommandParameter is PaymentModel selectedPayment)
            {
                await TriggerPaymentProcessAsync(selectedPayment);
            }
        }

        /// <summary>
        /// Starts one payment attempt. It records the type, creates a new cancellation source, sets
        /// the amount due to UpsellTotalPrice, and moves to step 3. An unknown payment type returns
        /// to the selection step.
        /// </summary>
        private async Task TriggerPaymentProcessAsync(PaymentModel paymentMethod)
        {
            _currentPaymentType = paymentMethod.Type;
            _paymentCts = new CancellationTokenSource();

            _paidAmount = 0;
            _remainAmount = MainViewModel.Instance.Menu.UpsellTotalPrice;

            if (_currentPaymentType == PAYMENT_TYPES.POS)
            {
                ChangeState(3);
                await ProcessPosPaymentAsync(_paymentCts.Token);
            }
            else if (_currentPaymentType == PAYMENT_TYPES.CASH)
            {
                // Clears the cash labels from any earlier attempt before the cash grid is shown.
                TxtCashPaid.Text = _paidAmount.ToString();
                TxtCashRemain.Text = _remainAmount.ToString();

                ChangeState(3);
                await ProcessCashPaymentAsync(_paymentCts.Token);
            }
            else
            {
                ChangeState(2);
            }
        }

        private async Task ProcessPosPaymentAsync(CancellationToken token)
        {
            // In the Hugin branch, control returns right after the payment command is sent. The
            // lock is then released before the card result arrives through PrinterPaymentHandler.
            await PosLock.WaitAsync();
            try
            {
                Player.Play(SOUND_TYPES.POS);
                int amountToPay = MainViewModel.Instance.Menu.UpsellTotalPrice;
                POS_TYPES posType = MainViewModel.Instance.Device.PosType;

                if (posType == POS_TYPES.PAVO)
                {
                    // The serial number is fetched only when it is not yet known; the device's
                    // TerminalNo is updated from it.
                    if (string.IsNullOrEmpty(PavoHandlers.DeviceSerialNumber))
                    {
                        var info = await PavoHandlers.GetDeviceInfoAsync();
                        if (info?.TransactionHandle == null) throw new Exception("Pavo POS bilgisi alınamadı.");
                        MainViewModel.Instance.Device.TerminalNo = info.TransactionHandle.SerialNumber;
                    }

                    var paired = await PavoHandlers.PairDeviceAsync();
                    if (paired == null || paired.HasError) throw new Exception("Pavo POS eşleştirme hatası.");

                    var payment = await PavoHandlers.StartPaymentAsync(amountToPay, MainViewModel.Instance.Menu.Name, false);

                    // A cancelled attempt that did not succeed returns without showing a failure.
                    // A payment that succeeded is still recorded even if cancellation was
                    // requested meanwhile.
                    if (token.IsCancellationRequested && payment?.Data?.isSuccessful != true) return;

                    if (payment != null && payment.Data != null && payment.Data.isSuccessful)
                    {
                        // The terminal's createDate is split into a short date string and an
                        // HH:mm:ss time string for the card record.
                        DateTime parsedDate = Convert.ToDateTime(payment.Data.createDate);

                        // Veritabanı kayıtları arka planda çalışır
                        _ = Task.Run(() =>
                        {
                            LocalDBHandler.AddCreditCard(MainViewModel.Instance.Device.Id, MainViewModel.Instance.Menu, amountToPay, payment.Data.cardNo, payment.TransactionHandle.SerialNumber, payment.Data.batchNo, payment.Data.authorizationCode, parsedDate.Date.ToShortDateString(), parsedDate.ToString("HH:mm:ss"), payment.Data.retrievalReferenceNo, payment.Data.merchant, payment.Data.acquirerId, "POS", -1, "None", true, false);
                            LocalDBHandler.AddMenuUsage(MainViewModel.Instance.Device.Id, MainViewModel.Instance.Menu.Name);
                        });

                        // UI güncellemelerini ana UI Thread'ine sar!
                        Application.Current.Dispatcher.Invoke(async () =>
                        {
                            await ExecuteSuccessFlowAsync();
                        });
                    }
                    else throw new Exception("Ödeme iptal edildi veya başarısız.");
                }
                else if (posType == POS_TYPES.HUGIN)
                {
                    // The connection runs without being awaited. The loop checks it once a second
                    // for up to 121 passes, about two minutes, and rethrows its root error if it
                    // faults.
                    var connectTask = HuginHandler.ConnectAsync(token);

                    bool paymentTriggered = false;
                    for (int i = 0; i <= 120; i++)
                    {
                        if (token.IsCancellationRequested) return;
                        if (connectTask.IsFaulted) throw connectTask.Exception.GetBaseException();

                        if (HuginHandler.IsConnected && !paymentTriggered)
                        {
                            HuginHandler.Payment(amountToPay);
                            paymentTriggered = true;

                            // Ödeme komutunu Hugin'e attık. Eğer aşağıdaki "return;" komutu olmazsa,
                            // kod alttaki "throw new Exception" satırına düşüp hata ekranını patlatır.
                            // Sonuç PrinterPaymentHandler tarafından işlenir.
                            return;
                        }

                        // Cancelling the token makes this delay throw; the catch below ignores the
                        // error because the token is cancelled.
                        await Task.Delay(1000, token);
                    }
                    throw new Exception("Hugin POS bağlantı zaman aşımı.");
                }
            }
            catch (Exception ex)
            {
                // Errors after a user or timeout cancel are not shown, so cancelling never flashes
                // the failure screen.
                if (!token.IsCancellationRequested)
                {
                    LogHandler.Log("POS Hatası: " + ex.Message);
                    Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await ShowFailureAndReturnAsync("Ödeme işlemi iptal edildi veya başarısız oldu.");
                    });
                }
            }
            finally { PosLock.Release(); }
        }

        [LogAspect]
        public void PrinterPaymentHandler(object sender, HuginPaymentResult e)
        {
            try
            {
                if (e.IsSuccess)
                {
                    Task.Run(() =>
                    {
                        LocalDBHandler.AddCreditCard(MainViewModel.Instance.Device.Id, MainViewModel.Instance.Menu, MainViewModel.Instance.Menu.UpsellTotalPrice, e.Card, e.TerminalId, e.BatchNo, e.AuthorizationCode, e.Date, e.Time, e.ReferanceNo, e.MerchantId, e.AcquirerId, e.PaymentType, -1, "None", true, false);
                        LocalDBHandler.AddMenuUsage(MainViewModel.Instance.Device.Id, MainViewModel.Instance.Menu.Name);
                    });

                    Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await ExecuteSuccessFlowAsync();
                    });
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await ShowFailureAndReturnAsync("POS işlem sırasında reddedildi.");
                    });
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Only starts the validator and returns. The payment itself moves forward through
        /// PrinterOnStacked as notes are inserted, while step 3 waits up to 60 seconds.
        /// </summary>
        private async Task ProcessCashPaymentAsync(CancellationToken token)
        {
            try
            {
                Player.Play(SOUND_TYPES.CASH);
                ValidatorResult validatorResult = ValidatorHandler.Connect();

                if (!validatorResult.Success)
                    throw new Exception(validatorResult.Message);

                // Validatör çalışıyor... Kullanıcının parayı atmasını bekliyoruz
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                {
                    LogHandler.Log("Para sayma cihazı hatası: " + ex.Message, true);
                    Application.Current.Dispatcher.Invoke(async () =>
                    {
                        await ShowFailureAndReturnAsync("Nakit ünitesi başlatılamadı.");
                    });
                }
            }
        }

        [LogAspect]
        public void PrinterOnStacked(object sender, double value)
        {
            try
            {
                if (_paymentCts != null && !_paymentCts.IsCancellationRequested)
                {
                    // The amount is stored as an integer, so a fractional note value is converted
                    // by Convert.ToInt32 rounding.
                    Task.Run(() => LocalDBHandler.AddCash(MainViewModel.Instance.Device.Id, MainViewModel.Instance.Menu, Convert.ToInt32(value), true, false));
                    Application.Current.Dispatcher.Invoke(async () =>
                    {
                        _paidAmount += value;
                        _remainAmount = MainViewModel.Instance.Menu.UpsellTotalPrice - _paidAmount;
                        if (_remainAmount < 0) _remainAmount = 0;

                        TxtCashPaid.Text = _paidAmount.ToString();
                        TxtCashRemain.Text = _remainAmount.ToString();

                        StartTimer(60);

                        if (_remainAmount <= 0)
                        {
                            // Cancelling here makes later notes ignored and stops
                            // CancelActiveHardwareAsync from cancelling again.
                            _paymentCts.Cancel();
                            _ = Task.Run(() => ValidatorHandler.Disconnect());
                            _ = Task.Run(() => LocalDBHandler.AddMenuUsage(MainViewModel.Instance.Device.Id, MainViewModel.Instance.Menu.Name));
                            await ExecuteSuccessFlowAsync();
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("PrinterOnStacked Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the failure step with the message for three seconds, then returns to the offer.
        /// </summary>
        private async Task ShowFailureAndReturnAsync(string message)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                StopTimer();
                TxtFailMessage.Text = message;
                ChangeState(5);
            });

            // Step 5 has no countdown, so this delay is the only way out of the failure screen.
            await Task.Delay(3000);

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Skips the state change if the popup was closed during the three seconds.
                if (this.IsLoaded)
                {
                    ChangeState(1);
                }
            });
        }

        [LogAspect]
        private void BtnCancelPayment_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            // The token is cancelled inside CancelActiveHardwareAsync, so failure paths still
            // running keep quiet when the user cancels.
            _ = Task.Run(() => CancelActiveHardwareAsync());
            ChangeState(1);
        }

        /// <summary>
        /// Shows the success step, whose 30-second countdown ends in Timer_Tick closing the popup
        /// with true. Printing runs separately, so it does not hold the UI.
        /// </summary>
        public async Task ExecuteSuccessFlowAsync()
        {
            Player.Play(SOUND_TYPES.CLICK);
            ChangeState(4);
            _ = Task.Run(() => PrintExtraCopies());
        }

        /// <summary>
        /// Prints UpsellPrintCount copies of the shifted print image. The listed menu types set the
        /// photo flag, and a printer type other than DNP or Kodak prints nothing. Errors are only
        /// logged, so a print failure leaves the success screen as it is.
        /// </summary>
        private void PrintExtraCopies()
        {
            try
            {
                int copyCount = MainViewModel.Instance.Menu.UpsellPrintCount;

                bool isPhoto = false;
                switch (MainViewModel.Instance.Menu.Type)
                {
                    case MENU_TYPES.CARIBOU_STYLE:
                    case MENU_TYPES.SELFIBOOM:
                    case MENU_TYPES.SELFIROLL:
                    case MENU_TYPES.SELFIRETRO:
                    case MENU_TYPES.VINTAGE:
                    case MENU_TYPES.SELFILOVE:
                        isPhoto = true;
                        break;
                }

                if (MainViewModel.Instance.Device.Printer.Type == PRINTER_TYPES.DNP)
                    DnpHandler.Print(MainViewModel.Instance.ShiftedPrintImagePath, copyCount, isPhoto);
                else if (MainViewModel.Instance.Device.Printer.Type == PRINTER_TYPES.KODAK)
                    KodakHandler.Print(MainViewModel.Instance.ShiftedPrintImagePath, copyCount, isPhoto);
            }
            catch (Exception ex)
            {
                LogHandler.Log("Upsell Print Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Cancels the token first so polling loops and late callbacks stop, then stops the device
        /// for the current payment type. Hugin gets a 500 ms gap between cancel and disconnect. Any
        /// exception is ignored, because this also runs during unload and timeouts.
        /// </summary>
        private async Task CancelActiveHardwareAsync()
        {
            if (_paymentCts != null && !_paymentCts.IsCancellationRequested) _paymentCts.Cancel();

            try
            {
                if (_currentPaymentType == PAYMENT_TYPES.POS)
                {
                    if (MainViewModel.Instance.Device.PosType == POS_TYPES.PAVO) await PavoHandlers.CancelPaymentAsync();
                    else if (MainViewModel.Instance.Device.PosType == POS_TYPES.HUGIN)
                    {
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
    }
}
