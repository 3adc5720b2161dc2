/*
 * Checks computed model properties and their change notifications. It also covers the encryption
 * helper's round trip and plain-text pass-through, and the language singleton's lookup with
 * fallback to the key.
 */
using System.Collections.Generic;
using System.ComponentModel;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using Xunit;

namespace SelfUI.Tests
{
    public class ModelTests
    {
        [Fact]
        public void MenuCountChangesTotalPriceAndNotifiesIt()
        {
            var menu = new MenuModel { Price = 150, Count = 1 };
            var changed = new List<string>();
            ((INotifyPropertyChanged)menu).PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // Count goes from 1 to 2, so TotalPrice becomes 150×2 = 300 and is raised by name.
            menu.Count++;

            Assert.Equal(300, menu.TotalPrice);
            Assert.Contains("TotalPrice", changed);
        }

        [Fact]
        public void UpsellTotalFollowsPrintCountAndPrice()
        {
            var menu = new MenuModel { Price = 120, Count = 2, UpsellPrintCount = 1 };
            var changed = new List<string>();
            ((INotifyPropertyChanged)menu).PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // UpsellTotalPrice is 120×3 = 360, so Count (2) does not enter it.
            menu.UpsellPrintCount = 3;

            Assert.Equal(360, menu.UpsellTotalPrice);
            Assert.Contains("UpsellTotalPrice", changed);
        }

        [Fact]
        public void EncryptedTextIsUnreadableAndRoundTrips()
        {
            string json = "[{\"Id\":1,\"DeviceName\":\"Kiosk\"}]";

            string cipher = EncryptionHelper.Encrypt(json);

            Assert.DoesNotContain("Kiosk", cipher);
            // Encrypting the same text twice gives different output.
            Assert.NotEqual(cipher, EncryptionHelper.Encrypt(json));
            Assert.Equal(json, EncryptionHelper.Decrypt(cipher));
            // Text that is not ciphertext comes back unchanged.
            Assert.Equal(json, EncryptionHelper.Decrypt(json));
            // A fixed earlier ciphertext must still decrypt to the same JSON.
            Assert.Equal(json, EncryptionHelper.Decrypt("fL+MaITpnojA2MYik4lzZSPGZMKdpUGf5w+LTRribls="));
        }

        [Fact]
        public void TranslateFollowsLanguageAndFallsBack()
        {
            var language = LanguageViewModel.Instance;
            string before = language.CurrentLanguage;
            try
            {
                language.CurrentLanguage = "EN";
                Assert.Equal("Invalid or already used coupon code.", language.Translate("InvalidBarcodeMessage"));
                language.CurrentLanguage = "TR";
                Assert.Equal("Geçersiz veya kullanılmış kupon kodu.", language.Translate("InvalidBarcodeMessage"));
                // An unknown key returns the key itself.
                Assert.Equal("UnknownKey", language.Translate("UnknownKey"));
            }
            finally
            {
                // LanguageViewModel.Instance is shared, so the language is restored for other
                // tests.
                language.CurrentLanguage = before;
            }
        }
    }
}
