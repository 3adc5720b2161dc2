using System.ComponentModel;

namespace SelfUI.Base
{
    /// <summary>
    /// Bağlanan özelliklerin değişimini arayüze bildiren temel sınıf.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
