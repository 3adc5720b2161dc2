/*
 * Names eight sound kinds numbered implicitly from 0 to 7 in order of declaration.
 */
namespace SelfUI.Enums
{
    public enum SOUND_TYPES
    {
        CLICK,
        CASH,
        BARCODE,
        CAMERA,
        PRINT,
        POS,
        QR,
        SHUTTER
    }
}
