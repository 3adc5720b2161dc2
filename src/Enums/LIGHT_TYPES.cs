/*
 * Names three light kinds numbered 1 to 3, so the default value 0 matches none.
 */
namespace SelfUI.Enums
{
    public enum LIGHT_TYPES
    {
        ARDUINO = 1,
        RASPI,
        NONE
    }
}
