/*
 * Lets the user add a flight simulator installation by picking its executable. The button handler
 * runs inside a telemetry command context and opens a file dialog owned by the enclosing window,
 * using the filter and default index from FlightSimulatorDefinition. When the user confirms, it
 * adds the chosen file's folder to the FlightSimulatorPaths of the PModUpdateVoicepackSettings
 * that is the page's DataContext. Failures while adding are tracked and reported instead of being
 * thrown, and hyperlinks on the page are handed to Process.Start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Navigation;
using Jaltavia.EditVoicepack.Client.BasicUI;
using Jaltavia.EditVoicepack.Client.PresentationModel;
using Jaltavia.EditVoicepack.Client.PresentationModel.UpdateVoicepack;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Microsoft.Win32;

namespace Jaltavia.EditVoicepack.Client.UpdateVoicepackWizard
{
  /// <summary>
  /// Interaction logic for UpdateVoicepackInstallationsPage.xaml
  /// </summary>
  public partial class UpdateVoicepackInstallationsPage
  {
    public UpdateVoicepackInstallationsPage()
    {
      InitializeComponent();
    }


    #region Private methods

    private void AddFlightSimulatorInstallationButtonClick(object sender, RoutedEventArgs e)
    {
      using (Telemetry.CreateCommandContext("Add Flight Simulator", "Button"))
      {
        // The DataContext must be a PModUpdateVoicepackSettings; any other type makes this cast
        // throw.
        var pmodUpdateVoicepackSettings = (PModUpdateVoicepackSettings)DataContext;
        var sbSimulatorEntries = new StringBuilder();

        foreach (PModFlightSimInfoCollection pmodFlightSimInfoCollection in pmodUpdateVoicepackSettings.FlightSimulators.AllInstancesByType)
        {
          sbSimulatorEntries.Append(pmodFlightSimInfoCollection.FlightSimulatorFullTitle);
          sbSimulatorEntries.Append(" (");
          sbSimulatorEntries.Append(pmodFlightSimInfoCollection.FlightSimulatorMainExecutableFilename);
          sbSimulatorEntries.Append(")|");
          sbSimulatorEntries.Append(pmodFlightSimInfoCollection.FlightSimulatorMainExecutableFilename);
          sbSimulatorEntries.Append('|');
        }

        sbSimulatorEntries.Append("All supported Flight Simulators|");

        foreach (PModFlightSimInfoCollection pmodFlightSimInfoCollection in pmodUpdateVoicepackSettings.FlightSimulators.AllInstancesByType)
        {
          if (sbSimulatorEntries[sbSimulatorEntries.Length - 1] != '|')
          {
            sbSimulatorEntries.Append(';');
          }

          sbSimulatorEntries.Append(pmodFlightSimInfoCollection.FlightSimulatorMainExecutableFilename);
        }

        var openFileDialog = new OpenFileDialog();
        // CheckFileExists makes the dialog itself refuse names that do not exist, so only an
        // existing file reaches the add below.
        openFileDialog.CheckFileExists = true;
        openFileDialog.Filter = FlightSimulatorDefinition.OpenFileDialogFilter;
        openFileDialog.FilterIndex = FlightSimulatorDefinition.OpenFileDialogFilterDefaultIndex;
        openFileDialog.Title = "Locate the Flight Simulator EXE file";

        //
        // Find the root element (should be our wizard window)
        //
        DependencyObject ancestor = VisualTreeHelper.GetParent(this);

        // Climbs the visual tree until it meets a Window so the dialog gets that window as its
        // owner; this relies on the page being hosted inside a Window.
        while (!(ancestor is Window))
        {
          ancestor = VisualTreeHelper.GetParent(ancestor);
        }

        bool? continueOperation = openFileDialog.ShowDialog((Window)ancestor);

        // ShowDialog returns true only when the user confirms; Cancel or closing the dialog gives
        // false, so nothing is added.
        if (continueOperation.HasValue && continueOperation.Value)
        {
          try
          {
            // Only the folder is stored: picking C:\Sims\X\sim.exe adds C:\Sims\X.
            pmodUpdateVoicepackSettings.FlightSimulators.FlightSimulatorPaths.Add(Path.GetDirectoryName(openFileDialog.FileName));
          }
          catch (Exception ex)
          {
            // Exceptions from the add are recorded in telemetry and passed to the application's
            // error handling instead of escaping the click handler.
            Telemetry.TrackException(ex);
            ApplicationWindow.OnException(ex);
          }
        }
      }
    }

    private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
      Process.Start(e.Uri.ToString());
    }


    #endregion Private methods
  }
}
