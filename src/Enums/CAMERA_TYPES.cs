/*
 * Names three camera kinds numbered 1 to 3, so the default value 0 matches none.
 */
namespace SelfUI.Enums
{
    public enum CAMERA_TYPES
    {
        CANON = 1,
        LOGITECH,
        NONE
    }
}
