using SelfUI.Base;

namespace SelfUI.Models
{
    /// <summary>
    /// Only IsSelected notifies bindings; later changes to Background or Foreground do not reach
    /// the view.
    /// </summary>
    public class PalleteModel : ViewModelBase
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

        public string Background { get; set; }

        public string Foreground { get; set; }
    }
}
