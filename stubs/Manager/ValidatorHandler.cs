// Stand-in for the bill validator handler of the Manager library (no cash device here):
// no bill is ever stacked by itself; a test stacks one through CValidator.Stack.
using System;

namespace Manager.ValidatorHandlers
{
    /// <summary>
    /// Para okuyucu işleminin sonucu.
    /// </summary>
    public class ValidatorResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Para okuyucu: açıkken konan her banknot Stacked olayıyla bildirilir.
    /// </summary>
    public class CValidator
    {
        public delegate void StackedEventHandler(object sender, double value);

        public event StackedEventHandler Stacked;

        public bool IsEnabled { get; internal set; }

        /// <summary>
        /// Okuyucuya bir banknot konur; okuyucu kapalıysa kabul edilmez.
        /// </summary>
        public bool Stack(double value)
        {
            if (!IsEnabled || value <= 0)
                return false;
            Stacked?.Invoke(this, value);
            return true;
        }
    }

    /// <summary>
    /// Para okuyucunun bulunması, açılması ve kapatılması.
    /// </summary>
    public static class ValidatorHandler
    {
        public static CValidator Validator { get; } = new CValidator();

        public static void Init()
        {
            Validator.IsEnabled = false;
        }

        public static ValidatorResult Search()
        {
            return new ValidatorResult { Success = true, Message = "Sanal para okuyucu" };
        }

        public static ValidatorResult Connect()
        {
            Validator.IsEnabled = true;
            return new ValidatorResult { Success = true, Message = "Para okuyucu banknot kabulüne açıldı." };
        }

        public static void Disconnect()
        {
            Validator.IsEnabled = false;
        }
    }
}
