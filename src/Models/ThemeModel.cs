using SelfUI.Base;

namespace SelfUI.Models
{
    /// <summary>
    /// Only IsSelected notifies; Print and Layer changes after binding are not shown.
    /// </summary>
    public class ThemeModel : ViewModelBase
    {
        private bool _isSelected;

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

        public string Print { get; set; }

        public string Layer { get; set; }
    }
}
