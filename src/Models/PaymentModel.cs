using SelfUI.Enums;

namespace SelfUI.Models
{
    /// <summary>
    /// Plain holder without change notification; AcceptMenuPopup switches on Type to choose the
    /// payment page.
    /// </summary>
    public class PaymentModel
    {
        public PAYMENT_TYPES Type { get; set; }
    }
}
