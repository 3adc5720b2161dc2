/*
 * Lets the user start the biometric flow from a page bound to the shared MainViewModel. On load,
 * devices in the NORREVAN group get a preset destination and document, and the continue control is
 * shown. The button lets only specific group and device-name pairs go on to BiometricCameraPage,
 * recording usage in the background. Every other device gets an AcceptMenuPopup instead.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Utilities;
using SelfUI.ViewModel;

namespace SelfUI.View
{
    /// <summary>
    /// Interaction logic for BioMetricPage.xaml
    /// </summary>
    public partial class BiometricPage : Page
    {
        public BiometricPage()
        {
            InitializeComponent();

            DataContext = MainViewModel.Instance;
        }

        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (MainViewModel.Instance.Device.Group == GROUP_TYPES.NORREVAN)
            {
                // The ?. and FirstOrDefault mean a null list or no match leaves Destination, and
                // below Document, set to null.
                MainViewModel.Instance.Destination = MainViewModel.Instance.Menu.Countries?.FirstOrDefault(f => f.CountryCode == "TR");
                // The document is matched by exact name against the literal string.
                MainViewModel.Instance.Document = MainViewModel.Instance.Menu.Documents?.FirstOrDefault(f => f.Document == "Göç İşlemleri");

                MainViewModel.Instance.BioContinueVisiable = Visibility.Visible;
            }
        }

        [LogAspect]
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Player.Play(SOUND_TYPES.CLICK);

            var vm = MainViewModel.Instance;

            // True only for an ADMIN device whose name is one of the two literals, or a RALVEFEN
            // device with its literal name. Comparison is exact and case-sensitive, so an ADMIN
            // device with any other name gets false and sees the popup.
            bool isAccepted = (vm.Device.Group == GROUP_TYPES.ADMIN && (vm.Device.DeviceName == "Dorrino - Fuar" || vm.Device.DeviceName == "Dalrotia - Fuar")) ||
                              (vm.Device.Group == GROUP_TYPES.RALVEFEN && vm.Device.DeviceName == "Ralvefen");
            if (isAccepted)
            {
                // Usage is written on a thread-pool task that is not awaited, so navigation goes
                // ahead at once. The lambda reads vm.Destination when it runs, not at click time.
                Task.Run(() => 
                {
                    LocalDBHandler.AddMenuUsage(vm.Device.Id, vm.Menu.Name);
                    // Country usage is stored only when a destination has been chosen.
                    if (vm.Destination != null) LocalDBHandler.AddCountryUsage(vm.Device.Id, vm.Destination.CountryCode);
                });
                
                vm.CurrentPage = new BiometricCameraPage();
                vm.IsFlowCompleted = true;
            }
            else
            {
                // ShowDialog blocks until the popup closes. Its result is not read, and the page
                // stays where it is.
                var popup = new AcceptMenuPopup();
                popup.ShowDialog();
            }
        }
    }
}
