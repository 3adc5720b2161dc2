/*
 * Shows cards for a list of menus, stored as CurrentMenuList on the shared MainViewModel that the
 * page binds to. Picking a card hands the menu to SliderPage.SelectMenu. Back rebuilds
 * CollectionPage, and sixty seconds without a touch returns to a new SliderPage. The idle timer
 * follows the same Loaded, Unloaded and press-restart rules as on the collection page.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.ViewModel;

namespace SelfUI.View
{
    /// <summary>
    /// Bir koleksiyonun menüleri: her menü için bir kart, seçilen menü SliderPage.SelectMenu ile akışa girer.
    /// </summary>
    public partial class MenuPage : Page
    {
        private readonly DispatcherTimer _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };

        public MenuPage(List<MenuModel> menus)
        {
            InitializeComponent();
            _idleTimer.Tick += IdleTimer_Tick;

            var vm = MainViewModel.Instance;
            // A null list falls back to all of the device's Menus. Because this writes to the
            // singleton, the chosen list stays in MainViewModel after leaving the page.
            vm.CurrentMenuList = menus ?? vm.Device.Menus;
            DataContext = vm;
        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            // Handling the event keeps the window from bouncing when touch scrolling hits the end
            // of the card list.
            e.Handled = true;
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            // Runs before child controls see the press, so card taps also reset the idle countdown
            // to sixty seconds.
            base.OnPreviewMouseDown(e);
            _idleTimer.Stop();
            _idleTimer.Start();
        }

        [LogAspect]
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _idleTimer.Start();
        }

        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _idleTimer.Stop();
        }

        private void IdleTimer_Tick(object sender, EventArgs e)
        {
            // Stopped before navigating so the tick cannot fire again on a page that is being
            // left.
            _idleTimer.Stop();
            MainViewModel.Instance.CurrentPage = new SliderPage();
        }

        [LogAspect]
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Player.Play(SOUND_TYPES.CLICK);
                _idleTimer.Stop();
                // A new CollectionPage regroups OtherMenus from the device, so the collection list
                // reflects current device data.
                MainViewModel.Instance.CurrentPage = new CollectionPage();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"MenuPage Back Error: {ex.Message}");
            }
        }

        [LogAspect]
        private void MenuCard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn && btn.DataContext is MenuModel menu)
                {
                    Player.Play(SOUND_TYPES.CLICK);
                    // Stopped before handing off, so an idle tick cannot switch pages after a menu
                    // is chosen. This page itself does not change CurrentPage; whatever comes next
                    // is left to SelectMenu.
                    _idleTimer.Stop();
                    SliderPage.SelectMenu(menu);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"MenuCard_Click Error: {ex.Message}");
            }
        }
    }
}
