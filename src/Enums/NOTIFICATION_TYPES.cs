/*
 * Names notification kinds numbered implicitly from 0 to 3, so the default value is the first
 * member.
 */
namespace SelfUI.Enums
{
    public enum NOTIFICATION_TYPES
    {
        PaymentSuccess,
        PaymentAbort,
        BarcodeError,
        SystemError
    }
}
