// Replacement for SelfUI's remote API server: command-line start of ApiServer.
using System;
using System.IO;
using System.Threading;

namespace SelfUI.ApiServer
{
    public static class Program
    {
        /// <summary>
        /// Kullanım: SelfUI.ApiServer.exe [port (varsayılan 5080)] [veri dosyası (varsayılan exe yanındaki data.json)]
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");

            using (var server = new ApiServer(dataFile, port))
            using (var stop = new ManualResetEventSlim())
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                server.Start();
                Console.WriteLine($"SelfUI API sunucusu çalışıyor: {server.BaseUrl} (veri: {dataFile}, yüklemeler: {server.UploadFolder}). Durdurmak için Ctrl+C.");
                stop.Wait();
            }
        }
    }
}
