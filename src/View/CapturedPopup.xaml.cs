/*
 * Code-behind for the popup that shows captured photos and sends the final image to the printer,
 * closing itself after a 120-second idle countdown. A one-second DispatcherTimer started on Loaded
 * counts RemainTime down, and any mouse press resets it. The print button renders the print image,
 * runs an AI animation for SELFIDREAM, saves the original and a margin-shifted copy as JPEG,
 * checks paper on the DNP or Kodak handler, then prints and closes with DialogResult true. Most
 * failure paths restart the timer so the countdown resumes, and the close button can ask for
 * confirmation before clearing the session.
 */
using System;
using System.Linq;
using System.Windows;
using SelfUI.Base;
using NMT.Wpf.Controls;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.ViewModel;
using System.Windows.Input;
using SelfUI.Utilities;
using System.Threading.Tasks;
using SelfUI.Models; // ImageProcessResponse için gerekli
using Manager.DnpHandlers;
using Manager.KodakHandlers;
using System.Drawing.Imaging;
using System.Drawing; // Graphics ve ImageFormat için gerekli

namespace SelfUI.View
{
    /// <summary>
    /// Interaction logic for CapturedPopup.xaml
    /// </summary>
    public partial class CapturedPopup : BasePopup
    {
        /// <summary>
        /// Created once in Window_Loaded and set back to null in Window_Unloaded; the other
        /// handlers null-check it because it may already be gone.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer Timer { get; set; }
        /// <summary>
        /// Seconds left before the popup closes itself; set to 120 here and again on every mouse
        /// press and on a cancelled close.
        /// </summary>
        public int RemainTime = 0;

        // Yazıcı Kilidi: Aynı anda ikinci bir baskı komutu gitmesini engeller
        private bool _isPrinting = false;

        /// <summary>
        /// MainViewModel.Instance is the shared state that every handler below reads and changes,
        /// so it is also the binding source.
        /// </summary>
        public CapturedPopup()
        {
            InitializeComponent();
            this.DataContext = MainViewModel.Instance;
            RemainTime = 120;
        }

        /// <summary>
        /// Preview routing sees every mouse press inside the popup, even one a child control
        /// handles, so any touch restarts the full 120-second wait.
        /// </summary>
        protected override void OnPreviewMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);

            RemainTime = 120;
            // Metni güncelle
            if (CountdownText != null)
                CountdownText.Text = RemainTime.ToString();
        }

        // Suppress large downward/leftward swipe events to prevent app closure
        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the event handled stops the window from visibly bouncing when a touch pan
            // goes past its limit.
            e.Handled = true;
        }

        #region EVENTS
        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The null check keeps a repeated Loaded event from creating a second timer that would
            // tick twice per second.
            if (Timer == null)
            {
                Timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                Timer.Tick += Timer_Tick;
                Timer.Start();
            }
        }

        [LogAspect]
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching Tick and nulling the timer lets a later Loaded build a fresh one.
            if (Timer != null)
            {
                Timer.Stop();
                Timer.Tick -= Timer_Tick; // Bellek sızıntısını önle
                Timer = null;
            }
            Player.Play(SOUND_TYPES.CLICK);
        }

        [LogAspect]
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Called once per second; with RemainTime at 120 the popup closes on the 120th tick.
            this.RemainTime--;

            if (this.RemainTime <= 0)
            {
                if (this.Timer != null)
                    this.Timer.Stop();

                // Setting DialogResult on a window shown with ShowDialog closes it, and false
                // tells the caller nothing was printed.
                this.DialogResult = false;
                return;
            }

            // Geri şayımı güncelle
            if (CountdownText != null)
                CountdownText.Text = this.RemainTime.ToString();
        }

        [LogAspect]
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // Eğer zaten yazdırma işlemi yapılıyorsa, yenisini başlatma (Teknik İdae Koruması)
            if (_isPrinting) return;
            // The handler runs on the UI thread and sets the flag before its first await, so a
            // second click during the awaited render sees true and returns.
            _isPrinting = true;

            try // Finally bloğu ile kilidin açıldığından emin oluyoruz
            {
                // Stopping the countdown keeps the popup from closing itself during a long render
                // or print.
                if (this.Timer != null)
                    this.Timer.Stop();

                Player.Play(SOUND_TYPES.PRINT);

                // AI Afet Başlatıyoruz
                ImageProcessResponse printResult = null;

                // Only SELFIDREAM shows the AI overlay and animation; other menus render in the
                // background with no overlay.
                if (MainViewModel.Instance.Menu.Type == MENU_TYPES.SELFIDREAM)
                {
                    // This must be Visible before StartAiTextAnimation runs, because that loop
                    // only continues while the value is Visible.
                    MainViewModel.Instance.IsAiProcessingVisiable = Visibility.Visible;

                    // Kaba metin animasyonu
                    this.StartAiTextAnimation();

                    // Asenkron olarak render et (Arayüz Donmasın)
                    await Task.Run(() => printResult = MainViewModel.Instance.GeneratePrint(false));

                    // Collapsing the overlay also ends the text animation, on its next check up to
                    // 3.5 seconds later.
                    MainViewModel.Instance.IsAiProcessingVisiable = Visibility.Collapsed;
                }
                else
                {
                    // For PASSPHOTO GeneratePrint is skipped and printResult stays null, so the
                    // next check passes and the code relies on OrginalPrintImage already being
                    // set.
                    await Task.Run(() => { if (MainViewModel.Instance.Menu.Type != MENU_TYPES.PASSPHOTO) printResult = MainViewModel.Instance.GeneratePrint(false); });
                }

                // A null result counts as success here; only a non-null result with Success false
                // stops the print.
                if (printResult != null && !printResult.Success)
                {
                    _isPrinting = false; // Hata varsa kilidi aç
                    if (this.Timer != null) this.Timer.Start();
                    var notifyPopup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, printResult.Message, 4);
                    notifyPopup.ShowDialog();
                    return;
                }

                // With no image there is nothing to print, so the timer restarts and the popup
                // stays open with no message.
                if (MainViewModel.Instance.OrginalPrintImage == null)
                {
                    _isPrinting = false; // Resim yoksa kilidi aç
                    if (this.Timer != null) this.Timer.Start();
                    return;
                }

                // Both JPEG saves below share these settings, at quality 100.
                var encoder = ImageCodecInfo.GetImageDecoders().FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
                var encoderParameters = new EncoderParameters(1);
                encoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)100);

                // Save Orginal Print Image
                MainViewModel.Instance.OrginalPrintImage.Save(MainViewModel.Instance.OrginalPrintImagePath, encoder, encoderParameters);

                // The margins make the canvas larger than the image, and where the image is drawn
                // depends on the printer type.
                int marginX = MainViewModel.Instance.Device.Printer.MarginX;
                int marginY = MainViewModel.Instance.Device.Printer.MarginY;

                // Example: a 1800x1200 image with marginX 20 and marginY 10 gives a 1820x1210
                // white canvas.
                using (var bitmap = new Bitmap(MainViewModel.Instance.OrginalPrintImage.Width + marginX, MainViewModel.Instance.OrginalPrintImage.Height + marginY))
                {
                    // Sets the bitmap's DPI metadata to 300 without changing its pixel size.
                    bitmap.SetResolution(300, 300);
                    using (var graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.Clear(System.Drawing.Color.White);
                        // With DNP the image is drawn at (20,10) and the free space lies on the
                        // left and top. With Kodak it is drawn at (20,0), so the 10 spare rows end
                        // up at the bottom. Any other printer type leaves the canvas blank white.
                        switch (MainViewModel.Instance.Device.Printer.Type)
                        {
                            case PRINTER_TYPES.DNP:
                                graphics.DrawImage(MainViewModel.Instance.OrginalPrintImage, new Rectangle(marginX, marginY, MainViewModel.Instance.OrginalPrintImage.Width, MainViewModel.Instance.OrginalPrintImage.Height));
                                break;
                            case PRINTER_TYPES.KODAK:
                                graphics.DrawImage(MainViewModel.Instance.OrginalPrintImage, new Rectangle(marginX, 0, MainViewModel.Instance.OrginalPrintImage.Width, MainViewModel.Instance.OrginalPrintImage.Height));
                                break;
                        }
                    }

                    // For Kodak the 1820x1210 canvas is rotated a quarter turn to 1210x1820 before
                    // saving.
                    if (MainViewModel.Instance.Device.Printer.Type == PRINTER_TYPES.KODAK)
                        bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);

                    // The printer handlers below receive this shifted file, not the original.
                    bitmap.Save(MainViewModel.Instance.ShiftedPrintImagePath, encoder, encoderParameters);
                }

                // Menu types not listed in the switch keep false.
                var frame = false;
                switch (MainViewModel.Instance.Menu.Type)
                {
                    case MENU_TYPES.FILMARK:
                    case MENU_TYPES.PASSPHOTO:
                    case MENU_TYPES.SELFILOOP:
                    case MENU_TYPES.SELFIWAVE:
                    case MENU_TYPES.SELFIPRIME:
                    case MENU_TYPES.SELFIMIX:
                    case MENU_TYPES.SELFICUTE:
                    case MENU_TYPES.SELFI4CUT:
                    case MENU_TYPES.SELFICARD:
                    // Menus in this group pass frame false to the printer handler.
                    case MENU_TYPES.SELFIDREAM: // AI renderı zaten panoyu içinde oluşturuyor
                        frame = false;
                        break;
                    case MENU_TYPES.CARIBOU_STYLE:
                    case MENU_TYPES.SELFIBOOM:
                    case MENU_TYPES.SELFIROLL:
                    case MENU_TYPES.SELFIRETRO:
                    case MENU_TYPES.VINTAGE:
                    case MENU_TYPES.SELFILOVE:
                        // Menus in this group pass frame true to the printer handler.
                        frame = true;
                        break;
                }

                // The DNP and Kodak branches follow the same steps: check the printer, retry a
                // paper count of zero, close the session, print, then either upload and close the
                // popup or show an error and resume the countdown.
                switch (MainViewModel.Instance.Device.Printer.Type)
                {
                    case PRINTER_TYPES.DNP:
                        var checkResult = DnpHandler.Check();

                        if (checkResult.Success)
                        {
                            var paper = checkResult.Count;
                            var repeat = 0;

                            // A count of zero is retried up to three more times, so Check runs at
                            // most four times. A failed retry stops the loop and the last count is
                            // kept.
                            while (paper == 0 && repeat < 3)
                            {
                                repeat++;
                                var res = DnpHandler.Check();
                                if (res.Success) paper = res.Count;
                                else break;
                            }

                            // RemainPaper is only updated with a positive count, so a reading that
                            // stays at zero leaves the stored value as it was.
                            if (paper > 0)
                                MainViewModel.Instance.Device.RemainPaper = paper;

                            // The session is closed before Print is called, so it is closed even
                            // when printing then fails.
                            MainViewModel.Instance.CloseSession();
                            var printCount = MainViewModel.Instance.Menu.Count;
                            // The copy count comes from the selected menu.
                            var printerResult = DnpHandler.Print(MainViewModel.Instance.ShiftedPrintImagePath, printCount, frame);

                            if (printerResult.Success)
                            {
                                // İşlem BAŞARILIYSA Supabase'e URL gönder.
                                MainViewModel.Instance.UploadImageAsync();

                                var popup = new PrinterPopup { };
                                popup.ShowDialog();

                                MainViewModel.Instance.ShowSliderPage();
                                // The success dialog has already closed by this point, and
                                // DialogResult true now closes this popup as well.
                                this.DialogResult = true;
                            }
                            else
                            {
                                LogHandler.Log($"Dnp Printer Hata: {printerResult.Message}", true);
                                var popup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, printerResult.Message, 5);
                                popup.ShowDialog();
                                // After a failed print the popup stays open with its countdown
                                // running, so the user can try again.
                                if (this.Timer != null) this.Timer.Start();
                            }
                        }
                        else
                        {
                            LogHandler.Log($"Dnp Printer Hata: {checkResult.Message}", true);
                            var popup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, checkResult.Message, 5);
                            popup.ShowDialog();
                            if (this.Timer != null) this.Timer.Start();
                        }
                        break;
                    case PRINTER_TYPES.KODAK:
                        var kodakCheck = KodakHandler.Check();

                        if (kodakCheck.Success)
                        {
                            // Same paper retry as the DNP branch, using KodakHandler.Check.
                            var paper = kodakCheck.Count;
                            var repeat = 0;

                            while (paper == 0 && repeat < 3)
                            {
                                repeat++;
                                var res = KodakHandler.Check();
                                if (res.Success) paper = res.Count;
                                else break;
                            }

                            if (paper > 0)
                                MainViewModel.Instance.Device.RemainPaper = paper;

                            // As with DNP, the session is closed before printing is attempted.
                            MainViewModel.Instance.CloseSession();
                            var printCount = MainViewModel.Instance.Menu.Count;
                            var printerResult = KodakHandler.Print(MainViewModel.Instance.ShiftedPrintImagePath, printCount, frame);

                            if (printerResult.Success)
                            {
                                // İşlem BAŞARILIYSA Supabase'e URL gönder.
                                MainViewModel.Instance.UploadImageAsync();

                                var popup = new PrinterPopup { };
                                popup.ShowDialog();

                                MainViewModel.Instance.ShowSliderPage();
                                this.DialogResult = true;
                            }
                            else
                            {
                                LogHandler.Log($"Kodak Printer Hata: {printerResult.Message}", true);
                                var popup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, printerResult.Message, 5);
                                popup.ShowDialog();
                                if (this.Timer != null) this.Timer.Start();
                            }
                        }
                        else
                        {
                            LogHandler.Log($"Kodak Printer Hata: {kodakCheck.Message}", true);
                            var popup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, kodakCheck.Message, 5);
                            popup.ShowDialog();
                            if (this.Timer != null) this.Timer.Start();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere, including a JPEG save or a printer call, ends here. The AI
                // overlay is hidden so the animation loop stops, and the countdown restarts.
                LogHandler.Log($"An error occurred during the print process: {ex.Message}", false);
                MainViewModel.Instance.IsAiProcessingVisiable = Visibility.Collapsed;
                if (this.Timer != null) this.Timer.Start();
                // The error popup is shown with an empty message.
                var notifyPopup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, string.Empty, 4);
                notifyPopup.ShowDialog();
            }
            finally
            {
                // [KRİTİK] İşlem bitince (Hata da olsa basım bitince) kilidi her zaman açıyoruz!
                _isPrinting = false;
            }
        }

        // Yapay Zeka Beklerken İzleyiciyi Eğlendirecek Animasyon
        private async void StartAiTextAnimation()
        {
            // The phrases cycle in order for as long as the overlay is visible.
            var phrases = new System.Collections.Generic.List<string>
            {
                "Yüz hatları analiz ediliyor...",
                "Dijital 3D modelleme başlatıldı...",
                "Işık ve gölge hesaplanıyor...",
                "Renk paleti uygulanıyor...",
                "Harika görünüyorsun, son rötüşlar yapılıyor..."
            };

            // index % 5 wraps around, so the sixth pass shows the first phrase again.
            int index = 0;
            // This method is async void and not awaited, so the loop runs alongside the render and
            // ends on the first check after the overlay is collapsed.
            while (MainViewModel.Instance.IsAiProcessingVisiable == Visibility.Visible)
            {
                // The first phrase is set immediately, and each next one appears 3.5 seconds
                // later.
                MainViewModel.Instance.AiProcessingText = phrases[index % phrases.Count];
                index++;
                await Task.Delay(3500); // Yazılar 3.5 saniyede bir değişir
            }
        }

        [LogAspect]
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.Timer != null)
                this.Timer.Stop();

            // Only when the camera type is NONE does closing need confirmation and a reset of the
            // captured photos. With any other camera type the popup closes right away.
            if (MainViewModel.Instance.Device.Camera.Type == CAMERA_TYPES.NONE)
            {
                var popup = new ExitPhoneModePopup { };

                var dialogResult = popup.ShowDialog();
                // If the user declines the exit, the countdown starts again from a full 120
                // seconds and the popup stays open.
                if (dialogResult == false)
                {
                    this.RemainTime = 120;
                    if (CountdownText != null)
                        CountdownText.Text = RemainTime.ToString();

                    if (this.Timer != null)
                        this.Timer.Start();

                    return;
                }

                // Clears the captured photos and the preview, then regenerates the preview from
                // the now empty list, so the next session starts clean.
                MainViewModel.Instance.Captureds.Clear();
                MainViewModel.Instance.Preview = null;
                MainViewModel.Instance.GeneratePreview(false);
            }

            // Closes the popup, and the caller receives false, meaning nothing was printed.
            this.DialogResult = false;
        }
        #endregion
    }
}
