/*
 * At most once per process, and only at Full telemetry, compares the GVP identifiers that the
 * monitored flight simulator needs against those the loaded data storages provide, and posts any
 * missing ones to the backend. ReportMissing builds the set of available identifiers. It then
 * reports at once, or waits for the monitor to finish loading aircraft.cfg files and reports from
 * the PropertyChanged handler. hasReported, availableIdentifiers and eventHooked are shared static
 * state that keeps a second call or event from reporting twice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Jaltavia.EditVoicepack.BackendData;
using Jaltavia.EditVoicepack.BackendData.ModificationDistribution;
using Jaltavia.EditVoicepack.Client.Properties;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.MonitoredFlightSimInstances;

namespace Jaltavia.EditVoicepack.Client
{
	public static class MissingModificationsReporter
	{
		private static bool hasReported;
		private static HashSet<StringAndGvpContentIdentifierKey> availableIdentifiers;
		private static bool eventHooked;

		public static void ReportMissing(IEnumerable<DataStorage> dataStorages)
		{
			if (ApplicationInsightsTelemetry.Level < TelemetryLevel.Full)
				return;

			// A non-null availableIdentifiers means a report is already pending or in flight, so
			// repeated calls do nothing.
			if (hasReported || availableIdentifiers != null)
				return;

			var identifiersFromModifications = dataStorages.SelectMany(dataStorage => dataStorage.AllModifications,
				(dataStorage, mod) => new StringAndGvpContentIdentifierKey(mod.FullIdentifier, mod.GvpContentIdentifier));
			// Casts each storage to Group to get its content identifier, so a storage that is not
			// a Group throws here.
			var identifiersFromGvpTypes = dataStorages.SelectMany(dataStorage => dataStorage.GvpHandler.Identifiers,
				(dataStorage, identifier) => new StringAndGvpContentIdentifierKey(identifier.Text, ((Group) dataStorage).GvpContentIdentifier));
			availableIdentifiers = new HashSet<StringAndGvpContentIdentifierKey>(identifiersFromModifications.Union(identifiersFromGvpTypes));

			if (FlightSimMonitor.Instance.IsLoadingAircraftCfgFiles) {
				FlightSimMonitor.Instance.PropertyChanged += FlightSimMonitorPropertyChanged;
				eventHooked = true;
			}
			else {
				Report();
			}
		}

		private static void FlightSimMonitorPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			if (!hasReported && !FlightSimMonitor.Instance.IsLoadingAircraftCfgFiles)
				Report();
		}

		private static void Report()
		{
			try {
				// Unhooks first, so no later change event runs Report again.
				if (eventHooked) {
					FlightSimMonitor.Instance.PropertyChanged -= FlightSimMonitorPropertyChanged;
					eventHooked = false;
				}

				// If the monitor has an error, this returns without reporting. Because the handler
				// is already unhooked and availableIdentifiers stays set, later ReportMissing
				// calls also do nothing.
				if (hasReported || availableIdentifiers == null || FlightSimMonitor.Instance.Error != null)
					return;
				hasReported = true;

				var missingStringAndGvpContentIdentifiers = FlightSimMonitor.Instance.RequiredGvpIdentifiers
					.Select(req => new { req, key = new StringAndGvpContentIdentifierKey(req.GvpIdentifier, req.GvpContentIdentifier) })
					.Where(a => !availableIdentifiers.Contains(a.key))
					.Select(a => a.key)
					.ToArray();

				Telemetry.SetPageMetric("Missing Modifications", missingStringAndGvpContentIdentifiers.Count());
				Telemetry.TrackTraceInformation("ReportMissingModifications");

				if (!missingStringAndGvpContentIdentifiers.Any())
					return;

				// Each missing entry is sent as the string identifier and the content identifier
				// joined by "|". The token saved from the previous report goes with it.
				var report = new MissingModificationsReport {
					LastReportingToken = Settings.Default.LastReportMissingIdentifiersToken,
					MissingIdentifiers = missingStringAndGvpContentIdentifiers.Select(m => m.StringIdentifier + "|" + m.GvpContentIdentifier)
				};
				var task = BackendConnection.PostAsync<MissingModificationsReport, string>("/MissingModifications", report);
				// If the post failed, t.Result throws and the exception is tracked.
				// availableIdentifiers is cleared first either way, and because hasReported stays
				// true, no new report starts.
				task.ContinueWith(t => {
					try {
						availableIdentifiers = null;

						Settings.Default.LastReportMissingIdentifiersToken = t.Result;
						Settings.Default.Save();
					}
					catch (Exception ex) {
						Telemetry.TrackException(ex);
					}
				});
			}
			catch (Exception ex) {
				Telemetry.TrackException(ex);
			}
		}
	}
}
