// Stand-in for the AutoUpdater.NET library, which no registry here serves: reads the XML app-cast
// (<item><version>..</version><url>..</url></item>), compares it with the installed version,
// and downloads and starts the update.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;

namespace AutoUpdaterDotNET
{
    /// <summary>
    /// Güncelleme kipi.
    /// </summary>
    public enum Mode
    {
        Normal,
        ForcedDownload
    }

    /// <summary>
    /// Güncelleme denetiminin sonucu; hata olursa Error doludur.
    /// </summary>
    public class UpdateInfoEventArgs : EventArgs
    {
        public Exception Error { get; set; }

        public bool IsUpdateAvailable { get; set; }

        public string CurrentVersion { get; set; }

        public Version InstalledVersion { get; set; }

        public string DownloadURL { get; set; }
    }

    /// <summary>
    /// Uygulama güncelleyici.
    /// </summary>
    public static class AutoUpdater
    {
        public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        public static bool Synchronous { get; set; }

        public static bool Mandatory { get; set; }

        /// <summary>
        /// ReportErrors, Mandatory, OpenDownloadPage and UpdateMode are only stored; nothing in
        /// this stub reads them, whereas AutoUpdater.NET uses them to shape its prompts and
        /// dialogs.
        /// </summary>
        public static bool ReportErrors { get; set; }

        public static bool RunUpdateAsAdmin { get; set; }

        public static bool OpenDownloadPage { get; set; }

        public static Mode UpdateMode { get; set; }

        /// <summary>
        /// Uygulama bildirimini okur ve CheckForUpdateEvent olayını çağırır; assembly null ise başlangıç derlemesi alınır.
        /// </summary>
        public static void Start(string appCast, Assembly myAssembly = null)
        {
            Assembly assembly = myAssembly ?? Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
            if (Synchronous)
                Check(appCast, assembly);
            else
                Task.Run(() => Check(appCast, assembly));
        }

        /// <summary>
        /// Güncellemeyi geçici klasöre indirir ve başlatır.
        /// </summary>
        public static bool DownloadUpdate(UpdateInfoEventArgs args)
        {
            // The file is downloaded silently to the temp folder and started at once. true only
            // means the download and the process start did not throw. AutoUpdater.NET instead
            // shows its download dialog and returns that dialog's result.
            try
            {
                var uri = new Uri(args.DownloadURL);
                string fileName = Path.GetFileName(uri.LocalPath);
                string target = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(fileName) ? "SelfUIUpdate.exe" : fileName);
                using (var client = new WebClient())
                    client.DownloadFile(uri, target);

                var start = new ProcessStartInfo(target) { UseShellExecute = true };
                if (RunUpdateAsAdmin)
                    start.Verb = "runas";
                Process.Start(start);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Update download failed: " + ex.Message);
                return false;
            }
        }

        private static void Check(string appCast, Assembly assembly)
        {
            var args = new UpdateInfoEventArgs { InstalledVersion = assembly.GetName().Version };
            try
            {
                var doc = new XmlDocument();
                using (var client = new WebClient())
                    doc.LoadXml(client.DownloadString(appCast));

                XmlNode item = doc.SelectSingleNode("//item");
                string version = item?.SelectSingleNode("version")?.InnerText.Trim();
                if (string.IsNullOrEmpty(version))
                    throw new InvalidDataException("Güncelleme bildiriminde sürüm yok.");

                args.CurrentVersion = version;
                args.DownloadURL = item.SelectSingleNode("url")?.InnerText.Trim();
                args.IsUpdateAvailable = new Version(version) > args.InstalledVersion;
            }
            catch (Exception ex)
            {
                args.Error = ex;
            }
            CheckForUpdateEvent?.Invoke(args);
        }
    }
}
