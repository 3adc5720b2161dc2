/*
 * Names menu kinds whose values are explicit, unique and not contiguous, so the order of
 * declaration doesn't set any value.
 */
namespace SelfUI.Enums
{
    public enum MENU_TYPES
    {
        CARIBOU_STYLE = 17,
        FILMARK = 3,
        PASSPHOTO = 9,
        SELFIBOOM = 46,
        SELFILOOP = 47,
        SELFIWAVE = 48,
        SELFIPRIME = 49,
        SELFIMIX = 50,
        SELFICUTE = 51,
        SELFIROLL = 52,
        SELFI4CUT = 53,
        SELFICARD = 54,
        SELFIRETRO = 55,
        SELFILOVE = 57,
        /// <summary>
        /// This member is declared after the one valued 57 yet holds 56, which changes nothing
        /// because every value is explicit.
        /// </summary>
        VINTAGE = 56,
        SELFIDREAM = 58,
        SELFIBOX = 61,
        SELFIMAX = 62,
        SELFIPOP = 63,
        SELFILAB = 64

    }
}
