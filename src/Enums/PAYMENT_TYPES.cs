/*
 * Names payment kinds; the first two are 1 and 2, 3 and 4 have no member, and the rest run from 5
 * to 7.
 */
namespace SelfUI.Enums
{
    public enum PAYMENT_TYPES
    {
        CASH = 1,
        POS,
        BARCODE = 5,
        FLASK,
        IRAQ
    }
}
