/*
 * Asks the user to choose a camera engine by storing an index in the shared MainViewModel. The
 * classic button stores 0 and the other stores 1, each closing with true. It has no timer of its
 * own.
 */
using System.Windows;
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Utilities;
using SelfUI.ViewModel;

namespace SelfUI.View
{
    /// <summary>
    /// Camera selection popup — user chooses which camera engine to use
    /// </summary>
    public partial class CameraSelectionPopup : BasePopup
    {
        public CameraSelectionPopup()
        {
            InitializeComponent();
        }

        private void BtnClassic_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            // Index 0 selects the classic engine; 1, set below, selects the other.
            MainViewModel.Instance.SelectedCameraIndex = 0;
            DialogResult = true;
            Close();
        }

        private void BtnLookUp_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);
            MainViewModel.Instance.SelectedCameraIndex = 1;
            DialogResult = true;
            Close();
        }
    }
}
