/*
 * Names group kinds, and the first six take the values 1 to 6.
 */
namespace SelfUI.Enums
{
    public enum GROUP_TYPES
    {
        ADMIN = 1,
        CINEFOTO,
        SELFIDATE,
        DR,
        CARIBOU,
        BURGER_KING,
        /// <summary>
        /// Numbering restarts at 9 here, so 7 and 8 have no member and the last member is 18.
        /// </summary>
        SELFISTUDIOS = 9,
        TEKNOMATIK,
        COCA_COLA,
        GIV,
        CINESELFIE,
        STARBUCKS,
        VIZE,
        PHOTOCENTER,
        NORREVAN,
        RALVEFEN
    }
}
