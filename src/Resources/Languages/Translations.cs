/*
 * Static lookup of interface text, indexed first by language code and then by text key. The tr and
 * en tables hold the same 23 keys. Three are messages for cancelling and for invalid coupon codes.
 * The other twenty are product descriptions whose keys end in _Desc. The outer dictionary and both
 * inner ones use the default case-sensitive string comparer.
 */
using System.Collections.Generic;

namespace SelfUI.Resources.Languages
{
    /// <summary>
    /// Arayüz metinlerinin Türkçe (tr) ve İngilizce (en) karşılıkları.
    /// </summary>
    public static class Translations
    {
        /// <summary>
        /// Indexing an absent language or key throws KeyNotFoundException; TryGetValue returns
        /// false instead. An uppercase "TR" finds nothing because keys are case-sensitive. Any key
        /// added to one language must be added to the other, or lookups in that language throw. The
        /// index-initializer form calls the setter, so a repeated key silently keeps the later
        /// value rather than failing at startup. readonly fixes only the outer reference: entries
        /// in either table can still be changed or removed at run time, and the change is seen
        /// everywhere.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, string>> Texts = new Dictionary<string, Dictionary<string, string>>
        {
            ["tr"] = new Dictionary<string, string>
            {
                ["CancelWarning"] = "İşlemi iptal etmek istediğinize emin misiniz?",
                ["CancelingProcess"] = "İşlem iptal ediliyor, lütfen bekleyiniz...",
                ["InvalidBarcodeMessage"] = "Geçersiz veya kullanılmış kupon kodu.",
                ["CARIBOU_STYLE_Desc"] = "Caribou temalı fotoğraf baskısı",
                ["FILMARK_Desc"] = "Film şeridi tarzında fotoğraf baskısı",
                ["PASSPHOTO_Desc"] = "Biyometrik vesikalık ve pasaport fotoğrafı",
                ["SELFIBOOM_Desc"] = "4 pozluk eğlenceli fotoğraf baskısı",
                ["SELFILOOP_Desc"] = "Art arda pozlarla fotoğraf şeridi",
                ["SELFIWAVE_Desc"] = "Dalgalı çerçeveli fotoğraf baskısı",
                ["SELFIPRIME_Desc"] = "Şık çerçeveli klasik fotoğraf baskısı",
                ["SELFIMIX_Desc"] = "Karışık pozlarla fotoğraf kolajı",
                ["SELFICUTE_Desc"] = "Sevimli çıkartmalarla fotoğraf baskısı",
                ["SELFIROLL_Desc"] = "Film rulosu tarzında fotoğraf baskısı",
                ["SELFI4CUT_Desc"] = "4 kareli fotoğraf şeridi",
                ["SELFICARD_Desc"] = "Kartpostal tarzında fotoğraf baskısı",
                ["SELFIRETRO_Desc"] = "Retro siyah beyaz fotoğraf baskısı",
                ["SELFILOVE_Desc"] = "Sevgililere özel fotoğraf baskısı",
                ["VINTAGE_Desc"] = "Nostaljik fotoğraf baskısı",
                ["SELFIDREAM_Desc"] = "Yapay zeka ile hayalinizdeki fotoğraf",
                ["SELFIBOX_Desc"] = "Kutu çerçeveli fotoğraf baskısı",
                ["SELFIMAX_Desc"] = "Büyük boy tek kare fotoğraf baskısı",
                ["SELFIPOP_Desc"] = "Pop art tarzında fotoğraf baskısı",
                ["SELFILAB_Desc"] = "Fotoğraf laboratuvarı kalitesinde baskı",
            },
            ["en"] = new Dictionary<string, string>
            {
                ["CancelWarning"] = "Are you sure you want to cancel the transaction?",
                ["CancelingProcess"] = "Cancelling the transaction, please wait...",
                ["InvalidBarcodeMessage"] = "Invalid or already used coupon code.",
                ["CARIBOU_STYLE_Desc"] = "Caribou themed photo print",
                ["FILMARK_Desc"] = "Film strip style photo print",
                ["PASSPHOTO_Desc"] = "Biometric ID and passport photo",
                ["SELFIBOOM_Desc"] = "Fun 4-shot photo print",
                ["SELFILOOP_Desc"] = "Photo strip of consecutive shots",
                ["SELFIWAVE_Desc"] = "Photo print with a wave frame",
                ["SELFIPRIME_Desc"] = "Classic photo print with a stylish frame",
                ["SELFIMIX_Desc"] = "Photo collage of mixed shots",
                ["SELFICUTE_Desc"] = "Photo print with cute stickers",
                ["SELFIROLL_Desc"] = "Film roll style photo print",
                ["SELFI4CUT_Desc"] = "4-frame photo strip",
                ["SELFICARD_Desc"] = "Postcard style photo print",
                ["SELFIRETRO_Desc"] = "Retro black and white photo print",
                ["SELFILOVE_Desc"] = "Photo print for couples",
                ["VINTAGE_Desc"] = "Nostalgic photo print",
                ["SELFIDREAM_Desc"] = "The photo of your dreams with AI",
                ["SELFIBOX_Desc"] = "Photo print with a box frame",
                ["SELFIMAX_Desc"] = "Large single-shot photo print",
                ["SELFIPOP_Desc"] = "Pop art style photo print",
                ["SELFILAB_Desc"] = "Photo lab quality print",
            },
        };
    }
}
