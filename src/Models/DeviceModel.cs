/*
 * Gathers one device's settings: identity and version, paper count, flags, group, languages,
 * camera, light and printer settings, menus, pose image lists and stored database fields.
 * DeviceName, Version, RemainPaper, Language and Menus raise change notification, and the Menus
 * setter also announces FilmarkMenus and OtherMenus, which are rebuilt from the private menu list
 * on every read. Changing one menu's flags or order inside the list raises nothing, so views
 * showing those two lists refresh only after Menus is reassigned.
 */
using SelfUI.Base;
using SelfUI.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelfUI.Models
{
    public class DeviceModel : ViewModelBase
    {
        private string _deviceName = string.Empty;
        private string _version = string.Empty;
        private LanguageModel _language;
        /// <summary>
        /// Starts at -1 until a paper count is assigned; being public, a direct write to this field
        /// skips the RemainPaper notification.
        /// </summary>
        public int _remainPaper = -1;
        public int Id { get; set; }
        public string DeviceName
        {
            get => _deviceName;
            set
            {
                _deviceName = value;
                OnPropertyChanged("DeviceName");
                OnPropertyChanged("Info");
            }
        }

        public string Version
        {
            get => _version;
            set
            {
                _version = value;
                OnPropertyChanged("Version");
            }
        }
        public int Waiting { get; set; }
        public int Volume { get; set; }
        public int RemainPaper
        {
            get
            {
                return _remainPaper;
            }
            set
            {
                _remainPaper = value;
                OnPropertyChanged("RemainPaper");
            }
        }
        public bool IsExeNeeedRestart { get; set; }

        public bool IsOSNeeedRestart { get; set; }

        public bool Suspend { get; set; }
        public bool Free { get; set; }
        public bool InitScreen { get; set; }
        public GROUP_TYPES Group { get; set; }
        public SUBGROUP_TYPES SubGroup { get; set; }

        /// <summary>
        /// Starts as an empty list, so reading Languages gives no null unless null is assigned
        /// explicitly.
        /// </summary>
        public List<LanguageModel> Languages { get; set; } = new List<LanguageModel>();

        public CameraModel Camera { get; set; }

        public LightModel Light { get; set; }

        public PrinterModel Printer { get; set; }

        public POS_TYPES PosType { get; set; }

        public LanguageModel Language
        {
            get => _language;
            set
            {
                _language = value;
                OnPropertyChanged("Language");
            }
        }

        #region Menus Parts
        List<MenuModel> _menus = new List<MenuModel>();
        public List<MenuModel> Menus
        {
            get => _menus;
            set
            {
                // A null assignment becomes an empty list, so FilmarkMenus and OtherMenus can
                // always filter _menus.
                _menus = value ?? new List<MenuModel>();
                OnPropertyChanged("Menus");
                OnPropertyChanged("FilmarkMenus");
                OnPropertyChanged("OtherMenus");
            }
        }

        /// <summary>
        /// Each read filters and sorts anew and returns a fresh list; e.g. IsFilmark menus with
        /// OrderIndex 3 and 1 come back as 1, 3, and a menu with both IsFilmark and IsHomePage true
        /// appears in both lists.
        /// </summary>
        public List<MenuModel> FilmarkMenus => _menus.Where(m => m.IsFilmark).OrderBy(f => f.OrderIndex).ToList();
        public List<MenuModel> OtherMenus => _menus.Where(m => m.IsHomePage).OrderBy(f => f.OrderIndex).ToList();

        /// <summary>
        /// Ten hex color strings in fixed order, with "#F5F5F7" at three positions; as a plain
        /// field it raises no notification.
        /// </summary>
        public List<string> ColorPallets = new List<string>()
        {
            "#EBEBFF",
            "#F5F5F7",
            "#FDE8E8",
            "#F5F5F7",
            "#F5EAFF",
            "#F7F5F6",
            "#F6F0E8",
            "#F5F5F7",
            "#E1F2F6",
            "#FFE9F7",
        };
        #endregion

        #region Image for Filmark
        /// <summary>
        /// The pose lists start empty and raise no change notification when replaced.
        /// </summary>
        public List<string> LeftPoses { get; set; } = new List<string>();
        public List<string> RightPoses { get; set; } = new List<string>();
        public List<string> LoveLeftPoses { get; set; } = new List<string>();
        public List<string> LoveRightPoses { get; set; } = new List<string>();
        #endregion

        #region Db Related
        public DateTime LastUpdate { get; set; }
        public DateTime Created { get; set; }
        public string Location { get; set; }
        public string TerminalNo { get; set; }
        public string HwId { get; set; }
        public bool HwIdFlag { get; set; }
        #endregion
    }
}
