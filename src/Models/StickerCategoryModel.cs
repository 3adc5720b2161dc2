using System.Collections.Generic;
using SelfUI.Base;

namespace SelfUI.Models
{
    public class StickerCategoryModel : ViewModelBase
    {
        private bool _isSelected;

        public string CategoryName { get; set; }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                // Raised on every set, even when the value is unchanged.
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Starts as an empty list; a List does not tell the view when items are added or removed.
        /// </summary>
        public List<StickerModel> Stickers { get; set; } = new List<StickerModel>();
    }
}
