// Stand-in for the Hugin card terminal handler of the Manager library (no terminal here):
// every payment is declined unless a test sets HuginHandler.ApprovePayments.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Manager.HuginHandlers
{
    /// <summary>
    /// Hugin ödeme sonucu.
    /// </summary>
    public class HuginPaymentResult
    {
        public bool IsSuccess { get; set; }

        public string Card { get; set; }

        public string TerminalId { get; set; }

        public string BatchNo { get; set; }

        public string AuthorizationCode { get; set; }

        public string Date { get; set; }

        public string Time { get; set; }

        public string ReferanceNo { get; set; }

        public string MerchantId { get; set; }

        public string AcquirerId { get; set; }

        public string PaymentType { get; set; }
    }

    /// <summary>
    /// Hugin POS terminali: bağlantı, ödeme ve iptal; sonuç PaymentHandler olayıyla gelir.
    /// </summary>
    public static class HuginHandler
    {
        private static readonly Random Random = new Random();
        private static bool _pending;

        public static event EventHandler<HuginPaymentResult> PaymentHandler;

        public static bool IsConnected { get; set; }

        /// <summary>
        /// Testler içindir: true iken ödemeler onaylanır, yoksa reddedilir.
        /// </summary>
        public static bool ApprovePayments { get; set; }

        public static void Init()
        {
            IsConnected = false;
            _pending = false;
        }

        public static Task ConnectAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            IsConnected = true;
            return Task.CompletedTask;
        }

        public static void Payment(double amount)
        {
            if (!IsConnected)
                return;
            _pending = true;
            Task.Run(() =>
            {
                if (!_pending)
                    return; // ödeme iptal edildi
                _pending = false;

                var result = new HuginPaymentResult { IsSuccess = ApprovePayments && amount > 0 };
                if (result.IsSuccess)
                {
                    DateTime now = DateTime.Now;
                    result.Card = "4***********" + Random.Next(1000, 10000);
                    result.TerminalId = "HGN" + Environment.MachineName;
                    result.BatchNo = now.ToString("yyMMdd"); // gün sonu yapılmadığından gün başına bir grup
                    result.AuthorizationCode = Random.Next(100000, 1000000).ToString();
                    result.Date = now.ToString("dd.MM.yyyy");
                    result.Time = now.ToString("HH:mm:ss");
                    result.ReferanceNo = now.ToString("yyMMddHHmmss");
                    result.MerchantId = "SELFUI";
                    result.AcquirerId = "0";
                    result.PaymentType = "SATIŞ";
                }
                PaymentHandler?.Invoke(null, result);
            });
        }

        public static void Cancel()
        {
            _pending = false;
        }

        public static void Disconnect()
        {
            _pending = false;
            IsConnected = false;
        }
    }
}
