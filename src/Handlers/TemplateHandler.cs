using SelfUI.Models;
using SelfUI.ViewModel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SelfUI.Handlers
{
    /// <summary>
    /// Programın yanındaki Templates klasöründen menü görsellerini, renk paletlerini, tema ve sticker kategorilerini,
    /// ülke görsellerini, poz örneklerini ve baskı logolarını cihaz modeline doldurur.
    /// Klasör düzeni README.md içindeki "Templates" bölümündedir.
    /// </summary>
    [LogAspect]
    public static class TemplateHandler
    {
        /// <summary>
        /// Marks overlay files: "a.layer.png" is the layer of "a.png" and is never listed as a
        /// theme itself.
        /// </summary>
        private const string LayerSuffix = ".layer";

        /// <summary>
        /// Resolved from the program directory rather than the working directory.
        /// </summary>
        private static string Root => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");

        /// <summary>
        /// Cihazın tüm menülerini ve poz listelerini Templates klasöründen doldurur, baskı logolarını MainViewModel'e yazar.
        /// Templates klasörü veya baskı logosu (Logos/print_logo.png) yoksa hata fırlatır.
        /// </summary>
        public static Task InitializeDeviceAsync(DeviceModel device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            // Checked first because the folder helpers return empty lists for missing folders,
            // which would leave every menu silently empty.
            if (!Directory.Exists(Root)) throw new DirectoryNotFoundException("Şablon klasörü bulunamadı: " + Root);

            string printLogo = Path.Combine(Root, "Logos", "print_logo.png");
            if (!File.Exists(printLogo)) throw new FileNotFoundException("Baskı logosu bulunamadı.", printLogo);
            string subGroupLogo = Path.Combine(Root, "Logos", device.SubGroup + ".png");

            foreach (MenuModel menu in device.Menus)
            {
                // Menu-type image, else Menus/default.png; when neither exists ImagePath becomes
                // null.
                menu.ImagePath = FirstExisting(Path.Combine(Root, "Menus", menu.Type + ".png"), Path.Combine(Root, "Menus", "default.png"));
                menu.Pallets = GetPallets(device.ColorPallets);
                menu.ThemeCategories = GetThemeCategories(menu);
                // Rebuilt for every menu, so each menu holds its own sticker objects.
                menu.StickerCategories = GetStickerCategories();

                foreach (CountryModel country in menu.Countries)
                {
                    string countryImage = Path.Combine(Root, "Countries", country.CountryCode + ".png");
                    // Country images are optional; a missing file leaves the current ImagePath as
                    // it was.
                    if (File.Exists(countryImage)) country.ImagePath = countryImage;
                }
            }

            device.LeftPoses = GetImages(Path.Combine(Root, "Poses", "Left"));
            device.RightPoses = GetImages(Path.Combine(Root, "Poses", "Right"));
            device.LoveLeftPoses = GetImages(Path.Combine(Root, "Poses", "LoveLeft"));
            device.LoveRightPoses = GetImages(Path.Combine(Root, "Poses", "LoveRight"));

            MainViewModel.Instance.PrintPaperLogo = printLogo;
            // Falls back to the print logo, whose existence was checked above.
            MainViewModel.Instance.SubGroupLogo = File.Exists(subGroupLogo) ? subGroupLogo : printLogo;

            LogHandler.Log($"Şablonlar yüklendi: {device.Menus.Count} menü, {device.LeftPoses.Count + device.RightPoses.Count + device.LoveLeftPoses.Count + device.LoveRightPoses.Count} poz.");
            // All work runs synchronously; the returned task is already complete.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Her arka plan rengi için bir palet; yazı rengi arka planın parlaklığına göre siyah ya da beyaz seçilir.
        /// Aynı renk bir kez alınır (palet seçimi rengiyle eşleştirilir).
        /// </summary>
        private static List<PalleteModel> GetPallets(List<string> colors)
        {
            var pallets = new List<PalleteModel>();
            // A null list yields no palettes; colors differing only in letter case collapse to
            // their first spelling.
            foreach (string color in (colors ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // FromHtml throws on a malformed color string, which aborts the whole
                // initialization.
                Color c = ColorTranslator.FromHtml(color);
                // Weighted brightness in 0..1; #FF0000 gives 0.299, so white text, and #FFFF00
                // gives 0.886, so black text.
                double luminance = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255;
                pallets.Add(new PalleteModel { Background = color, Foreground = luminance > 0.5 ? "#000000" : "#FFFFFF" });
            }
            return pallets;
        }

        /// <summary>
        /// Themes/{MENU_TYPE} (yoksa Themes/Default) altındaki her klasör bir kategori, içindeki her png bir tema (Print) olur;
        /// aynı adlı "{ad}.layer.png" varsa temanın üst katmanıdır (Layer).
        /// </summary>
        private static List<ThemeCategoryModel> GetThemeCategories(MenuModel menu)
        {
            string folder = Path.Combine(Root, "Themes", menu.Type.ToString());
            // When Themes/Default is missing as well, the menu gets no categories.
            if (!Directory.Exists(folder)) folder = Path.Combine(Root, "Themes", "Default");

            var categories = new List<ThemeCategoryModel>();
            foreach (string categoryFolder in GetFolders(folder))
            {
                var category = new ThemeCategoryModel { CategoryName = Path.GetFileName(categoryFolder) };
                // GetFileNameWithoutExtension("a.layer.png") is "a.layer", so layer files are
                // skipped here and appear only as their base theme's Layer.
                foreach (string print in GetImages(categoryFolder).Where(f => !Path.GetFileNameWithoutExtension(f).EndsWith(LayerSuffix, StringComparison.OrdinalIgnoreCase)))
                {
                    // A null Layer means the theme has no overlay.
                    string layer = Path.Combine(categoryFolder, Path.GetFileNameWithoutExtension(print) + LayerSuffix + ".png");
                    category.Themes.Add(new ThemeModel { Print = print, Layer = File.Exists(layer) ? layer : null });
                }
                categories.Add(category);
            }
            return categories;
        }

        /// <summary>
        /// Stickers altındaki her klasör bir kategori, içindeki her png bir sticker olur. Her menü kendi kopyasını alır (seçim menüye özeldir).
        /// </summary>
        private static List<StickerCategoryModel> GetStickerCategories()
        {
            var categories = new List<StickerCategoryModel>();
            foreach (string categoryFolder in GetFolders(Path.Combine(Root, "Stickers")))
            {
                var category = new StickerCategoryModel { CategoryName = Path.GetFileName(categoryFolder) };
                foreach (string sticker in GetImages(categoryFolder)) category.Stickers.Add(new StickerModel { Sticker = sticker });
                categories.Add(category);
            }
            return categories;
        }

        private static List<string> GetFolders(string folder)
        {
            if (!Directory.Exists(folder)) return new List<string>();
            // Ordinal sort gives a culture-independent order in which uppercase names come before
            // lowercase.
            return Directory.GetDirectories(folder).OrderBy(f => f, StringComparer.Ordinal).ToList();
        }

        private static List<string> GetImages(string folder)
        {
            if (!Directory.Exists(folder)) return new List<string>();
            return Directory.GetFiles(folder, "*.png").OrderBy(f => f, StringComparer.Ordinal).ToList();
        }

        private static string FirstExisting(params string[] paths)
        {
            // Null when none of the paths exists.
            return paths.FirstOrDefault(File.Exists);
        }
    }
}
