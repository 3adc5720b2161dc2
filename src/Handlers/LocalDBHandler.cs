/*
 * Keeps a per-user local store of device configuration and usage logs under dataPath.
 * SaveTablesDataAsJsonAsync fetches device tables from the API and writes each one as an encrypted
 * JSON file. GetDevice and GetDeviceId decrypt those files and build the device from them, caching
 * the result until the next save clears it. The Add* methods append one JSON record per line to
 * .jsonl log files, and SyncDatabaseAsync later pushes those lines to the API and rewrites each
 * file with only the lines that were not pushed. _lockObject serializes access to the log and
 * network-usage files, _cacheLock with _cacheVersion guards the caches, and _syncSemaphore lets
 * only one sync run at a time.
 */
using Newtonsoft.Json;
using SelfUI.Enums;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SelfUI.Handlers
{
    /// <summary>
    /// Local database handler class.
    /// Contains methods for processes related to the local database.
    /// </summary>
    public static class LocalDBHandler
    {
        /// <summary>
        /// Every table, log and network-usage file lives in this folder
        /// (LocalApplicationData\SelfUI\Settings), and file names are built from it plus a table
        /// name and an extension.
        /// </summary>
        public static readonly string dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI", "Settings");

        /// <summary>
        /// Serializes in-process access to the .jsonl log files and TB_NETWORK_USAGE.json. The
        /// per-table .json files written by SaveTablesDataAsJsonAsync and read by
        /// ReadTableDataFromJson are not accessed under this lock.
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Initial and maximum count of 1. SyncDatabaseAsync takes it with a zero timeout, so a
        /// call made while a sync is running returns at once instead of queuing.
        /// </summary>
        private static readonly SemaphoreSlim _syncSemaphore = new SemaphoreSlim(1, 1);

        // ===== Performans Cache'leri =====
        // GetDeviceId() ve GetDevice() sonuçları, TB_DEVICE.json'ın her seferinde diskten okunup
        // çözülmemesi için bellekte tutulur.
        // Invalidation: SaveTablesDataAsJsonAsync sonunda temizlenir.
        private static int? _cachedDeviceId = null;
        /// <summary>
        /// Null means "not cached". GetDevice returns null on any failure and never caches it, so a
        /// failed read is retried from disk on the next call.
        /// </summary>
        private static DeviceModel _cachedDevice = null;
        /// <summary>
        /// Guards only the two cache fields and _cacheVersion. It is kept separate from _lockObject
        /// so cache checks never wait on file I/O.
        /// </summary>
        private static readonly object _cacheLock = new object();
        // Her temizlemede artar: temizlemeden önce başlamış bir okuma, eski veriyi cache'e yazmaz.
        private static int _cacheVersion = 0;

        /// <summary>
        /// Saves tables data as JSON.
        /// </summary>
        /// <param name="deviceId">Device ID</param>
        /// <returns>Task</returns>
        [LogAspect]
        public static async Task SaveTablesDataAsJsonAsync(int deviceId)
        {
            // Every exception is caught and logged, so the caller can't tell from the returned
            // task whether the save succeeded.
            try
            {
                // The result is enumerated as key/value pairs. Each key becomes a file name and
                // each value is serialized as that table's content.
                var apiResult = await ApiHandler.GetDeviceTablesAsync(deviceId).ConfigureAwait(false);

                // A null result returns before any file or the cache is touched, so the previous
                // local data stays in use.
                if (apiResult == null)
                {
                    LogHandler.Log("SaveTablesDataAsJson FAILED → API null döndü.");
                    return;
                }

                // The directory is created here because this can be the first write on a new
                // machine, before any log has been appended.
                if (!Directory.Exists(dataPath))
                    Directory.CreateDirectory(dataPath);

                // Tables are written independently. A table that fails is logged and skipped while
                // the rest are still written, so after a partial failure the folder can hold a mix
                // of new and old tables.
                foreach (var pair in apiResult)
                {
                    string tableName = pair.Key;
                    // The key is used as the file name as it stands, matching
                    // ReadTableDataFromJson: key "TB_DEVICE" becomes TB_DEVICE.json, which
                    // GetDevice and IsDeviceJsonExists look for.
                    string filePath = Path.Combine(dataPath, tableName + ".json");

                    try
                    {
                        // The JSON is produced in full before encryption, so the encrypted string
                        // replaces the whole table. No record is appended.
                        string jsonString = JsonConvert.SerializeObject(pair.Value, Formatting.Indented);
                        string encrypted = EncryptionHelper.Encrypt(jsonString);

                        // Append is false, so an existing file for the table is truncated and
                        // overwritten.
                        using (var writer = new StreamWriter(filePath, false, Encoding.UTF8))
                        {
                            await writer.WriteAsync(encrypted).ConfigureAwait(false);
                        }

                        LogHandler.Log($"{tableName} başarıyla şifrelenerek kaydedildi.");
                    }
                    catch (Exception ex)
                    {
                        LogHandler.Log($"SaveTablesDataAsJson → {tableName} yazılamadı: {ex.Message}");
                    }
                }

                // SYNC sonrası cache'i geçersiz kıl - TB_DEVICE.json dosyası az önce yeni veriyle yeniden yazıldı.
                lock (_cacheLock)
                {
                    // This runs after the loop even if some tables failed, but not if the API call
                    // or directory creation threw, because the outer catch skips it.
                    _cachedDevice = null;
                    _cachedDeviceId = null;
                    // GetDevice and GetDeviceId capture the version before reading files and cache
                    // only if it is unchanged. For example, a reader captures 3, a save bumps it
                    // to 4, and the reader's old data is returned but not cached.
                    _cacheVersion++;
                }
            }
            catch (Exception ex)
            {
                // Also catches a failure from the API call itself, in which case no file is
                // written.
                LogHandler.Log("SaveTablesDataAsJson EXCEPTION: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads a JSON data file.
        /// </summary>
        /// <param name="tableName">Table name</param>
        /// <returns>Data</returns>
        [LogAspect]
        public static DataTable ReadTableDataFromJson(string tableName)
        {
            // Used only with table names, so the path matches the files SaveTablesDataAsJsonAsync
            // writes. A missing file returns null, while decryption or parse failures throw to the
            // caller. GetDevice and GetDeviceId catch these.
            string filePath = Path.Combine(dataPath, tableName + ".json");

            if (!File.Exists(filePath))
                return null;

            string encrypted = File.ReadAllText(filePath);
            string jsonString = EncryptionHelper.Decrypt(encrypted);
            // Callers index the resulting rows by column name, so a column absent from the saved
            // JSON throws when it is accessed.
            return JsonConvert.DeserializeObject<DataTable>(jsonString);
        }

        /// <summary>
        /// Writes data to a JSON Lines file (append mode).
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <param name="data">Data</param>
        [LogAspect]
        static void WriteToJsonLinesFile(string fileName, object data)
        {
            try
            {
                // Log records go to "<name>.jsonl", separate from the encrypted table files. These
                // lines are stored as plain JSON without encryption.
                string filePath = Path.Combine(dataPath, fileName + ".jsonl");
                // Formatting.None keeps each record on one line. SyncDatabaseAsync reads the file
                // line by line and treats each line as one record, so an indented record would be
                // split apart.
                string jsonData = JsonConvert.SerializeObject(data, Formatting.None);
                // The lock covers both the directory check and the append, so a sync that is
                // reading or rewriting the same file can't interleave with this write.
                lock (_lockObject)
                {
                    if (!Directory.Exists(dataPath))
                        Directory.CreateDirectory(dataPath);

                    File.AppendAllText(filePath, jsonData + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                // On failure the record is dropped and only logged. The Add* callers get no
                // signal.
                LogHandler.Log("An error occurred while writing to JSON Lines file. " + ex.Message);
            }
        }

        /// <summary>
        /// Check device json file is exists or not.
        /// </summary>
        /// <returns>Is exists</returns>
        [LogAspect]
        public static bool IsDeviceJsonExists()
        {
            // Checks only that the file exists, not that it decrypts or holds a row, so GetDevice
            // can still return null when this returns true.
            return File.Exists(
                Path.Combine(dataPath, "TB_DEVICE.json")
            );
        }

        /// <summary>
        /// Adds log to database.
        /// </summary>
        [LogAspect]
        public static void AddBarcode(int deviceId, string menuName, string barcode, string barcodeType)
        {
            // SyncDatabaseAsync uses this Guid to ask the API whether the record was already
            // inserted, which keeps repeated pushes of the same line from creating duplicates.
            var guid = Guid.NewGuid();
            // The anonymous type's property names become the JSON keys and later the dictionary
            // keys sent by ApiHandler.InsertLogAsync. Renaming a property changes what the server
            // receives.
            var data = new
            {
                Guid = guid.ToString(),
                DeviceId = deviceId,
                MenuName = menuName,
                Barcode = barcode,
                BarcodeType = barcodeType,
                Created = DateTime.Now,
            };
            // The file name must be one of the names in SyncDatabaseAsync's logTables, or the
            // records are never pushed.
            WriteToJsonLinesFile("TB_LOG_ACCOUNTING_BARCODE", data);
        }

        /// <summary>
        /// Adds log to database.
        /// </summary>
        [LogAspect]
        public static void AddCreditCard(int deviceId, MenuModel menu, int price, string card, string terminal, string batch, string authorization, string date, string time, string referance, string merchant, string acquirer, string paymentType, int cartType, string cartTypeText, bool isExtraPayment, bool isCoupon)
        {
            // Coupon takes precedence over extra payment. With both flags true the name gets only
            // the coupon suffix, and with neither flag it is the plain menu name.
            string menuName = menu.Name;
            if (isCoupon)
                menuName = $"{menu.Name} - Kupon Satışı";
            else if (isExtraPayment)
                menuName = $"{menu.Name} - Teklif Satışı";
            var guid = Guid.NewGuid();
            // Card, terminal, batch and the other POS fields are written as the caller passes
            // them, with no formatting or validation here.
            var data = new
            {
                Guid = guid.ToString(),
                DeviceId = deviceId,
                MenuName = menuName,
                Price = price,
                Card = card,
                Terminal = terminal,
                Batch = batch,
                Authorization = authorization,
                Date = date,
                Time = time,
                Referance = referance,
                Merchant = merchant,
                Acquirer = acquirer,
                PaymentType = paymentType,
                Created = DateTime.Now,
                CartType = cartType,
                CartTypeText = cartTypeText
            };
            // Pushed by SyncDatabaseAsync under the same table name.
            WriteToJsonLinesFile("TB_LOG_ACCOUNTING_CARD", data);
        }

        /// <summary>
        /// Adds log to database.
        /// </summary>
        [LogAspect]
        public static void AddCash(int deviceId, MenuModel menu, int price, bool isExtraPayment, bool isCoupon)
        {
            // Uses the same suffix rule as AddCreditCard, so cash and card logs for the same sale
            // carry the same menu name.
            string menuName = menu.Name;
            if (isCoupon)
                menuName = $"{menu.Name} - Kupon Satışı";
            else if (isExtraPayment)
                menuName = $"{menu.Name} - Teklif Satışı";
            // Each call creates a new Guid, so two identical cash sales are two distinct records
            // for sync.
            var guid = Guid.NewGuid();
            var data = new
            {
                Guid = guid.ToString(),
                DeviceId = deviceId,
                MenuName = menuName,
                Price = price,
                Created = DateTime.Now
            };
            // Pushed by SyncDatabaseAsync under the same table name.
            WriteToJsonLinesFile("TB_LOG_ACCOUNTING_CASH", data);
        }

        /// <summary>
        /// Adds log to database.
        /// </summary>
        [LogAspect]
        public static void AddBoot(int deviceId, string bootType)
        {
            // Same record pattern as the other logs: a fresh Guid, the device id, and a local-time
            // Created stamp.
            var guid = Guid.NewGuid();
            var data = new
            {
                Guid = guid.ToString(),
                DeviceId = deviceId,
                BootType = bootType,
                Created = DateTime.Now
            };
            // Pushed by SyncDatabaseAsync under the same table name.
            WriteToJsonLinesFile("TB_LOG_BOOT", data);
        }

        /// <summary>
        /// Adds log to database.
        /// </summary>
        [LogAspect]
        public static void AddCountryUsage(int deviceId, string countryCode)
        {
            // The country code is stored as given. It is not checked against the device's country
            // table.
            var guid = Guid.NewGuid();
            var data = new
            {
                Guid = guid.ToString(),
                DeviceId = deviceId,
                CountryCode = countryCode,
                Created = DateTime.Now,
            };
            // Pushed by SyncDatabaseAsync under the same table name.
            WriteToJsonLinesFile("TB_LOG_COUNTRY_USAGE", data);
        }

        /// <summary>
        /// Adds log to database.
        /// </summary>
        [LogAspect]
        public static void AddMenuUsage(int deviceId, string menu)
        {
            // The menu is logged by the string the caller passes, not by a MenuModel as in the
            // accounting logs.
            var guid = Guid.NewGuid();
            var data = new
            {
                Guid = guid.ToString(),
                DeviceId = deviceId,
                Menu = menu,
                Created = DateTime.Now
            };
            // Pushed by SyncDatabaseAsync under the same table name.
            WriteToJsonLinesFile("TB_LOG_MENU_USAGE", data);
        }

        /// <summary>
        /// Gets device from database.
        /// </summary>
        /// <returns>Device</returns>
        [LogAspect]
        public static DeviceModel GetDevice()
        {
            // Cache: ilk başarılı okumada dolar.
            // SYNC, TB_DEVICE.json'ı yeniden yazınca bu cache otomatik temizlenir.
            int version;
            // The lock is held only to check the cache and capture the version. The file reads
            // below run outside it, so two concurrent first callers may both build a device and
            // both cache it, with the last one winning.
            lock (_cacheLock)
            {
                if (_cachedDevice != null)
                    return _cachedDevice;
                version = _cacheVersion;
            }

            try
            {
                // Only the first row of TB_DEVICE is used. Its Id is the key used to filter the
                // country, document and group-mapping rows below.
                var deviceTable = ReadTableDataFromJson("TB_DEVICE");
                if (deviceTable == null || deviceTable.Rows.Count == 0)
                    return null;

                var deviceRow = deviceTable.Rows[0];
                int deviceId = Convert.ToInt32(deviceRow["Id"]);

                // Five tables are required: device, language, camera, light and printer. If any
                // one is missing or empty the whole method returns null and nothing is cached.
                var deviceLanguageTable = ReadTableDataFromJson("TB_DEVICE_LANGUAGE");
                if (deviceLanguageTable == null || deviceLanguageTable.Rows.Count == 0)
                    return null;

                var deviceCameraTable = ReadTableDataFromJson("TB_DEVICE_CAMERA");
                if (deviceCameraTable == null || deviceCameraTable.Rows.Count == 0)
                    return null;
                var deviceCameraRow = deviceCameraTable.Rows[0];
                // Camera settings are kept as strings. A DBNull cell becomes an empty string, but
                // a missing column throws and is caught below, making the result null.
                var camera = new CameraModel
                {
                    Type = (CAMERA_TYPES)Convert.ToInt32(deviceCameraRow["CameraType"]),
                    AEMode = deviceCameraRow["AEMode"]?.ToString(),
                    AvFNumber = deviceCameraRow["AvFNumber"]?.ToString(),
                    IsoMode = deviceCameraRow["IsoMode"]?.ToString(),
                    WhiteBalanceMode = deviceCameraRow["WhiteBalanceMode"]?.ToString(),
                    ExposureCompMode = deviceCameraRow["ExposureCompMode"]?.ToString(),
                    ImageQualityMode = deviceCameraRow["ImageQualityMode"]?.ToString(),
                    PictureStyleMode = deviceCameraRow["PictureStyleMode"]?.ToString(),
                    LogitechAntiFlickerMode = deviceCameraRow["LogitechAntiFlickerMode"]?.ToString(),
                    LogitechAutoFocus = deviceCameraRow["LogitechAutoFocus"]?.ToString(),
                    LogitechAutoExposure = deviceCameraRow["LogitechAutoExposure"]?.ToString(),
                    LogitechExposure = deviceCameraRow["LogitechExposure"]?.ToString(),
                    LogitechGain = deviceCameraRow["LogitechGain"]?.ToString(),
                    LogitechAutoWhiteBalance = deviceCameraRow["LogitechAutoWhiteBalance"]?.ToString(),
                    LogitechWhiteBalanceTemperature = deviceCameraRow["LogitechWhiteBalanceTemperature"]?.ToString(),
                    LogitechBrightness = deviceCameraRow["LogitechBrightness"]?.ToString(),
                    LogitechContrast = deviceCameraRow["LogitechContrast"]?.ToString(),
                    LogitechSaturation = deviceCameraRow["LogitechSaturation"]?.ToString(),
                    LogitechSharpness = deviceCameraRow["LogitechSharpness"]?.ToString(),
                    LogitechOrientation = deviceCameraRow["LogitechOrientation"]?.ToString(),
                };

                var deviceLightTable = ReadTableDataFromJson("TB_DEVICE_LIGHT");
                if (deviceLightTable == null || deviceLightTable.Rows.Count == 0)
                    return null;

                // Every light field goes through Convert.ToInt32, so a DBNull or non-numeric cell
                // throws and the whole device comes back null.
                var deviceLightRow = deviceLightTable.Rows[0];
                var light = new LightModel
                {
                    FrontPin = Convert.ToInt32(deviceLightRow["FrontPin"]),
                    BackPin = Convert.ToInt32(deviceLightRow["BackPin"]),
                    TopPin = Convert.ToInt32(deviceLightRow["TopPin"]),
                    InitPin = Convert.ToInt32(deviceLightRow["InitPin"]),
                    OpenFrontPwm = Convert.ToInt32(deviceLightRow["OpenFrontPwm"]),
                    OpenBackPwm = Convert.ToInt32(deviceLightRow["OpenBackPwm"]),
                    OpenTopPwm = Convert.ToInt32(deviceLightRow["OpenTopPwm"]),
                    OpenInitPwm = Convert.ToInt32(deviceLightRow["OpenInitPwm"]),
                    CloseFrontPwm = Convert.ToInt32(deviceLightRow["CloseFrontPwm"]),
                    CloseBackPwm = Convert.ToInt32(deviceLightRow["CloseBackPwm"]),
                    CloseTopPwm = Convert.ToInt32(deviceLightRow["CloseTopPwm"]),
                    CloseInitPwm = Convert.ToInt32(deviceLightRow["CloseInitPwm"]),
                    Type = (LIGHT_TYPES)Convert.ToInt32(deviceLightRow["LightType"])
                };

                var devicePrinterTable = ReadTableDataFromJson("TB_DEVICE_PRINTER");
                if (devicePrinterTable == null || devicePrinterTable.Rows.Count == 0)
                    return null;

                // Only the first printer row is used, and its three columns are required in the
                // same way as the light columns.
                var printer = new PrinterModel
                {
                    Type = (PRINTER_TYPES)Convert.ToInt32(devicePrinterTable.Rows[0]["PrinterType"]),
                    MarginX = Convert.ToInt32(devicePrinterTable.Rows[0]["MarginX"]),
                    MarginY = Convert.ToInt32(devicePrinterTable.Rows[0]["MarginY"])
                };

                var languages = new List<LanguageModel>();
                // All language rows are taken without filtering by device id. The device's current
                // language is picked from this list further down.
                foreach (var row in deviceLanguageTable.Rows.Cast<DataRow>())
                {
                    languages.Add(new LanguageModel
                    {
                        LanguageCode = row["LanguageCode"].ToString(),
                        LanguageId = Convert.ToInt32(row["Id"])
                    });
                }

                // Menus are optional. Without TB_DEVICE_MENU rows the device is still built, with
                // an empty menu list.
                var menus = new List<MenuModel>();
                var deviceMenusTable = ReadTableDataFromJson("TB_DEVICE_MENU");
                if (deviceMenusTable != null && deviceMenusTable.Rows.Count > 0)
                {
                    // Each related table may be null on its own, and every use below checks for
                    // that before selecting from it.
                    var menusTable = ReadTableDataFromJson("TB_MENU");
                    var countriesTable = ReadTableDataFromJson("TB_DEVICE_COUNTRY");
                    var documentsTable = ReadTableDataFromJson("TB_DEVICE_DOCUMENT");
                    var paperOptionsTable = ReadTableDataFromJson("TB_DEVICE_MENU_PAPER");
                    var paymentTypesTable = ReadTableDataFromJson("TB_DEVICE_MENU_PAYMENT");

                    // Each device-menu row is joined to TB_MENU by MenuId. Its own Id is the key
                    // for the paper and payment rows.
                    foreach (var deviceMenuRow in deviceMenusTable.Rows.Cast<System.Data.DataRow>())
                    {
                        int menuId = Convert.ToInt32(deviceMenuRow["MenuId"]);
                        int deviceMenuId = Convert.ToInt32(deviceMenuRow["Id"]);

                        var menuRow = menusTable != null
                            ? menusTable.Select($"Id = {menuId}").FirstOrDefault()
                            : null;
                        // A device-menu whose menu row can't be found, including when TB_MENU is
                        // absent, is skipped without logging.
                        if (menuRow == null) continue;

                        // Type is cast straight from the menu id, so MENU_TYPES values must equal
                        // TB_MENU ids. ShortDesc looks up the key "<Name>_Desc", for example
                        // "Foo_Desc" for a menu named Foo.
                        var menuModel = new MenuModel
                        {
                            Name = menuRow["Name"].ToString(),
                            Discount = Convert.ToBoolean(deviceMenuRow["Discount"]),
                            Email = Convert.ToBoolean(deviceMenuRow["Email"]),
                            Type = (MENU_TYPES)menuId,
                            ShortDesc = LanguageViewModel.Instance.Translate(string.Format("{0}_Desc", menuRow["Name"])),
                            OrderIndex = Convert.ToInt32(menuRow["OrderIndex"]),
                            IsElleza = Convert.ToBoolean(menuRow["IsElleza"]),
                            IsHomePage = Convert.ToBoolean(menuRow["IsHomePage"]),
                            Collection = menuRow["Collection"].ToString(),
                        };

                        // Countries and documents are attached only to the PASSPHOTO menu and are
                        // filtered by device id, not menu id. Documents are loaded only when the
                        // countries table also exists.
                        if (menuModel.Type == MENU_TYPES.PASSPHOTO && countriesTable != null)
                        {
                            foreach (var row in countriesTable.Select($"DeviceId = {deviceId}"))
                            {
                                menuModel.Countries.Add(new CountryModel
                                {
                                    CountryId = Convert.ToInt32(row["Id"]),
                                    Country = row["Country"].ToString(),
                                    CountryCode = row["CountryCode"].ToString(),
                                    DecupeCode = row["DecupeCode"].ToString(),
                                });
                            }
                            if (documentsTable != null)
                            {
                                foreach (var row in documentsTable.Select($"DeviceId = {deviceId}"))
                                {
                                    menuModel.Documents.Add(new DocumentModel
                                    {
                                        DocumentId = Convert.ToInt32(row["Id"]),
                                        Document = row["Document"].ToString()
                                    });
                                }
                            }
                        }

                        // Only the first paper-option row for the device-menu is used. With none,
                        // Price, Currency and Count keep the values MenuModel starts with.
                        if (paperOptionsTable != null)
                        {
                            var paperOptionRow = paperOptionsTable.Select($"DeviceMenuId = {deviceMenuId}")
                                                                  .FirstOrDefault();
                            if (paperOptionRow != null)
                            {
                                menuModel.Price = Convert.ToInt32(paperOptionRow["Price"]);
                                menuModel.Currency = paperOptionRow["Currency"]?.ToString();
                                menuModel.Count = Convert.ToInt32(paperOptionRow["Count"]);
                            }
                        }

                        // Every matching payment row is added in table order, so a menu with no
                        // rows ends up with no payment types.
                        if (paymentTypesTable != null)
                        {
                            foreach (var paymentTypeRow in paymentTypesTable.Select($"DeviceMenuId = {deviceMenuId}"))
                            {
                                menuModel.Payments.Add(new PaymentModel
                                {
                                    Type = (PAYMENT_TYPES)Convert.ToInt32(paymentTypeRow["PaymentType"])
                                });
                            }
                        }

                        menus.Add(menuModel);
                    }
                }

                // OrderBy is a stable sort, so menus with equal OrderIndex keep the order of
                // TB_DEVICE_MENU.
                menus = menus.OrderBy(f => f.OrderIndex).ToList();

                // These defaults apply when there is no mapping table, no row for this device, or
                // a null column.
                GROUP_TYPES uiGroup = GROUP_TYPES.PHOTOCENTER;
                SUBGROUP_TYPES uiSubGroup = SUBGROUP_TYPES.HASTANE;

                var mappingTable = ReadTableDataFromJson("TB_DEVICE_GROUP_MAPPING");
                if (mappingTable != null && mappingTable.Rows.Count > 0)
                {
                    var mappingRow = mappingTable.Select($"DeviceId = {deviceId}").FirstOrDefault();
                    if (mappingRow != null)
                    {
                        // GroupId is cast straight to GROUP_TYPES, so its numeric value must match
                        // the enum.
                        if (mappingRow["GroupId"] != DBNull.Value)
                            uiGroup = (GROUP_TYPES)Convert.ToInt32(mappingRow["GroupId"]);

                        if (mappingRow["SubGroupId"] != DBNull.Value)
                        {
                            int subGroupId = Convert.ToInt32(mappingRow["SubGroupId"]);

                            var subGroupTable = ReadTableDataFromJson("TB_SUBGROUP");
                            if (subGroupTable != null)
                            {
                                var subGroupRow = subGroupTable.Select($"Id = {subGroupId}").FirstOrDefault();
                                if (subGroupRow != null && subGroupRow["SubGroupName"] != DBNull.Value)
                                {
                                    // The subgroup name is normalized to match an enum identifier.
                                    // For example, " göz merkezi " becomes "GÖZ MERKEZI" after
                                    // Trim and ToUpperInvariant, then "GÖZ_MERKEZI", then
                                    // "GOZ_MERKEZI". Characters not listed pass through unchanged.
                                    string name = subGroupRow["SubGroupName"].ToString()
                                        .Trim()
                                        .ToUpperInvariant()
                                        .Replace(" ", "_")
                                        .Replace("Ö", "O")
                                        .Replace("ö", "O")
                                        .Replace("İ", "I");

                                    // The parse is case-sensitive here. A name that matches no
                                    // identifier leaves the default subgroup in place without
                                    // logging.
                                    if (Enum.TryParse<SUBGROUP_TYPES>(name, out SUBGROUP_TYPES parsedSub))
                                    {
                                        uiSubGroup = parsedSub;
                                    }
                                }
                            }
                        }
                    }
                }

                // Language is null when no loaded language has the device's code. HwId falls back
                // to an empty string only when its column is absent, while every other column,
                // HwIdFlag included, is required.
                var device = new DeviceModel
                {
                    Id = deviceId,
                    DeviceName = deviceRow["DeviceName"].ToString(),
                    Version = deviceRow["Version"].ToString(),
                    Waiting = Convert.ToInt32(deviceRow["Waiting"]),
                    Volume = Convert.ToInt32(deviceRow["Volume"]),
                    Language = languages.FirstOrDefault(f => f.LanguageCode == deviceRow["Language"].ToString()),
                    IsExeNeeedRestart = Convert.ToBoolean(deviceRow["IsExeNeedRestart"]),
                    IsOSNeeedRestart = Convert.ToBoolean(deviceRow["IsOSNeedRestart"]),
                    Suspend = Convert.ToBoolean(deviceRow["Suspend"]),
                    Free = Convert.ToBoolean(deviceRow["Free"]),
                    InitScreen = Convert.ToBoolean(deviceRow["InitScreen"]),
                    Group = uiGroup,
                    SubGroup = uiSubGroup,
                    Languages = languages,
                    Menus = menus,
                    Light = light,
                    Camera = camera,
                    Printer = printer,
                    LastUpdate = Convert.ToDateTime(deviceRow["Updated"]),
                    Created = Convert.ToDateTime(deviceRow["Created"]),
                    Location = deviceRow["Location"].ToString(),
                    PosType = (POS_TYPES)Convert.ToInt32(deviceRow["PosType"]),
                    HwId = deviceRow.Table.Columns.Contains("HwId") ? deviceRow["HwId"]?.ToString() : "",
                    HwIdFlag = Convert.ToBoolean(deviceRow["HwIdFlag"]),
                };
                // The result is cached only if no save has run since the version was captured.
                // Either way the freshly built device is returned.
                lock (_cacheLock) { if (version == _cacheVersion) _cachedDevice = device; }
                return device;
            }
            catch (Exception ex)
            {
                LogHandler.Log("An unexpected error occurred while getting the device: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns 0 when TB_DEVICE is missing, empty or unreadable, and SyncDatabaseAsync treats 0
        /// as "unknown". The id is cached separately from the device, so it can be cached even
        /// while GetDevice keeps failing.
        /// </summary>
        [LogAspect]
        public static int GetDeviceId()
        {
            // Hot path: ilk başarılı okumadan sonra cache'ten döner; SYNC sonrası temizlenir.
            int version;
            lock (_cacheLock)
            {
                if (_cachedDeviceId.HasValue)
                    return _cachedDeviceId.Value;
                version = _cacheVersion;
            }

            try
            {
                var deviceTable = ReadTableDataFromJson("TB_DEVICE");

                if (deviceTable == null || deviceTable.Rows.Count == 0)
                    return 0;

                int id = Convert.ToInt32(deviceTable.Rows[0]["Id"]);
                // Uses the same version check as GetDevice, so an id read before a save is
                // returned but not cached.
                lock (_cacheLock) { if (version == _cacheVersion) _cachedDeviceId = id; }
                return id;
            }
            catch (Exception ex)
            {
                LogHandler.Log("An unexpected error occurred while getting the device id: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Senkronizasyon
        /// </summary>
        /// <returns></returns>
        [LogAspect]
        public static async Task SyncDatabaseAsync()
        {
            // Eşzamanlı SYNC'leri önle.
            // Ek güvenlik: aynı anda iki sync çalışırsa TB_LOG_* jsonl dosyaları tekrar tekrar push edilirdi.
            if (!await _syncSemaphore.WaitAsync(0).ConfigureAwait(false))
                return;

            try
            {
                // Only files named here are pushed. A .jsonl file under any other name stays on
                // disk untouched.
                string[] logTables =
                {
                    "TB_LOG_ACCOUNTING_BARCODE",
                    "TB_LOG_ACCOUNTING_CARD",
                    "TB_LOG_ACCOUNTING_CASH",
                    "TB_LOG_ACCOUNTING_OFFER",
                    "TB_LOG_BOOT",
                    "TB_LOG_COUNTRY_USAGE",
                    "TB_LOG_MENU_USAGE",
                    "TB_LOG_CALLCENTER"
                };

                // The id may come from the cache. It is sent with every existence check and insert
                // below.
                int deviceId = GetDeviceId();

                // ✅ Guard: deviceId bulunamazsa sync'i durdur
                if (deviceId == 0)
                {
                    LogHandler.Log("SyncDatabase FAILED: deviceId could not be determined.");
                    return;
                }

                // Tables are processed one after another, and the network calls for each table run
                // with no lock held, so logging continues during a sync.
                foreach (var tableName in logTables)
                {
                    string filePath = Path.Combine(dataPath, $"{tableName}.jsonl");

                    if (!File.Exists(filePath))
                        continue;

                    // allLines keeps blank lines as well. Its count is used later as the offset
                    // that separates lines read now from lines appended during the network calls.
                    var allLines = new List<string>();
                    // Kayıt ekleme ile aynı kilit: okuma sırasında yapılan ekleme paylaşım hatasıyla düşmesin.
                    lock (_lockObject)
                    {
                        using (var reader = new StreamReader(filePath, Encoding.UTF8))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                                allLines.Add(line);
                        }
                    }

                    // Blank lines are dropped here and are not written back, so a rewrite compacts
                    // them away.
                    var nonEmptyLines = allLines.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
                    if (nonEmptyLines.Count == 0)
                        continue;

                    var remainingLines = new List<string>();
                    bool anyPushed = false;

                    // Records are pushed one at a time in file order, each with up to two API
                    // calls. An exception from either call ends the whole sync through the outer
                    // catch and leaves the current file unchanged.
                    foreach (var line in nonEmptyLines)
                    {
                        Dictionary<string, object> row = null;
                        try
                        {
                            row = JsonConvert.DeserializeObject<Dictionary<string, object>>(line);
                        }
                        catch (JsonException)
                        {
                            // Bozuk satır aşağıda GUID'siz kayıt gibi dosyada bırakılır; tablo ve sonrakiler senkronize olmaya devam eder.
                        }

                        // Lines that fail to parse or lack a Guid are added to remainingLines, so
                        // they survive every rewrite and never count as pushed.
                        if (row == null || !row.ContainsKey("Guid"))
                        {
                            LogHandler.Log($"SyncDatabase WARNING: Record has no GUID in table {tableName}.");
                            remainingLines.Add(line);
                            continue;
                        }

                        string guid = row["Guid"].ToString();

                        // Checking first makes a repeat push harmless. If an earlier sync inserted
                        // a record but never rewrote the file, the line is found here and simply
                        // dropped locally.
                        bool exists = await ApiHandler.IsLogExistsAsync(tableName, guid, deviceId).ConfigureAwait(false);

                        // A record the server already has counts as pushed, so its line is not
                        // kept.
                        if (exists)
                        {
                            anyPushed = true;
                            continue;
                        }

                        // A failed insert keeps the line for the next sync, and later lines in the
                        // same file are still tried.
                        bool pushed = await ApiHandler.InsertLogAsync(tableName, row, deviceId).ConfigureAwait(false);

                        if (pushed)
                            anyPushed = true;
                        else
                            remainingLines.Add(line);
                    }

                    // If nothing was pushed or found on the server, the file is left exactly as it
                    // is, lines appended meanwhile included.
                    if (!anyPushed)
                        continue;

                    // Skip works because the file only grows through appends between the two
                    // reads. For example, if 10 lines were read and 3 were appended during the
                    // network calls, ReadAllLines returns 13 and skipping 10 keeps the 3 new ones.
                    lock (_lockObject)
                    {
                        // Ağ çağrıları sürerken eklenen kayıtlar da dosyada kalır.
                        remainingLines.AddRange(File.ReadAllLines(filePath, Encoding.UTF8).Skip(allLines.Count));

                        if (remainingLines.Count == 0)
                        {
                            // The file is deleted only when every line was pushed and nothing was
                            // appended. The next AddX call recreates it.
                            File.Delete(filePath);
                        }
                        else
                        {
                            // The file is overwritten with lines that were not pushed first, then
                            // the newly appended ones, which keeps the original order.
                            using (var writer = new StreamWriter(filePath, false, Encoding.UTF8))
                            {
                                foreach (var remaining in remainingLines)
                                    writer.WriteLine(remaining);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors are only logged. The finally block releases the semaphore so the next
                // sync can run.
                LogHandler.Log("SyncDatabase ERROR: " + ex.Message);
            }
            finally
            {
                _syncSemaphore.Release();
            }
        }



        /// <summary>
        /// Saves monthly network usage.
        /// </summary>
        [LogAspect]
        public static void SaveNetworkUsageToJson(long sentBytes, long receivedBytes)
        {
            // The single record is overwritten on every call. The byte counts are stored as given
            // and are not added to the previous values, so the caller must pass running totals.
            try
            {
                var filePath = Path.Combine(dataPath, "TB_NETWORK_USAGE.json");

                // 🔥 TEK kayıt
                var data = new
                {
                    Year = DateTime.Now.Year,
                    Month = DateTime.Now.Month,
                    SentBytes = sentBytes,
                    ReceivedBytes = receivedBytes
                };

                // Year and Month come from the clock at save time, which lets the reader tell
                // which month the stored totals belong to.
                string json = JsonConvert.SerializeObject(data, Formatting.Indented);
                string encryptedJson = EncryptionHelper.Encrypt(json);

                // Shares the lock with ReadNetworkUsageFromJson so a read never sees a
                // half-written file from this process.
                lock (_lockObject)
                {
                    if (!Directory.Exists(dataPath))
                        Directory.CreateDirectory(dataPath);

                    File.WriteAllText(filePath, encryptedJson, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("SaveNetworkUsageToJson HATA: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads monthly network usage.
        /// </summary>
        [LogAspect]
        public static (long sent, long received, int year, int month) ReadNetworkUsageFromJson()
        {
            // A missing file, or any decrypt or parse error, yields zero counts stamped with the
            // current year and month. Errors are also logged.
            try
            {
                var filePath = Path.Combine(dataPath, "TB_NETWORK_USAGE.json");

                lock (_lockObject)
                {
                    if (!File.Exists(filePath))
                        return (0, 0, DateTime.Now.Year, DateTime.Now.Month);

                    string encryptedData = File.ReadAllText(filePath, Encoding.UTF8);
                    string json = EncryptionHelper.Decrypt(encryptedData);

                    // The template gives DeserializeAnonymousType the property names and types. A
                    // property missing from the JSON comes back as 0.
                    var template = new
                    {
                        Year = 0,
                        Month = 0,
                        SentBytes = 0L,
                        ReceivedBytes = 0L
                    };

                    var data = JsonConvert
                        .DeserializeAnonymousType(json, template);

                    // The tuple is ordered sent, received, year, month, which differs from the
                    // stored order. A null result falls through to the default return.
                    if (data != null)
                        return (data.SentBytes, data.ReceivedBytes, data.Year, data.Month);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log("ReadNetworkUsageFromJson HATA: " + ex.Message);
            }

            return (0, 0, DateTime.Now.Year, DateTime.Now.Month);
        }


    }
}
