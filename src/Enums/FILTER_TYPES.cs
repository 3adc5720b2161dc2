/*
 * Names seven image filters numbered 1 to 7, so the default value 0 matches none.
 */
namespace SelfUI.Enums
{
    public enum FILTER_TYPES
    {
        NORMAL = 1,
        RETRO,
        FILM,
        ROSE,
        VINTAGE,
        TEAL,
        FADE
    }
}
