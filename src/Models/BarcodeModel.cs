/*
 * Holds one barcode record; only Barcode raises change notification, so views refresh when the
 * code text changes but not when Id, Discount or IsActive change.
 */
using SelfUI.Base;

namespace SelfUI.Models
{
    public class BarcodeModel : ViewModelBase
    {
        private string _barcode = string.Empty;
        public int Id { get; set; }
        public string Barcode
        {
            get => _barcode;
            set
            {
                _barcode = value;
                OnPropertyChanged("Barcode");
            }
        }
        public int Discount { get; set; }
        public int IsActive { get; set; }
    }

}
