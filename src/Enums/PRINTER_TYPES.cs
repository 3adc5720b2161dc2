/*
 * Names two printer kinds, 1 and 2, so the default value 0 matches neither.
 */
namespace SelfUI.Enums
{
    public enum PRINTER_TYPES
    {
        KODAK = 1,
        DNP
    }
}
