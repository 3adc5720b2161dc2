using SelfUI.Base;

namespace SelfUI.Models
{
    /// <summary>
    /// Setters raise PropertyChanged with literal names, so renaming a property means changing its
    /// string too.
    /// </summary>
    public class LoadingStepModel : ViewModelBase
    {
        private string _stepName;
        private string _detailText;
        private string _status;

        public string StepName
        {
            get
            {
                return _stepName;
            }
            set
            {
                // The notification is raised even when the value is unchanged.
                _stepName = value;
                OnPropertyChanged("StepName");
            }
        }

        public string DetailText
        {
            get
            {
                return _detailText;
            }
            set
            {
                _detailText = value;
                OnPropertyChanged("DetailText");
            }
        }

        public string Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
                OnPropertyChanged("Status");
            }
        }
    }
}
