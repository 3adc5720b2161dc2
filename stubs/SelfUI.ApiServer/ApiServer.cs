// Replacement for SelfUI's remote API server: serves the routes SelfUI.Handlers.ApiHandler calls, over a JSON data file.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SelfUI.ApiServer
{
    /// <summary>
    /// SelfUI uzak API sunucusunun yerine geçen küçük HTTP sunucusu.
    /// Cihaz tabloları ve kuponlar veri dosyasından okunur; loglar, telefon oturumları, baskı kayıtları ve kalan kağıt bellekte (Data içinde) tutulur,
    /// yüklenen dosyalar UploadFolder altına yazılır.
    /// </summary>
    public sealed class ApiServer : IDisposable
    {
        private const string BarcodeAlphabet = "ABCDEFGHJKLMNPRSTUVYZ23456789";
        private readonly HttpListener _listener = new HttpListener();
        private readonly Random _random = new Random();

        /// <summary>
        /// Sunucunun tüm verisi: Tables, Coupons ve çalışırken eklenen Logs, PhoneSessions, PrintedLogs, RemainPaper.
        /// </summary>
        public JObject Data { get; }

        public int Port { get; }

        public string BaseUrl => $"http://127.0.0.1:{Port}/";

        public string UploadFolder { get; }

        /// <summary>
        /// port 0 ise boş bir port seçilir; uploadFolder verilmezse veri dosyasının yanındaki "uploads" klasörü kullanılır.
        /// </summary>
        public ApiServer(string dataFile, int port, string uploadFolder = null)
        {
            Data = JObject.Parse(File.ReadAllText(dataFile));
            Port = port > 0 ? port : FreePort();
            UploadFolder = Path.GetFullPath(uploadFolder ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), "uploads"));
            _listener.Prefixes.Add(BaseUrl);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(ListenAsync);
        }

        public void Stop()
        {
            if (_listener.IsListening)
                _listener.Stop();
        }

        public void Dispose()
        {
            Stop();
            _listener.Close();
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                lock (Data)
                {
                    reply = Route(context.Request);
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is InvalidCastException || ex is FormatException)
            {
                reply = Error(400, "Eksik veya hatalı istek: " + ex.Message);
            }
            catch (Exception ex)
            {
                reply = Error(500, ex.Message);
            }

            try
            {
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.ContentType;
                context.Response.ContentLength64 = reply.Body.Length;
                context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            }
            finally
            {
                context.Response.Close();
            }
        }

        private Reply Route(HttpListenerRequest request)
        {
            string[] segments = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string method = request.HttpMethod;
            int.TryParse(request.QueryString["deviceId"], out int deviceId);

            if (method == "GET" && Is(segments, "api", "ping"))
                return Json(200, new { Status = true, Time = DateTime.Now });
            if (method == "GET" && Is(segments, "api", "devices"))
                return Json(200, Rows("TB_DEVICE").Select(r => new { Id = (int)r["Id"], DeviceName = (string)r["DeviceName"], Location = (string)r["Location"] }));
            if (method == "GET" && Is(segments, "api", "devices", "*", "tables"))
                return DeviceTables(ToInt(segments[2]));
            if (method == "POST" && Is(segments, "api", "devices", "*", "remain-paper"))
                return RemainPaper(ToInt(segments[2]), ReadJson(request));
            if (method == "GET" && Is(segments, "api", "logs", "*", "*"))
                return LogExists(segments[2], segments[3], deviceId);
            if (method == "POST" && Is(segments, "api", "logs", "*"))
                return InsertLog(segments[2], ReadJson(request), deviceId);
            if (method == "GET" && Is(segments, "api", "coupons", "*"))
                return CheckCoupon(segments[2], ToInt(request.QueryString["menuType"]), deviceId);
            if (method == "POST" && Is(segments, "api", "coupons", "*", "use"))
                return UseCoupon(ToInt(segments[2]), deviceId);
            if (method == "POST" && Is(segments, "api", "phone-sessions"))
                return CreatePhoneSession(ReadJson(request));
            if (method == "GET" && Is(segments, "api", "phone-sessions", "*"))
                return PhoneSessionPhotos(segments[2], deviceId);
            if (method == "POST" && Is(segments, "api", "phone-sessions", "*", "photos", "*"))
                return UploadPhonePhoto(segments[2], ToInt(segments[4]), ReadBytes(request));
            if (method == "GET" && segments.Length > 1 && segments[0] == "uploads")
                return UploadedFile(string.Join("/", segments.Skip(1)));
            if (method == "POST" && Is(segments, "api", "printed-logs"))
                return AddPrintedLog(ReadJson(request));
            if (method == "POST" && Is(segments, "api", "uploads", "digital-photo"))
                return SaveUploads(ReadJson(request), "digital", ("Print", ""), ("Camera", "_camera"));
            if (method == "POST" && Is(segments, "api", "uploads", "receipt"))
                return SaveUploads(ReadJson(request), "receipts", ("Receipt", ""));
            if (method == "POST" && Is(segments, "api", "biometric"))
                return Biometric(ReadJson(request));
            if (method == "POST" && Is(segments, "api", "ai-image"))
                return AiImage(ReadJson(request));

            return Error(404, "Bulunamadı: " + method + " " + request.Url.AbsolutePath);
        }

        private Reply DeviceTables(int deviceId)
        {
            if (!DeviceExists(deviceId))
                return Error(404, "Cihaz bulunamadı: " + deviceId);

            var deviceMenuIds = new HashSet<int>(Rows("TB_DEVICE_MENU").Where(r => (int)r["DeviceId"] == deviceId).Select(r => (int)r["Id"]));
            var result = new JObject();
            foreach (var table in ((JObject)Data["Tables"]).Properties())
            {
                IEnumerable<JToken> rows = table.Value;
                if (table.Name == "TB_DEVICE")
                    rows = rows.Where(r => (int)r["Id"] == deviceId);
                else if (rows.Any(r => r["DeviceId"] != null))
                    rows = rows.Where(r => (int)r["DeviceId"] == deviceId);
                else if (rows.Any(r => r["DeviceMenuId"] != null))
                    rows = rows.Where(r => deviceMenuIds.Contains((int)r["DeviceMenuId"]));
                result[table.Name] = new JArray(rows.ToList());
            }
            return Json(200, result);
        }

        private Reply RemainPaper(int deviceId, JObject body)
        {
            if (!DeviceExists(deviceId))
                return Error(404, "Cihaz bulunamadı: " + deviceId);

            int remain = (int)body["RemainPaper"];
            Group("RemainPaper")[deviceId.ToString()] = remain;
            return Json(200, new { Status = true, RemainPaper = remain });
        }

        private Reply LogExists(string table, string guid, int deviceId)
        {
            if (!DeviceExists(deviceId))
                return Error(404, "Cihaz bulunamadı: " + deviceId);

            return Json(200, new { Exists = FindLog(table, guid) != null });
        }

        private Reply InsertLog(string table, JObject row, int deviceId)
        {
            if (!DeviceExists(deviceId))
                return Error(404, "Cihaz bulunamadı: " + deviceId);
            string guid = (string)row["Guid"];
            if (string.IsNullOrWhiteSpace(guid))
                return Error(400, "Kayıtta Guid yok.");

            if (FindLog(table, guid) == null)
                List(Group("Logs"), table).Add(row);
            return Json(200, new { Status = true });
        }

        private JToken FindLog(string table, string guid)
        {
            return List(Group("Logs"), table).FirstOrDefault(r => string.Equals((string)r["Guid"], guid, StringComparison.OrdinalIgnoreCase));
        }

        private Reply CheckCoupon(string code, int menuType, int deviceId)
        {
            if (!DeviceExists(deviceId))
                return Error(404, "Cihaz bulunamadı: " + deviceId);
            var coupon = Coupons().FirstOrDefault(c => string.Equals((string)c["Barcode"], code.Trim(), StringComparison.OrdinalIgnoreCase));
            if (coupon == null)
                return Error(404, "Kupon bulunamadı: " + code);

            var menuTypes = (coupon["MenuTypes"] as JArray)?.Select(t => (int)t).ToList() ?? new List<int>();
            bool valid = (int)coupon["IsActive"] == 1 && !(bool)coupon["Used"] && (menuTypes.Count == 0 || menuTypes.Contains(menuType));
            return Json(200, new { Id = (int)coupon["Id"], Barcode = (string)coupon["Barcode"], Discount = (int)coupon["Discount"], IsActive = valid ? 1 : 0 });
        }

        private Reply UseCoupon(int couponId, int deviceId)
        {
            if (!DeviceExists(deviceId))
                return Error(404, "Cihaz bulunamadı: " + deviceId);
            var coupon = Coupons().FirstOrDefault(c => (int)c["Id"] == couponId);
            if (coupon == null)
                return Error(404, "Kupon bulunamadı: " + couponId);
            if ((bool)coupon["Used"] || (int)coupon["IsActive"] != 1)
                return Error(409, "Kupon geçersiz veya kullanılmış.");

            coupon["Used"] = true;
            coupon["UsedDeviceId"] = deviceId;
            coupon["UsedAt"] = DateTime.Now;
            return Json(200, new { Status = true });
        }

        private Reply CreatePhoneSession(JObject body)
        {
            if (!Guid.TryParse((string)body["Id"], out Guid id))
                return Error(400, "Geçersiz oturum.");
            int deviceId = (int)body["DeviceId"];
            int photoCount = (int)body["PhotoCount"];
            if (!DeviceExists(deviceId))
                return Error(404, "Cihaz bulunamadı: " + deviceId);
            if (photoCount < 1)
                return Error(400, "Fotoğraf sayısı geçersiz.");

            Group("PhoneSessions")[id.ToString()] = new JObject
            {
                ["DeviceId"] = deviceId,
                ["PhotoCount"] = photoCount,
                ["Created"] = DateTime.Now,
                ["Photos"] = new JObject()
            };
            return Json(200, new { Status = true });
        }

        private Reply PhoneSessionPhotos(string sessionId, int deviceId)
        {
            var session = PhoneSession(sessionId);
            if (session == null || (int)session["DeviceId"] != deviceId)
                return Error(404, "Oturum bulunamadı: " + sessionId);

            var photos = ((JObject)session["Photos"]).Properties()
                .Select(p => new { Index = int.Parse(p.Name), Image = (string)p.Value })
                .OrderBy(p => p.Index);
            return Json(200, photos);
        }

        private Reply UploadPhonePhoto(string sessionId, int index, byte[] bytes)
        {
            var session = PhoneSession(sessionId);
            if (session == null)
                return Error(404, "Oturum bulunamadı: " + sessionId);
            if (index < 1 || index > (int)session["PhotoCount"])
                return Error(400, "Fotoğraf sırası 1 ile " + session["PhotoCount"] + " arasında olmalı.");
            if (!IsImage(bytes))
                return Error(400, "Geçersiz fotoğraf.");

            string image = "uploads/" + Save("phone", $"{Guid.Parse(sessionId)}_{index}", bytes);
            session["Photos"][index.ToString()] = image;
            return Json(200, new { Status = true, Index = index, Image = image });
        }

        private JToken PhoneSession(string sessionId)
        {
            return Guid.TryParse(sessionId, out Guid id) ? Group("PhoneSessions")[id.ToString()] : null;
        }

        private Reply UploadedFile(string relativePath)
        {
            string path = Path.GetFullPath(Path.Combine(UploadFolder, relativePath));
            if (!path.StartsWith(UploadFolder + Path.DirectorySeparatorChar) || !File.Exists(path))
                return Error(404, "Dosya bulunamadı: " + relativePath);

            byte[] bytes = File.ReadAllBytes(path);
            string type = path.EndsWith(".png") ? "image/png" : path.EndsWith(".jpg") ? "image/jpeg" : "application/octet-stream";
            return new Reply(200, bytes, type);
        }

        private Reply AddPrintedLog(JObject body)
        {
            int deviceId = (int)body["DeviceId"];
            if (!DeviceExists(deviceId))
                return Error(404, "Cihaz bulunamadı: " + deviceId);

            string barcode = NewBarcode();
            body["Barcode"] = barcode;
            body["Created"] = DateTime.Now;
            List(Data, "PrintedLogs").Add(body);
            return Json(200, new { Status = true, Barcode = barcode });
        }

        private string NewBarcode()
        {
            var used = new HashSet<string>(List(Data, "PrintedLogs").Select(r => (string)r["Barcode"]).Concat(Coupons().Select(c => (string)c["Barcode"])), StringComparer.OrdinalIgnoreCase);
            string barcode;
            do
            {
                barcode = new string(Enumerable.Range(0, 8).Select(_ => BarcodeAlphabet[_random.Next(BarcodeAlphabet.Length)]).ToArray());
            }
            while (used.Contains(barcode));
            return barcode;
        }

        private Reply SaveUploads(JObject body, string folder, params (string Field, string Suffix)[] files)
        {
            string deviceName = (string)body["DeviceName"];
            if (!Rows("TB_DEVICE").Any(r => (string)r["DeviceName"] == deviceName))
                return Error(404, "Cihaz bulunamadı: " + deviceName);
            string name = Path.GetFileName((string)body["FileName"] ?? string.Empty);
            if (string.IsNullOrWhiteSpace(name))
                return Error(400, "Dosya adı yok.");

            var saved = new List<string>();
            foreach (var file in files)
            {
                string text = (string)body[file.Field];
                if (string.IsNullOrEmpty(text) && file.Suffix.Length > 0)
                    continue;
                byte[] bytes = FromBase64(text);
                if (bytes == null)
                    return Error(400, file.Field + " geçerli base64 değil.");
                saved.Add("uploads/" + Save(folder, name + file.Suffix, bytes));
            }
            return Json(200, new { Status = true, Files = saved });
        }

        private Reply Biometric(JObject body)
        {
            int deviceId = (int)body["DeviceId"];
            if (!DeviceExists(deviceId))
                return Error(404, "Cihaz bulunamadı: " + deviceId);
            string resized = Resize(FromBase64((string)body["Photo"]), ToInt((string)body["Width"]), ToInt((string)body["Height"]));
            if (resized == null)
                return Error(400, "Fotoğraf veya boyut geçersiz.");

            return Json(200, new { Status = true, Base64Captured = resized, Base64Email = resized });
        }

        private Reply AiImage(JObject body)
        {
            int deviceId = (int)body["DeviceId"];
            if (!DeviceExists(deviceId))
                return Error(404, "Cihaz bulunamadı: " + deviceId);
            string resized = Resize(FromBase64((string)body["Image"]), (int)body["Width"], (int)body["Height"]);
            if (resized == null)
                return Error(400, "Fotoğraf veya boyut geçersiz.");

            return Json(200, new { Status = true, Image = resized });
        }

        /// <summary>
        /// Fotoğrafı istenen boyuta getirip JPEG base64 döner; fotoğraf ya da boyut geçersizse null.
        /// </summary>
        private static string Resize(byte[] bytes, int width, int height)
        {
            if (!IsImage(bytes) || width < 1 || height < 1 || width > 10000 || height > 10000)
                return null;

            using (var input = new MemoryStream(bytes))
            using (var source = Image.FromStream(input))
            using (var target = new Bitmap(width, height))
            using (var output = new MemoryStream())
            {
                using (var g = Graphics.FromImage(target))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(source, 0, 0, width, height);
                }
                target.Save(output, ImageFormat.Jpeg);
                return Convert.ToBase64String(output.ToArray());
            }
        }

        private static bool IsImage(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return false;
            try
            {
                using (var ms = new MemoryStream(bytes))
                using (Image.FromStream(ms))
                    return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private string Save(string folder, string name, byte[] bytes)
        {
            string ext = bytes.Length > 3 && bytes[0] == 0x89 && bytes[1] == 'P' ? ".png" : bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? ".jpg" : ".bin";
            Directory.CreateDirectory(Path.Combine(UploadFolder, folder));
            File.WriteAllBytes(Path.Combine(UploadFolder, folder, name + ext), bytes);
            return folder + "/" + name + ext;
        }

        private bool DeviceExists(int deviceId)
        {
            return Rows("TB_DEVICE").Any(r => (int)r["Id"] == deviceId);
        }

        private JArray Rows(string table)
        {
            return Data["Tables"]?[table] as JArray ?? new JArray();
        }

        private JArray Coupons()
        {
            return Data["Coupons"] as JArray ?? new JArray();
        }

        private JObject Group(string name)
        {
            return (JObject)(Data[name] ?? (Data[name] = new JObject()));
        }

        private static JArray List(JObject parent, string name)
        {
            return (JArray)(parent[name] ?? (parent[name] = new JArray()));
        }

        private static bool Is(string[] segments, params string[] pattern)
        {
            return segments.Length == pattern.Length && pattern.Select((p, i) => p == "*" || p == segments[i]).All(x => x);
        }

        private static int ToInt(string text)
        {
            return int.TryParse(text, out int value) ? value : 0;
        }

        private static byte[] FromBase64(string text)
        {
            try
            {
                return string.IsNullOrEmpty(text) ? null : Convert.FromBase64String(text);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static byte[] ReadBytes(HttpListenerRequest request)
        {
            using (var ms = new MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static JObject ReadJson(HttpListenerRequest request)
        {
            return JObject.Parse(Encoding.UTF8.GetString(ReadBytes(request)));
        }

        private static Reply Json(int status, object value)
        {
            return new Reply(status, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)), "application/json; charset=utf-8");
        }

        private static Reply Error(int status, string message)
        {
            return Json(status, new { Status = false, Message = message });
        }

        private sealed class Reply
        {
            public Reply(int status, byte[] body, string contentType)
            {
                Status = status;
                Body = body;
                ContentType = contentType;
            }

            public int Status { get; }
            public byte[] Body { get; }
            public string ContentType { get; }
        }
    }
}
