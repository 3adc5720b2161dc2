using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelfUI.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SelfUI.Handlers
{
    /// <summary>
    /// Uzak API istemcisi.
    /// Cihaz verileri, loglar, kuponlar, telefon yüklemeleri, baskı kayıtları ve görüntü işleme için sunucuyla konuşur.
    /// Sunucu adresi App.config içindeki "ApiUrl" ayarından okunur.
    /// </summary>
    public static class ApiHandler
    {
        /// <summary>
        /// One client is shared by every call for the life of the process. Requests without their
        /// own token fall back to the client's default timeout.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();
        private static string _baseUrl;

        /// <summary>
        /// Telefondan yüklenen bir fotoğraf: sırası ve indirme adresi.
        /// </summary>
        public class PhonePhoto
        {
            public int Index { get; set; }
            public string Image { get; set; }
        }

        /// <summary>
        /// Sunucu adresi ("/" ile biter). Atanmadıysa App.config "ApiUrl" ayarı kullanılır.
        /// </summary>
        public static string BaseUrl
        {
            get
            {
                // An assigned value wins over App.config, and assigning null falls back to
                // App.config again. Surrounding spaces and every trailing "/" are cut before one
                // "/" is added, so " .../app// " becomes ".../app/". Paths such as "api/ping" then
                // join without a doubled or missing separator.
                string url = _baseUrl ?? ConfigurationManager.AppSettings["ApiUrl"];
                // An empty result leaves every request URI relative. _client has no BaseAddress
                // set, so each call throws, and the surrounding catch turns that into false or
                // null.
                if (string.IsNullOrWhiteSpace(url))
                    return string.Empty;
                return url.Trim().TrimEnd('/') + "/";
            }
            set
            {
                _baseUrl = value;
            }
        }

        /// <summary>
        /// Fotoğraflara basılan alan adı metni (örn. "site.com").
        /// </summary>
        public static string DomainName
        {
            get
            {
                if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out Uri uri))
                    return string.Empty;
                // The scheme and the trailing "/" are dropped, while the port and path prefix
                // stay. Authority "host:8080" with path "/app/" gives "host:8080/app", and a
                // root-only base gives just "host". An empty BaseUrl fails TryCreate and yields
                // "".
                return (uri.Authority + uri.AbsolutePath).TrimEnd('/');
            }
        }

        /// <summary>
        /// QR bağlantılarının başı: "/" ile biten sunucu adresi.
        /// </summary>
        public static string DomainURL => BaseUrl;

        /// <summary>
        /// Sunucuya erişim olup olmadığını kontrol eder.
        /// </summary>
        /// <returns>Erişim var mı</returns>
        [LogAspect]
        public static async Task<bool> CheckInternetAsync()
        {
            try
            {
                // The 5-second token limits only this probe. On expiry the cancellation exception
                // becomes false in the catch, and any non-2xx answer also gives false.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                using (var response = await _client.GetAsync(BaseUrl + "api/ping", cts.Token).ConfigureAwait(false))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("CheckInternet: sunucuya ulaşılamadı. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Kurulumda seçilecek cihazların listesini getirir (Id, DeviceName).
        /// </summary>
        /// <returns>Cihaz listesi veya null</returns>
        [LogAspect]
        public static Task<List<dynamic>> GetDeviceListAsync()
        {
            // Children() yields the elements of a JSON array, or the properties if the reply is an
            // object. A failed call gives null, not an empty list.
            return SendAsync(HttpMethod.Get, "api/devices", null, t => t.Children().Cast<dynamic>().ToList());
        }

        /// <summary>
        /// Cihazın tüm tablolarını getirir: tablo adı → satırlar.
        /// </summary>
        /// <param name="deviceId">Cihaz ID</param>
        /// <returns>Tablolar veya null</returns>
        [LogAspect]
        public static Task<Dictionary<string, JArray>> GetDeviceTablesAsync(int deviceId)
        {
            return SendAsync(HttpMethod.Get, $"api/devices/{deviceId}/tables", null, t => t.ToObject<Dictionary<string, JArray>>());
        }

        /// <summary>
        /// Log kaydının sunucuda olup olmadığını Guid ile kontrol eder.
        /// </summary>
        [LogAspect]
        public static Task<bool> IsLogExistsAsync(string tableName, string guid, int deviceId)
        {
            // Both segments are escaped, so a name or guid containing "/" or "?" stays a single
            // path segment. A missing "Exists" field and a failed request both give false.
            return SendAsync(HttpMethod.Get, $"api/logs/{Uri.EscapeDataString(tableName)}/{Uri.EscapeDataString(guid)}?deviceId={deviceId}", null, t => t.Value<bool>("Exists"));
        }

        /// <summary>
        /// Log kaydını sunucuya gönderir.
        /// </summary>
        [LogAspect]
        public static Task<bool> InsertLogAsync(string tableName, Dictionary<string, object> row, int deviceId)
        {
            return SendAsync(HttpMethod.Post, $"api/logs/{Uri.EscapeDataString(tableName)}?deviceId={deviceId}", row, IsSuccess);
        }

        /// <summary>
        /// Kupon kodunu kontrol eder. Bilinmeyen kodda null; IsActive == 1 ise geçerlidir.
        /// </summary>
        [LogAspect]
        public static Task<BarcodeModel> CheckBarcodeAsync(int menuType, string barcode, int deviceId)
        {
            // A null barcode becomes "", and surrounding spaces are trimmed before escaping, so a
            // scanned code with trailing whitespace is sent without it.
            return SendAsync(HttpMethod.Get, $"api/coupons/{Uri.EscapeDataString((barcode ?? string.Empty).Trim())}?menuType={menuType}&deviceId={deviceId}", null, t => t.ToObject<BarcodeModel>());
        }

        /// <summary>
        /// Kuponu kullanıldı olarak işaretler.
        /// </summary>
        [LogAspect]
        public static Task<bool> UseBarcodeAsync(int barcodeId, int deviceId)
        {
            // The empty object serializes to "{}", so this POST carries a JSON body; null would
            // send it with no content.
            return SendAsync(HttpMethod.Post, $"api/coupons/{barcodeId}/use?deviceId={deviceId}", new { }, IsSuccess);
        }

        /// <summary>
        /// Telefondan fotoğraf yükleme oturumu açar.
        /// </summary>
        [LogAspect]
        public static Task<bool> CreatePhoneQrAsync(Guid id, int deviceId, int photoCount)
        {
            return SendAsync(HttpMethod.Post, "api/phone-sessions", new { Id = id, DeviceId = deviceId, PhotoCount = photoCount }, IsSuccess);
        }

        /// <summary>
        /// Oturuma telefondan yüklenen fotoğrafları getirir.
        /// </summary>
        /// <returns>Fotoğraf listesi veya null</returns>
        [LogAspect]
        public static Task<List<PhonePhoto>> CheckPhoneQrAsync(Guid id, int deviceId)
        {
            return SendAsync(HttpMethod.Get, $"api/phone-sessions/{id}?deviceId={deviceId}", null, t => t.ToObject<List<PhonePhoto>>());
        }

        /// <summary>
        /// Telefondan yüklenen fotoğrafı indirir.
        /// </summary>
        /// <param name="image">Fotoğrafın adresi (tam ya da sunucuya göre)</param>
        /// <returns>Fotoğraf baytları veya null</returns>
        [LogAspect]
        public static async Task<byte[]> DownloadPhonePhotoAsync(string image)
        {
            try
            {
                // Only an absolute http or https address is used as given; the "http" prefix
                // matches both. A relative path, or an absolute URI with another scheme, is
                // appended to BaseUrl with its leading "/" removed. A null image throws on
                // TrimStart and comes back as null.
                string url = Uri.TryCreate(image, UriKind.Absolute, out Uri uri) && uri.Scheme.StartsWith("http") ? image : BaseUrl + image.TrimStart('/');
                using (var response = await _client.GetAsync(url).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                        return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    LogHandler.Log($"DownloadPhonePhoto: {url} → {(int)response.StatusCode}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("DownloadPhonePhoto HATA: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Basılan fotoğrafı kaydeder ve üzerine basılacak barkodu alır.
        /// </summary>
        /// <returns>Barkod veya null</returns>
        [LogAspect]
        public static Task<string> AddPrintedLogAsync(string deviceName, Guid imageId, string menuName, string fileName, string email, int deviceId)
        {
            var body = new { DeviceName = deviceName, ImageId = imageId, MenuName = menuName, FileName = fileName, Email = email, DeviceId = deviceId };
            return SendAsync(HttpMethod.Post, "api/printed-logs", body, t => t.Value<string>("Barcode"));
        }

        /// <summary>
        /// Baskı ve kamera görüntüsünü dijital fotoğraf olarak yükler.
        /// </summary>
        [LogAspect]
        public static Task<bool> UploadDigitalPhotoAsync(string printBase64, string cameraBase64, string fileName, string deviceName)
        {
            var body = new { Print = printBase64, Camera = cameraBase64, FileName = fileName, DeviceName = deviceName };
            return SendAsync(HttpMethod.Post, "api/uploads/digital-photo", body, IsSuccess);
        }

        /// <summary>
        /// POS fişini yükler.
        /// </summary>
        [LogAspect]
        public static Task<bool> UploadReceiptAsync(string receiptBase64, string fileName, string deviceName)
        {
            var body = new { Receipt = receiptBase64, FileName = fileName, DeviceName = deviceName };
            return SendAsync(HttpMethod.Post, "api/uploads/receipt", body, IsSuccess);
        }

        /// <summary>
        /// Kalan kağıt sayısını sunucuya bildirir.
        /// </summary>
        [LogAspect]
        public static Task<bool> UpdateRemainPaperAsync(int deviceId, int remainPaper)
        {
            return SendAsync(HttpMethod.Post, $"api/devices/{deviceId}/remain-paper", new { RemainPaper = remainPaper }, IsSuccess);
        }

        /// <summary>
        /// Biyometrik fotoğrafı sunucuda işletir.
        /// </summary>
        /// <returns>Status, Base64Captured, Base64Email alanlarını taşıyan sonuç veya null</returns>
        [LogAspect]
        public static Task<JObject> ProcessBiometricPhotoAsync(int deviceId, string photoBase64, string decupeCode, string width, string height, string p3, string p4, string tagText, string logoBase64, string photoUrl)
        {
            var body = new { DeviceId = deviceId, Photo = photoBase64, DecupeCode = decupeCode, Width = width, Height = height, P3 = p3, P4 = p4, TagText = tagText, Logo = logoBase64, PhotoUrl = photoUrl };
            // A reply that is a JSON array or a bare value gives null, the same as a failed call.
            return SendAsync(HttpMethod.Post, "api/biometric", body, t => t as JObject);
        }

        /// <summary>
        /// Yapay zeka görseli üretir.
        /// </summary>
        /// <returns>Base64 görsel veya null</returns>
        [LogAspect]
        public static Task<string> GenerateAiImageAsync(int deviceId, int menuType, string imageBase64, int width, int height)
        {
            var body = new { DeviceId = deviceId, MenuType = menuType, Image = imageBase64, Width = width, Height = height };
            return SendAsync(HttpMethod.Post, "api/ai-image", body, t => t.Value<string>("Image"));
        }

        /// <summary>
        /// A missing "Status" field reads as false. A reply that is not a JSON object makes the
        /// string indexer throw, which SendAsync also turns into false.
        /// </summary>
        private static bool IsSuccess(JToken token)
        {
            return token.Value<bool>("Status");
        }

        /// <summary>
        /// İsteği gönderir, JSON cevabı okur; hata ya da başarısız cevapta loglar ve varsayılan değeri döner.
        /// </summary>
        private static async Task<T> SendAsync<T>(HttpMethod method, string path, object body, Func<JToken, T> read)
        {
            try
            {
                using (var request = new HttpRequestMessage(method, BaseUrl + path))
                {
                    // GET calls pass null and so send no content.
                    if (body != null)
                        request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

                    using (var response = await _client.SendAsync(request).ConfigureAwait(false))
                    {
                        // The body is read before the status check so that error responses are
                        // logged with their text.
                        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode)
                        {
                            LogHandler.Log($"API {method} {path} → {(int)response.StatusCode} {text}");
                            return default(T);
                        }
                        // An empty 2xx body returns default (null, or false for the bool calls)
                        // instead of letting JToken.Parse throw. A shape mismatch inside read is
                        // caught below.
                        return string.IsNullOrWhiteSpace(text) ? default(T) : read(JToken.Parse(text));
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts, JSON parse errors and exceptions from read all end
                // here. Callers of SendAsync only ever get default(T), never an exception.
                LogHandler.Log($"API {method} {path} HATA: {ex.Message}");
                return default(T);
            }
        }
    }
}
