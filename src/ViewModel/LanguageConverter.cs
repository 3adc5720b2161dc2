/*
 * Translates a key passed as the ConverterParameter through LanguageViewModel and ignores the
 * bound value; as a markup extension it can be written inline in XAML and hands out one shared
 * instance, converting one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace SelfUI.ViewModel
{

    public class LanguageConverter : MarkupExtension, IValueConverter
    {
        private static LanguageConverter _instance;
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new LanguageConverter());
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A parameter that is not a string becomes a null key here.
            string key = parameter as string;
            return LanguageViewModel.Instance.Translate(key);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
