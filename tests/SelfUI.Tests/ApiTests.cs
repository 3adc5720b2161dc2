/*
 * Runs the kiosk's ApiHandler and LocalDBHandler against the live ApiServer from ApiFixture. Most
 * tests first seed local tables for device 1 with SaveTablesDataAsJsonAsync. They then write local
 * .jsonl logs and call SyncDatabaseAsync. Finally they check both the local files and the server's
 * in-memory Data. xUnit runs tests in one collection one after another, but they share a server
 * and a data folder. Assertions on server counts only hold while no other test writes the same log
 * table.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SelfUI.Enums;
using SelfUI.Handlers;
using Xunit;

namespace SelfUI.Tests
{
    [Collection("api")]
    public class ApiTests
    {
        private readonly ApiFixture _api;

        public ApiTests(ApiFixture api)
        {
            _api = api;
        }

        [Fact]
        public async Task BootSetupStoresEncryptedTablesThatGetDeviceReads()
        {
            // Pulls device 1's tables from the server and writes them locally. Finding no plain
            // device name in TB_DEVICE.json shows that the stored file is not plain text, yet
            // GetDevice still reads it back.
            await LocalDBHandler.SaveTablesDataAsJsonAsync(1);

            string stored = File.ReadAllText(Path.Combine(LocalDBHandler.dataPath, "TB_DEVICE.json"));
            Assert.DoesNotContain("SELFUI-DEMO-01", stored);
            Assert.True(LocalDBHandler.IsDeviceJsonExists());

            var device = LocalDBHandler.GetDevice();
            Assert.Equal(1, device.Id);
            Assert.Equal("SELFUI-DEMO-01", device.DeviceName);
            Assert.Equal(PRINTER_TYPES.DNP, device.Printer.Type);
            var passPhoto = device.Menus.Single(m => m.Type == MENU_TYPES.PASSPHOTO);
            Assert.Equal(250, passPhoto.Price);
            Assert.Contains(passPhoto.Payments, p => p.Type == PAYMENT_TYPES.CASH);
            Assert.Contains(passPhoto.Payments, p => p.Type == PAYMENT_TYPES.POS);
            Assert.NotEmpty(passPhoto.Countries);
            Assert.Equal(1, LocalDBHandler.GetDeviceId());
        }

        [Fact]
        public async Task UnknownDeviceLeavesStoredDataAlone()
        {
            await LocalDBHandler.SaveTablesDataAsJsonAsync(1);

            // Device 999 is not in the server data. The second save must leave device 1's files
            // untouched, and the API itself returns null for it.
            await LocalDBHandler.SaveTablesDataAsJsonAsync(999);

            Assert.Equal(1, LocalDBHandler.GetDeviceId());
            Assert.Null(await ApiHandler.GetDeviceTablesAsync(999));
        }

        [Fact]
        public async Task SyncPushesSalesLogsAndKeepsWhatWasNotPushed()
        {
            await LocalDBHandler.SaveTablesDataAsJsonAsync(1);
            var menu = LocalDBHandler.GetDevice().Menus.First();

            LocalDBHandler.AddCash(1, menu, 100, false, false);
            LocalDBHandler.AddCreditCard(1, menu, 150, "4444", "T1", "1", "A1", "01.01.2026", "10:00", "R1", "M1", "AQ", "SALE", 1, "VISA", false, false);
            LocalDBHandler.AddBarcode(1, menu.Name, "INDIRIM50", "COUPON");
            LocalDBHandler.AddMenuUsage(1, menu.Name);
            string usagePath = Path.Combine(LocalDBHandler.dataPath, "TB_LOG_MENU_USAGE.jsonl");
            // This hand-written line has only a DeviceId. After sync it is the only line left,
            // while the entry from AddMenuUsage is gone.
            File.AppendAllText(usagePath, "{\"DeviceId\":1}" + Environment.NewLine);

            await LocalDBHandler.SyncDatabaseAsync();

            // Cash, card and barcode files that were fully pushed are deleted, not emptied.
            Assert.False(File.Exists(Path.Combine(LocalDBHandler.dataPath, "TB_LOG_ACCOUNTING_CASH.jsonl")));
            Assert.False(File.Exists(Path.Combine(LocalDBHandler.dataPath, "TB_LOG_ACCOUNTING_CARD.jsonl")));
            Assert.False(File.Exists(Path.Combine(LocalDBHandler.dataPath, "TB_LOG_ACCOUNTING_BARCODE.jsonl")));
            Assert.Equal(new[] { "{\"DeviceId\":1}" }, File.ReadAllLines(usagePath));
            // Exactly one cash log holds only because no other test in the collection adds cash.
            Assert.Single(_api.Server.Data["Logs"]["TB_LOG_ACCOUNTING_CASH"]);
            File.Delete(usagePath);
        }

        [Fact]
        public async Task SyncKeepsSalesLoggedWhileItRunsAndSkipsBrokenLines()
        {
            await LocalDBHandler.SaveTablesDataAsJsonAsync(1);
            string bootPath = Path.Combine(LocalDBHandler.dataPath, "TB_LOG_BOOT.jsonl");
            string countryPath = Path.Combine(LocalDBHandler.dataPath, "TB_LOG_COUNTRY_USAGE.jsonl");
            // A truncated JSON line that cannot be parsed. Sync must skip it and leave it in the
            // file, while the valid AddBoot entry beside it is pushed.
            File.AppendAllText(bootPath, "{\"Guid\":\"12" + Environment.NewLine);
            LocalDBHandler.AddBoot(1, "TEST");
            int added = 0;
            for (; added < 30; added++)
                LocalDBHandler.AddCountryUsage(1, "TR");

            // Entries keep being appended while sync runs. After a second sync the file is gone,
            // and the server count equals every entry added. Entries written during the first sync
            // must be neither lost nor sent twice.
            var sync = Task.Run(() => LocalDBHandler.SyncDatabaseAsync());
            while (!sync.IsCompleted)
            {
                LocalDBHandler.AddCountryUsage(1, "DE");
                added++;
                await Task.Delay(2);
            }
            await sync;

            try
            {
                Assert.Equal(new[] { "{\"Guid\":\"12" }, File.ReadAllLines(bootPath));
            }
            finally
            {
                // Removed even if the assertion fails, so later syncs in other tests do not meet
                // the broken line.
                File.Delete(bootPath);
            }
            await LocalDBHandler.SyncDatabaseAsync();
            Assert.False(File.Exists(countryPath));
            Assert.Equal(added, _api.Server.Data["Logs"]["TB_LOG_COUNTRY_USAGE"].Count());
        }

        [Fact]
        public async Task CouponIsCheckedUsedOnceAndUnknownIsNull()
        {
            // HEDIYE100 comes from data.json and carries a discount of 100.
            var coupon = await ApiHandler.CheckBarcodeAsync((int)MENU_TYPES.SELFIBOOM, "HEDIYE100", 1);
            Assert.Equal(1, coupon.IsActive);
            Assert.Equal(100, coupon.Discount);

            Assert.True(await ApiHandler.UseBarcodeAsync(coupon.Id, 1));
            // A coupon can be used once only. The second use is refused, and afterwards the check
            // reports it inactive.
            Assert.False(await ApiHandler.UseBarcodeAsync(coupon.Id, 1));
            Assert.NotEqual(1, (await ApiHandler.CheckBarcodeAsync((int)MENU_TYPES.SELFIBOOM, "HEDIYE100", 1)).IsActive);
            Assert.NotEqual(1, (await ApiHandler.CheckBarcodeAsync((int)MENU_TYPES.SELFIBOOM, "VESIKALIK20", 1)).IsActive);
            // An unknown code gives null, not an inactive coupon.
            Assert.Null(await ApiHandler.CheckBarcodeAsync((int)MENU_TYPES.SELFIBOOM, "YOKBOYLE", 1));
        }

        [Fact]
        public async Task PhonePhotoPostedIntoSessionIsListedAndDownloaded()
        {
            var id = Guid.NewGuid();
            Assert.True(await ApiHandler.CreatePhoneQrAsync(id, 1, 2));
            // A newly created session lists no photos.
            Assert.Empty(await ApiHandler.CheckPhoneQrAsync(id, 1));

            byte[] photo;
            using (var bitmap = new Bitmap(40, 30))
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                photo = ms.ToArray();
            }
            using (var client = new HttpClient())
            {
                // Posts raw PNG bytes straight to the server's HTTP route, outside ApiHandler, to
                // photo slot 1.
                var response = await client.PostAsync(_api.Server.BaseUrl + "api/phone-sessions/" + id + "/photos/1", new ByteArrayContent(photo));
                Assert.True(response.IsSuccessStatusCode);
            }

            var photos = await ApiHandler.CheckPhoneQrAsync(id, 1);
            Assert.Equal(1, photos.Single().Index);
            // The downloaded bytes must match the upload exactly.
            Assert.Equal(photo, await ApiHandler.DownloadPhonePhotoAsync(photos.Single().Image));
        }

        [Fact]
        public async Task PrintedLogsHandOutDistinctBarcodes()
        {
            // Each printed log gets its own barcode string back, and the server stores both
            // entries, found here by FileName.
            string first = await ApiHandler.AddPrintedLogAsync("SELFUI-DEMO-01", Guid.NewGuid(), "SELFIBOOM", "a", "", 1);
            string second = await ApiHandler.AddPrintedLogAsync("SELFUI-DEMO-01", Guid.NewGuid(), "SELFIBOOM", "b", "", 1);

            Assert.False(string.IsNullOrEmpty(first));
            Assert.NotEqual(first, second);
            Assert.Equal(2, _api.Server.Data["PrintedLogs"].Count(l => (string)l["FileName"] == "a" || (string)l["FileName"] == "b"));
        }

        [Fact]
        public async Task ServerDownGivesNoDataAndKeepsLogs()
        {
            await LocalDBHandler.SaveTablesDataAsJsonAsync(1);
            LocalDBHandler.AddBoot(1, "TEST");
            string bootPath = Path.Combine(LocalDBHandler.dataPath, "TB_LOG_BOOT.jsonl");
            string url = ApiHandler.BaseUrl;
            try
            {
                // Nothing listens on loopback port 1, so every request fails. The calls must
                // report false or null instead of throwing, and the unsent boot log stays on disk.
                ApiHandler.BaseUrl = "http://127.0.0.1:1/";
                Assert.False(await ApiHandler.CheckInternetAsync());
                Assert.Null(await ApiHandler.CheckBarcodeAsync(46, "INDIRIM50", 1));
                await LocalDBHandler.SyncDatabaseAsync();
                Assert.True(File.Exists(bootPath));
            }
            finally
            {
                // Restored in finally so that the rest of the collection reaches the live server
                // again.
                ApiHandler.BaseUrl = url;
            }

            await LocalDBHandler.SyncDatabaseAsync();
            // Once the server is reachable, the kept boot log is pushed and its file deleted.
            Assert.False(File.Exists(bootPath));
        }
    }
}
