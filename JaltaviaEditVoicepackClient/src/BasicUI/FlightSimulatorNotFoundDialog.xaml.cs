using System;
using System.IO;
using System.Windows;
using Jaltavia.EditVoicepack.Client.PresentationModel;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Microsoft.Win32;

namespace Jaltavia.EditVoicepack.Client.BasicUI
{
    /// <summary>
    /// Shown when no flight simulator installation is found. The user browses to a simulator's
    /// executable; the dialog returns true once that folder makes a valid installation.
    /// </summary>
    public partial class FlightSimulatorNotFoundDialog : Window
    {
        public FlightSimulatorNotFoundDialog()
        {
            InitializeComponent();

            exceptionControl.BrowseButtonClicked += BrowseButtonClickedHandler;
        }

        public Exception Exception
        {
            set { exceptionControl.Exception = value; }
        }

        /// <summary>
        /// The installation the user located; null until the dialog returns true.
        /// </summary>
        public PModFlightSimInfo FlightSimInfo { get; private set; }

        /// <summary>
        /// An invalid folder makes FlightSimInfo's constructor throw; the error is shown and the
        /// dialog stays open for another try.
        /// </summary>
        private void BrowseButtonClickedHandler(object sender, EventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                CheckFileExists = true,
                Filter = FlightSimulatorDefinition.OpenFileDialogFilter,
                FilterIndex = FlightSimulatorDefinition.OpenFileDialogFilterDefaultIndex,
                Title = "Locate the Flight Simulator EXE file"
            };

            if (openFileDialog.ShowDialog(this) == true)
            {
                try
                {
                    FlightSimInfo = new PModFlightSimInfo(new FlightSimInfo(Path.GetDirectoryName(openFileDialog.FileName)));
                    DialogResult = true;
                }
                catch (Exception ex)
                {
                    ExceptionDialog.Show(this, ex);
                }
            }
        }
    }
}
