/*
 * One selectable image filter with its type, display name and preview BitmapImage; Image and
 * IsSelected raise change notification so a bound list can swap thumbnails and show the chosen
 * filter, while Type and Name change silently.
 */
using SelfUI.Base;
using SelfUI.Enums;
using System.Windows.Media.Imaging;

namespace SelfUI.Models
{
    public class FilterModel : ViewModelBase
    {
        private BitmapImage _image;
        private bool _isSelected = false;

        public FILTER_TYPES Type { get; set; }
        public BitmapImage Image
        {
            get
            {
                return _image;
            }
            set
            {
                _image = value;
                OnPropertyChanged("Image");
            }
        }
        public string Name { get; set; }
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }
    }
}
