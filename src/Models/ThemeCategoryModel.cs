using System.Collections.Generic;
using SelfUI.Base;

namespace SelfUI.Models
{
    public class ThemeCategoryModel : ViewModelBase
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
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Starts as an empty list; adding or removing themes is not pushed to the view.
        /// </summary>
        public List<ThemeModel> Themes { get; set; } = new List<ThemeModel>();
    }
}
