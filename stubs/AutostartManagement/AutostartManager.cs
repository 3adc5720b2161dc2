// Stand-in for the AutostartManagement library, which no registry here serves: registers the exe
// to start with the user's session under HKCU\Software\Microsoft\Windows\CurrentVersion\Run.
using Microsoft.Win32;

namespace AutostartManagement
{
    /// <summary>
    /// Uygulamayı kullanıcı oturumuyla birlikte başlatır.
    /// </summary>
    public class AutostartManager
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private readonly string _appName;
        private readonly string _exePath;
        private readonly bool _overwrite;

        public AutostartManager(string appName, string exePath, bool overwrite)
        {
            _appName = appName;
            _exePath = exePath;
            _overwrite = overwrite;
        }

        /// <summary>
        /// Kayıt yoksa ekler; başka bir yolla kayıtlıysa yalnızca overwrite true iken değiştirir.
        /// </summary>
        public void EnableAutostart()
        {
            string command = "\"" + _exePath + "\"";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                var existing = key.GetValue(_appName) as string;
                if (existing == null || (_overwrite && existing != command))
                    key.SetValue(_appName, command);
            }
        }
    }
}
