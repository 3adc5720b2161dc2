/*
 * Shows or hides the Windows taskbar by finding the Shell_TrayWnd window and calling ShowWindow on
 * it with the standard hide or show command; the class cannot be instantiated, and the window
 * handle is looked up afresh on each call.
 */
using System.Runtime.InteropServices;

namespace SelfUI.Utilities
{
    public class Taskbar
    {
        protected static int Handle
        {
            get
            {
                return FindWindow("Shell_TrayWnd", "");
            }
        }
        private Taskbar()
        { }

        public static void Show()
        {
            ShowWindow(Handle, SW_SHOW);
        }

        public static void Hide()
        {
            ShowWindow(Handle, SW_HIDE);
        }

        const int SW_HIDE = 0;
        const int SW_SHOW = 1;

        [DllImport("user32.dll")]
        private static extern int FindWindow(string className, string windowText);
        [DllImport("user32.dll")]
        private static extern int ShowWindow(int hwnd, int command);
    }
}
