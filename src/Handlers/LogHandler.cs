using System;
using System.IO;

namespace SelfUI.Handlers
{
    /// <summary>
    /// Uygulama olaylarını %LOCALAPPDATA%\SelfUI\Logs altındaki günlük dosyasına yazar.
    /// </summary>
    public static class LogHandler
    {
        private static readonly object _lock = new object();

        public static string LogFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI", "Logs");

        /// <summary>
        /// Zaman damgalı bir satır yazar; toast, cihaz hatası gibi öne çıkan kayıtları işaretler.
        /// </summary>
        public static void Log(string message, bool toast = false)
        {
            // Any failure while logging is swallowed, so a call to Log never throws into its
            // caller.
            try
            {
                // The lock keeps concurrent writers from interleaving lines or colliding on the
                // same daily file.
                lock (_lock)
                {
                    Directory.CreateDirectory(LogFolder);
                    string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}{3}", DateTime.Now, toast ? "[!] " : string.Empty, message, Environment.NewLine);
                    // One file per local day, named yyyyMMdd.log; DateTime.Now is read twice, so a
                    // line near midnight can land in the next day's file.
                    File.AppendAllText(Path.Combine(LogFolder, DateTime.Now.ToString("yyyyMMdd") + ".log"), line);
                }
            }
            catch
            {
            }
        }
    }
}
