/*
 * Startup window that fetches a device list from an API, lets the user filter it by name, and
 * saves the chosen device's data before closing the application. Window_Loaded fills the cached
 * device list once, SearchBox_TextChanged filters that cache, and Button_Click passes the selected
 * device's Id to LocalDBHandler and then shuts down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SelfUI.Handlers;
using SelfUI.ViewModel;

namespace SelfUI.View
{
    public partial class BootPopup : Window
    {
        public BootPopup()
        {
            InitializeComponent();
            this.DataContext = MainViewModel.Instance;
        }

        /// <summary>
        /// Holds the full unfiltered list, so clearing the search box restores every device.
        /// </summary>
        private List<dynamic> _allDevices = new List<dynamic>();

        [LogAspect]
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LogHandler.Log("Fetching device list from API...");
                var devices = await ApiHandler.GetDeviceListAsync();
                // A null result is treated as an unreachable server: an error popup is shown, the
                // list stays empty and the success message is not logged.
                if (devices != null)
                {
                    foreach (var device in devices) _allDevices.Add(device);
                    DeviceList.ItemsSource = _allDevices;
                }
                else
                {
                    var popup = new View.NotificationPopup(Enums.NOTIFICATION_TYPES.SystemError, "Sunucuya ulaşılamadı.", duration: 5);
                    popup.ShowDialog();
                    return;
                }
                LogHandler.Log("Device list loaded successfully via API.");
            }
            catch (Exception ex)
            {
                // Exceptions are only logged here; no popup is shown.
                LogHandler.Log($"BootPopup Window_Loaded ERROR: {ex.Message}");
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The query is lowercased and trimmed, so "  Tab " becomes "tab".
            string query = SearchBox.Text.ToLower().Trim();
            if (string.IsNullOrWhiteSpace(query))
            {
                DeviceList.ItemsSource = _allDevices;
                return;
            }

            // Filter devices
            var filtered = _allDevices.Where(d => ((string)(d.DeviceName?.ToString() ?? "")).ToLower().Contains(query)).ToList();
            // The filter lowercases each DeviceName, and a null name becomes an empty string that
            // never matches; for example "tab" matches "TABLET-1".
            DeviceList.ItemsSource = filtered;
        }

        [LogAspect]
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            if (DeviceList.SelectedItem != null)
            {
                try
                {
                    var button = sender as Button;
                    // The button is disabled so a second click cannot start another save while the
                    // first is awaited.
                    if (button != null) button.IsEnabled = false;
                    
                    dynamic selectedDevice = DeviceList.SelectedItem;
                    // If Id cannot be cast to int, the cast throws and the catch below re-enables
                    // the button.
                    int deviceId = (int)selectedDevice.Id;
                    
                    await LocalDBHandler.SaveTablesDataAsJsonAsync(deviceId);

                    var popup = new View.NotificationPopup(Enums.NOTIFICATION_TYPES.PaymentSuccess, "Cihaz bilgileri kaydedildi.\nSistem yeniden başlatılıyor...", duration: 3);
                    // ShowDialog blocks until the popup closes, so shutdown only happens after the
                    // message is seen.
                    popup.ShowDialog();
                    
                    Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    LogHandler.Log($"An error occurred in BootPopup Button_Click: {ex.Message}");
                    var button = sender as Button;
                    // Re-enabled so the user can retry after a failed save.
                    if (button != null) button.IsEnabled = true;
                    var popup = new View.NotificationPopup(Enums.NOTIFICATION_TYPES.SystemError, "Kaydetme sırasında bir hata oluştu.", duration: 5);
                    popup.ShowDialog();
                }
            }
            else
            {
                // With no selection, nothing is saved and only this error popup is shown.
                var popup = new View.NotificationPopup(Enums.NOTIFICATION_TYPES.SystemError, "Lütfen kaydetmeden önce listeden bir cihaz seçin.", duration: 3);
                popup.ShowDialog();
            }
        }
    }
}
