/*
 * Country entry with id, name, codes and image path; it derives from ViewModelBase, yet none of
 * its setters raises change notification.
 */
using SelfUI.Base;
using SelfUI.Enums;

namespace SelfUI.Models
{
    public class CountryModel : ViewModelBase
    {
        public int CountryId { get; set; }

        public string Country { get; set; }

        public string CountryCode { get; set; }

        public string DecupeCode { get; set; }

        public string ImagePath { get; set; }
    }
}
