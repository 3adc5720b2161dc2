/*
 * Shows a modal document picker that closes itself after 15 seconds without a choice.
 * Window_Loaded starts a timer and Window_Unloaded tears it down. A tick closes the dialog with
 * false. A button whose Tag holds a DocumentModel stores that document in the shared
 * MainViewModel, sets RemainTime to 60 and closes with true. A caller using ShowDialog therefore
 * gets true only when a document was actually picked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MethodDecorator.Fody.Interfaces;
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.ViewModel;

namespace SelfUI.View
{
    /// <summary>
    /// Interaction logic for BiometricDocumentPopup.xaml
    /// </summary>
    public partial class BiometricDocumentPopup : BasePopup
    {
        /// <summary>
        /// Null whenever the window is not loaded, so the null checks in the handlers keep at most
        /// one timer alive per load.
        /// </summary>
        private DispatcherTimer Timer { get; set; }
        public BiometricDocumentPopup()
        {
            InitializeComponent();

            DataContext = MainViewModel.Instance;
        }

        [LogAspect]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Guards against a repeated Loaded event starting a second timer.
            if (Timer == null)
            {
                Timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(15)
                };
                Timer.Tick += Timer_Tick;

                Timer.Start();
            }
        }

        [LogAspect]
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if (Timer != null)
            {
                Timer.Stop();
                // Detaching the handler and clearing the field lets a later Loaded build a fresh
                // timer.
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }
        }

        [LogAspect]
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timeout fire at most once.
            if (Timer != null) Timer.Stop();
            DialogResult = false;
            Close();
        }

        [LogAspect]
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // A click from a button without a DocumentModel in Tag does nothing, so the popup
            // stays open and the timeout keeps running.
            if (sender is Button btn && btn.Tag is DocumentModel document)
            {
                Player.Play(SOUND_TYPES.CLICK);

                MainViewModel.Instance.Document = document;
                MainViewModel.Instance.RemainTime = 60;
                if (Timer != null) Timer.Stop();
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Marking the event handled suppresses WPF's default boundary feedback, which shifts the
        /// window when a touch drag runs past an edge.
        /// </summary>
        protected override void OnManipulationBoundaryFeedback(ManipulationBoundaryFeedbackEventArgs e)
        {
            e.Handled = true;
        }
    }
}
