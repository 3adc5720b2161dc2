/*
 * Names two POS kinds, 1 and 2, so the default value 0 matches neither.
 */
namespace SelfUI.Enums
{
    public enum POS_TYPES
    {
        HUGIN = 1,
        PAVO
    }
}
