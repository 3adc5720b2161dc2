/*
 * Groups a named list of menus with a product path, as plain data without change notification.
 */
using SelfUI.Enums;
using System.Collections.Generic;

namespace SelfUI.Models
{
    public class CollectionModel
    {
        public string Name { get; set; }
        public string ProductPath { get; set; }
        public List<MenuModel> Menus { get; set; }
    }
}
