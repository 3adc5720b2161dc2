using SelfUI.Base;

namespace SelfUI.Models
{
    /// <summary>
    /// IsSelected and SlotIndex both notify on every set, with no equality check.
    /// </summary>
    public class StickerModel : ViewModelBase
    {
        private bool _isSelected;
        private int? _slotIndex;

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

        /// <summary>
        /// Nullable, so bindings on SlotIndex must accept null.
        /// </summary>
        public int? SlotIndex
        {
            get
            {
                return _slotIndex;
            }
            set
            {
                _slotIndex = value;
                OnPropertyChanged("SlotIndex");
            }
        }

        public string Sticker { get; set; }
    }
}
