/*
 * Counts the TCP bytes sent and received by the process named "selfui" through a kernel ETW trace,
 * keeps the totals per calendar month, and saves them to a JSON file under local application data.
 * InitializeAndStart loads the saved totals, zeroing them if they belong to another month, and
 * then starts the trace on a background task. The trace callbacks add to the shared counters while
 * callers read them, so all counter access goes through Interlocked. GetAndSyncTotalUsageMB
 * handles the month rollover and saves before reporting, StopMonitoring saves and then ends the
 * trace, and _fileLock serializes every file read and write.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;

namespace SelfUI.Handlers
{
    public static class KioskNetworkMonitor
    {
        /// <summary>
        /// Assigned on the background task; disposing it from StopMonitoring ends the blocking
        /// event loop in RunEtwSession.
        /// </summary>
        private static Microsoft.Diagnostics.Tracing.Session.TraceEventSession _session;
        private static long _totalBytesSent = 0;
        private static long _totalBytesReceived = 0;

        private static readonly object _fileLock = new object();

        private static readonly string _folderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelfUI", "Settings"
        );
        private static readonly string _filePath = Path.Combine(_folderPath, "TB_NETWORK_USAGE.json");

        /// <summary>
        /// Month the counters belong to; SyncToDisk stamps it into the file and
        /// GetAndSyncTotalUsageMB compares against it.
        /// </summary>
        private static int _activeYear = DateTime.Now.Year;
        private static int _activeMonth = DateTime.Now.Month;

        /// <summary>
        /// Shape of the JSON file; Year and Month let a load discard totals from an earlier month.
        /// </summary>
        private class UsageState
        {
            public int Year { get; set; }
            public int Month { get; set; }
            public long SentBytes { get; set; }
            public long ReceivedBytes { get; set; }
        }

        /// <summary>
        /// Loading runs before the trace starts, so its plain assignments cannot overwrite bytes
        /// already added by callbacks.
        /// </summary>
        public static void InitializeAndStart()
        {
            LoadOrResetState();
            // Arka planda başlat
            Task.Run(() => RunEtwSession("selfui"));
        }

        public static void StopMonitoring()
        {
            // Saves first so the latest counts persist after the session is gone.
            SyncToDisk();
            _session?.Dispose();
        }

        public static double GetAndSyncTotalUsageMB()
        {
            DateTime now = DateTime.Now;
            // Example: active month is March and the call comes in April, so both counters become
            // 0 and April is stamped before the save below.
            if (now.Year != _activeYear || now.Month != _activeMonth)
            {
                Interlocked.Exchange(ref _totalBytesSent, 0);
                Interlocked.Exchange(ref _totalBytesReceived, 0);
                _activeYear = now.Year;
                _activeMonth = now.Month;
                LogHandler.Log("Yeni aya girildi. Ağ kullanım sayacı sıfırlandı.", false);
            }

            // Gösterimden önce disk'e de yaz
            SyncToDisk();

            long send = Interlocked.Read(ref _totalBytesSent);
            long recv = Interlocked.Read(ref _totalBytesReceived);

            // Divides by 1024 × 1024; for example, 2,097,152 sent plus 1,048,576 received gives
            // 3.0.
            return (send + recv) / 1048576.0;
        }

        private static void LoadOrResetState()
        {
            try
            {
                lock (_fileLock)
                {
                    if (File.Exists(_filePath))
                    {
                        string json = File.ReadAllText(_filePath);
                        var state = JsonConvert.DeserializeObject<UsageState>(json);
                        if (state != null)
                        {
                            // Totals are restored only for the same year and month; a missing file
                            // or null result leaves the counters at zero.
                            if (state.Year == DateTime.Now.Year && state.Month == DateTime.Now.Month)
                            {
                                _totalBytesSent = state.SentBytes;
                                _totalBytesReceived = state.ReceivedBytes;
                            }
                            else
                            {
                                _totalBytesSent = 0;
                                _totalBytesReceived = 0;
                                LogHandler.Log("Geçmiş aya ait internet kullanımı bulundu, yeni ay için sayaç 0'dan başlıyor.", false);
                            }
                        }
                    }
                }
                // Writes back even when the file was absent or stale, so the file then holds the
                // current month.
                SyncToDisk();
            }
            catch (Exception ex)
            {
                LogHandler.Log("Ağ geçmişi yüklenirken hata oluştu: " + ex.Message, false);
            }
        }

        private static void SyncToDisk()
        {
            try
            {
                long send = Interlocked.Read(ref _totalBytesSent);
                long recv = Interlocked.Read(ref _totalBytesReceived);

                var state = new UsageState
                {
                    Year = _activeYear,
                    Month = _activeMonth,
                    SentBytes = send,
                    ReceivedBytes = recv
                };

                lock (_fileLock)
                {
                    // Creates the settings folder on the first save.
                    if (!Directory.Exists(_folderPath)) Directory.CreateDirectory(_folderPath);
                    string json = JsonConvert.SerializeObject(state, Newtonsoft.Json.Formatting.Indented);
                    File.WriteAllText(_filePath, json);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("Ağ tüketimi JSON'a kaydedilemedi: " + ex.Message, false);
            }
        }

        private static void RunEtwSession(string targetProcessName)
        {
            try
            {
                using (_session = new Microsoft.Diagnostics.Tracing.Session.TraceEventSession("SelfiKioskNetworkSession", TraceEventSessionOptions.Create))
                {
                    // Enables only the TCP/IP kernel events, with no stack capture.
                    _session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP,
                                                 KernelTraceEventParser.Keywords.None);

                    _session.Source.Kernel.TcpIpRecv += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.TcpIpTraceData data)
                    {
                        // Events from every other process are ignored; the name match ignores
                        // case.
                        if (data.ProcessName.Equals(targetProcessName, StringComparison.OrdinalIgnoreCase))
                        {
                            Interlocked.Add(ref _totalBytesReceived, data.size);
                        }
                    };

                    _session.Source.Kernel.TcpIpSend += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.TcpIpSendTraceData data)
                    {
                        if (data.ProcessName.Equals(targetProcessName, StringComparison.OrdinalIgnoreCase))
                        {
                            Interlocked.Add(ref _totalBytesSent, data.size);
                        }
                    };

                    // Blocks this background thread while dispatching events until the session is
                    // disposed, and then the using block ends.
                    _session.Source.Process();
                }
            }
            catch (Exception ex)
            {
                // Kernel sessions need administrator rights; if the session fails, the counters
                // keep their loaded values but stop growing.
                LogHandler.Log("ETW Monitor Başlatılamadı: " + ex.Message, false);
            }
        }
    }
}
