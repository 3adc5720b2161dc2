// Stand-in for the Pavo card terminal handler of the Manager library (no terminal here):
// every payment is declined unless a test sets PavoHandlers.ApprovePayments.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Manager.PavoHandlers
{
    /// <summary>
    /// Terminalin kimliği.
    /// </summary>
    public class TransactionHandle
    {
        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// Cihaz bilgisi yanıtı.
    /// </summary>
    public class GetDeviceInfoResponse
    {
        public TransactionHandle TransactionHandle { get; set; }
    }

    /// <summary>
    /// Eşleşme yanıtı.
    /// </summary>
    public class PairingResponse
    {
        public bool HasError { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Ödeme yanıtı.
    /// </summary>
    public class PaymentResponse
    {
        public bool IsTimeout { get; set; }

        public TransactionHandle TransactionHandle { get; set; }

        public PaymentData Data { get; set; }
    }

    /// <summary>
    /// Ödemenin ayrıntıları.
    /// </summary>
    public class PaymentData
    {
        public bool isSuccessful { get; set; }

        public string createDate { get; set; }

        public string customerReceiptImage { get; set; }

        public string cardNo { get; set; }

        public string batchNo { get; set; }

        public string authorizationCode { get; set; }

        public string retrievalReferenceNo { get; set; }

        public string merchant { get; set; }

        public string acquirerId { get; set; }

        public string cardReaderSlotText { get; set; }

        public string cardTypeText { get; set; }

        public int cardType { get; set; }
    }

    /// <summary>
    /// Pavo POS terminali: bulma, eşleşme, ödeme, iptal ve gün sonu.
    /// </summary>
    public static class PavoHandlers
    {
        private static readonly Random Random = new Random();
        private static bool _paired;
        private static int _batchNo = 1;
        private static CancellationTokenSource _payment;

        public static string DeviceSerialNumber { get; private set; }

        /// <summary>
        /// Testler içindir: true iken ödemeler onaylanır, yoksa reddedilir.
        /// </summary>
        public static bool ApprovePayments { get; set; }

        public static Task<bool> AutoDiscoverPavoDeviceAsync()
        {
            return Task.FromResult(true);
        }

        public static Task<GetDeviceInfoResponse> GetDeviceInfoAsync()
        {
            DeviceSerialNumber = "PAVO-" + Environment.MachineName;
            return Task.FromResult(new GetDeviceInfoResponse { TransactionHandle = new TransactionHandle { SerialNumber = DeviceSerialNumber } });
        }

        public static Task<PairingResponse> PairDeviceAsync()
        {
            _paired = !string.IsNullOrEmpty(DeviceSerialNumber);
            return Task.FromResult(new PairingResponse { HasError = !_paired, Message = _paired ? "Eşleşme tamamlandı." : "Cihaz bilgisi alınmadan eşleşme yapılamaz." });
        }

        public static async Task<PaymentResponse> StartPaymentAsync(int amount, string description, bool flag)
        {
            var cts = new CancellationTokenSource();
            _payment = cts;
            await Task.Yield(); // terminal yanıtı sonradan gelir; bu arada iptal edilebilir
            Interlocked.CompareExchange(ref _payment, null, cts);

            DateTime now = DateTime.Now;
            var data = new PaymentData { isSuccessful = ApprovePayments && _paired && amount > 0 && !cts.IsCancellationRequested, createDate = now.ToString("s") };
            if (data.isSuccessful)
            {
                data.cardNo = "5***********" + Random.Next(1000, 10000);
                data.batchNo = _batchNo.ToString();
                data.authorizationCode = Random.Next(100000, 1000000).ToString();
                data.retrievalReferenceNo = now.ToString("yyMMddHHmmss");
                data.merchant = "SELFUI";
                data.acquirerId = "0";
                data.cardReaderSlotText = "Temassız";
                data.cardTypeText = "Kredi Kartı";
                data.cardType = 1;
                data.customerReceiptImage = DrawReceipt(amount, description, data);
            }
            return new PaymentResponse { TransactionHandle = new TransactionHandle { SerialNumber = DeviceSerialNumber }, Data = data };
        }

        public static Task<bool> CancelPaymentAsync()
        {
            CancellationTokenSource cts = Interlocked.Exchange(ref _payment, null);
            cts?.Cancel();
            return Task.FromResult(cts != null);
        }

        public static Task EndOfDayAsync()
        {
            _batchNo++;
            return Task.CompletedTask;
        }

        private static string DrawReceipt(int amount, string description, PaymentData data)
        {
            string[] lines =
            {
                "SATIŞ", description, $"TUTAR: {amount} TL", data.cardNo, data.createDate,
                $"ONAY KODU: {data.authorizationCode}", $"GRUP NO: {data.batchNo}", $"TERMİNAL: {DeviceSerialNumber}"
            };
            using (var bitmap = new Bitmap(384, 30 + lines.Length * 28))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericMonospace, 12f))
            using (var ms = new MemoryStream())
            {
                g.Clear(Color.White);
                for (int i = 0; i < lines.Length; i++)
                    g.DrawString(lines[i] ?? "", font, Brushes.Black, 10, 15 + i * 28);
                bitmap.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
