using System.Collections.Generic;
using SelfUI.Base;
using SelfUI.Enums;

namespace SelfUI.Models
{
    public class MenuModel : ViewModelBase
    {
        private int _price;
        private int _count;
        private int _upsellPrintCount;

        public string Name { get; set; }
        public string ShortDesc { get; set; }
        public string Collection { get; set; }
        public string Currency { get; set; }
        public string ImagePath { get; set; }
        public bool Discount { get; set; }
        public bool Email { get; set; }
        public bool IsElleza { get; set; }
        public bool IsHomePage { get; set; }
        public bool IsFilmark { get; set; }
        public MENU_TYPES Type { get; set; }
        public int OrderIndex { get; set; }

        public int Price
        {
            get
            {
                return _price;
            }
            set
            {
                _price = value;
                // TotalPrice, UpsellNormalPrice and UpsellTotalPrice all derive from Price, so
                // each is re-announced; a new dependent property needs adding here.
                OnPropertyChanged("Price");
                OnPropertyChanged("TotalPrice");
                OnPropertyChanged("UpsellNormalPrice");
                OnPropertyChanged("UpsellTotalPrice");
            }
        }

        public int Count
        {
            get
            {
                return _count;
            }
            set
            {
                _count = value;
                OnPropertyChanged("Count");
                // Among the computed values only TotalPrice depends on Count.
                OnPropertyChanged("TotalPrice");
            }
        }

        /// <summary>
        /// Price 50 and Count 3 give 150; the int product wraps on overflow unless checked.
        /// </summary>
        public int TotalPrice => Price * Count;

        public int UpsellPrintCount
        {
            get
            {
                return _upsellPrintCount;
            }
            set
            {
                _upsellPrintCount = value;
                OnPropertyChanged("UpsellPrintCount");
                OnPropertyChanged("UpsellTotalPrice");
            }
        }

        /// <summary>
        /// Always equals Price; its change notice comes from the Price setter.
        /// </summary>
        public int UpsellNormalPrice => Price;

        /// <summary>
        /// Price 50 and UpsellPrintCount 2 give 100.
        /// </summary>
        public int UpsellTotalPrice => UpsellNormalPrice * UpsellPrintCount;

        /// <summary>
        /// Lists start empty; replacing one raises no PropertyChanged.
        /// </summary>
        public List<CountryModel> Countries { get; set; } = new List<CountryModel>();
        public List<DocumentModel> Documents { get; set; } = new List<DocumentModel>();
        public List<PaymentModel> Payments { get; set; } = new List<PaymentModel>();
        public List<PalleteModel> Pallets { get; set; } = new List<PalleteModel>();
        public List<ThemeCategoryModel> ThemeCategories { get; set; } = new List<ThemeCategoryModel>();
        public List<StickerCategoryModel> StickerCategories { get; set; } = new List<StickerCategoryModel>();
    }
}
