using System;
using System.Collections.Generic;
using SelfUI.Base;
using SelfUI.Resources.Languages;

namespace SelfUI.ViewModel
{
    /// <summary>
    /// Seçili dili tutar ve anahtarları o dildeki metne çevirir.
    /// </summary>
    public class LanguageViewModel : ViewModelBase
    {
        /// <summary>
        /// Created once, on the first read of Instance.
        /// </summary>
        private static readonly Lazy<LanguageViewModel> _instance = new Lazy<LanguageViewModel>(() => new LanguageViewModel());
        public static LanguageViewModel Instance => _instance.Value;

        private string _currentLanguage = "TR";
        public string CurrentLanguage
        {
            get
            {
                return _currentLanguage;
            }
            set
            {
                _currentLanguage = value;
                OnPropertyChanged("CurrentLanguage");
            }
        }

        /// <summary>
        /// Anahtarın seçili dildeki metni; yoksa Türkçesi, o da yoksa anahtarın kendisi.
        /// </summary>
        public string Translate(string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;

            string text;
            // A null language falls back to "TR", and lowercasing lets "TR" and "tr" select the
            // same dictionary entry.
            if (Translations.Texts.TryGetValue((CurrentLanguage ?? "TR").ToLowerInvariant(), out Dictionary<string, string> texts) && texts.TryGetValue(key, out text))
                return text;
            // This uses the indexer, not TryGetValue, so it throws KeyNotFoundException if the
            // table has no "tr" entry; Turkish must always be present.
            if (Translations.Texts["tr"].TryGetValue(key, out text))
                return text;
            return key;
        }
    }
}
