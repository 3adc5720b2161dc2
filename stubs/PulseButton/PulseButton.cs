// Stand-in for the PulseButton library (NMT.Wpf.Controls), which no registry serves:
// a plain WPF Button, so the screens that use it compile and work without the pulse animation.
using System.Windows.Controls;

namespace NMT.Wpf.Controls
{
    /// <summary>
    /// Düğme; asıl kütüphanedeki nabız animasyonu olmadan.
    /// </summary>
    public class PulseButton : Button
    {
    }
}
