/*
 * Describes one captured photo by file path and optional slot; only IsSelected raises change
 * notification, so Path, SlotIndex and IsPreview change silently.
 */
using SelfUI.Base;

namespace SelfUI.Models
{
    public class CapturedModel : ViewModelBase
    {
        private bool _isSelected = false;

        public bool IsPreview { get; set; }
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
        public string Path { get; set; }
        public int? SlotIndex { get; set; }
    }
}
