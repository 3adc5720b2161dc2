using SelfUI.Enums;

namespace SelfUI.Models
{
    /// <summary>
    /// Plain holder without change notification or any check on the margin values.
    /// </summary>
    public class PrinterModel
    {
        public PRINTER_TYPES Type { get; set; }

        public int MarginX { get; set; }

        public int MarginY { get; set; }
    }
}
