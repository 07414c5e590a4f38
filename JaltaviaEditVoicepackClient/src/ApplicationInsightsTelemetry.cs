/*
 * Sends the program's telemetry to Application Insights, gated by a user-chosen collection level,
 * and passes every tracked item to TroubleshootDataCollector whatever the level. A static
 * constructor sets everything up once: it loads the saved level, creates a shared client with a
 * fresh session id, puts a snapshot-collecting processor into the active telemetry chain, starts a
 * 15-second flush timer and sets the account id from the license state. The instance Track methods
 * all use that shared static client, and the nested processor reads the same static level for each
 * item, so changing Level takes effect at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Jaltavia.EditVoicepack.Client.Properties;
using Jaltavia.EditVoicepack.DomainModel;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.ApplicationInsights.SnapshotCollector;

namespace Jaltavia.EditVoicepack.Client
{
	internal class ApplicationInsightsTelemetry : ITelemetryWriter
	{
		private static readonly TelemetryClient TelemetryClient;
		private static TelemetryLevel level;
		private static SemaphoreSlim flushSemaphore = new SemaphoreSlim(1);
		// Held here so the timer is not collected while the program runs.
		private static Timer flushTimer;

		/// <summary>
		/// Any failure reading the saved level is swallowed, leaving level at the enum's default
		/// value.
		/// </summary>
		static ApplicationInsightsTelemetry()
		{
			try {
				level = (TelemetryLevel) Settings.Default.TelemetryLevel;
			}
			catch {
				// ignored
			}

			TelemetryClient = new TelemetryClient();
			TelemetryClient.InstrumentationKey = GetInstrumentationKey();
			// A new GUID per process, so each program run is its own session.
			TelemetryClient.Context.Session.Id = Guid.NewGuid().ToString();

			var builder = TelemetryConfiguration.Active.TelemetryProcessorChainBuilder;
			builder.Use(next => new ConditionalSnapshotTelemetry(next));
			builder.Build();

			// Keeps the reported account id in step when the license changes at run time.
			EditVoicepackLicense.Instance.PropertyChanged += (sender, args) => SetLicenseProperties();
			flushTimer = new Timer(s => Flush(), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));

			TelemetryClient.Context.Component.Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
			SetLicenseProperties();
		}

		public static TelemetryLevel Level {
			get => level;
			// The value is always applied in memory, but it is saved only when it is not
			// DontCollect.
			set {
				level = value;
				if (level != TelemetryLevel.DontCollect) {
					Settings.Default.TelemetryLevel = (int) level;
					Settings.Default.Save();
				}
			}
		}

		/// <summary>
		/// Called both by the timer and directly. Wait(0) takes the semaphore only if no flush is
		/// running; otherwise flushTask stays completed and the call returns at once. A caller that
		/// does start a flush waits at most one second for it, while the flush itself goes on in
		/// the background and releases the semaphore when it ends.
		/// </summary>
		public static void Flush()
		{
			try {
				Task flushTask = Task.CompletedTask;
				if (flushSemaphore.Wait(0)) {
					flushTask = Task.Run(() => {
						try {
							try {
								TelemetryClient.Flush();
							}
							catch (Exception ex) {
								Telemetry.TrackException(ex);
							}
						}
						finally {
							flushSemaphore.Release();
						}
					});
				}

				flushTask.Wait(1000);
			}
			catch (Exception ex) {
				Telemetry.TrackException(ex);
			}
		}

		/// <summary>
		/// Sent to Application Insights only at Full or above, but always handed to the
		/// troubleshooting collector.
		/// </summary>
		public void TrackEvent(string eventName, IDictionary<string, string> properties, IDictionary<string, double> metrics)
		{
			if (Level >= TelemetryLevel.Full)
				TelemetryClient.TrackEvent(eventName, properties, metrics);
			TroubleshootDataCollector.CollectTelemetryEvent(eventName, properties, metrics);
		}

		/// <summary>
		/// Exceptions need only Minimal, a lower bar than events, page views and traces.
		/// </summary>
		public void TrackException(Exception ex, IDictionary<string, string> properties, IDictionary<string, double> metrics)
		{
			if (Level >= TelemetryLevel.Minimal)
				TelemetryClient.TrackException(ex, properties, metrics);
			TroubleshootDataCollector.CollectTelemetryException(ex, properties, metrics);
		}

		/// <summary>
		/// Copies the optional dictionaries into the page view because it is sent as a telemetry
		/// object rather than through the dictionary overload; null dictionaries are skipped.
		/// </summary>
		public void TrackPageView(string name, TimeSpan viewDuration, IDictionary<string, string> properties,
			IDictionary<string, double> metrics)
		{
			if (Level >= TelemetryLevel.Full) {
				var pageView = new PageViewTelemetry(name);
				pageView.Duration = viewDuration;
				if (properties != null) {
					foreach (var keyValuePair in properties) {
						pageView.Properties[keyValuePair.Key] = keyValuePair.Value;
					}
				}
				if (metrics != null) {
					foreach (var keyValuePair in metrics) {
						pageView.Metrics[keyValuePair.Key] = keyValuePair.Value;
					}
				}
				TelemetryClient.TrackPageView(pageView);
			}
			TroubleshootDataCollector.CollectTelemetryPageView(name, viewDuration, properties, metrics);
		}

		/// <summary>
		/// Like the other four trace methods, this one passes metrics only to the collector, and it
		/// names the severity there as a string.
		/// </summary>
		public void TrackTraceVerbose(string message, IDictionary<string, string> properties, IDictionary<string, double> metrics)
		{
			if (Level >= TelemetryLevel.Full)
				TelemetryClient.TrackTrace(message, SeverityLevel.Verbose, properties);
			TroubleshootDataCollector.CollectTelemetryTrace(message, "Verbose", properties, metrics);
		}

		public void TrackTraceInformation(string message, IDictionary<string, string> properties, IDictionary<string, double> metrics)
		{
			if (Level >= TelemetryLevel.Full)
				TelemetryClient.TrackTrace(message, SeverityLevel.Information, properties);
			TroubleshootDataCollector.CollectTelemetryTrace(message, "Information", properties, metrics);
		}

		public void TrackTraceWarning(string message, IDictionary<string, string> properties, IDictionary<string, double> metrics)
		{
			if (Level >= TelemetryLevel.Full)
				TelemetryClient.TrackTrace(message, SeverityLevel.Warning, properties);
			TroubleshootDataCollector.CollectTelemetryTrace(message, "Warning", properties, metrics);
		}

		public void TrackTraceError(string message, IDictionary<string, string> properties, IDictionary<string, double> metrics)
		{
			if (Level >= TelemetryLevel.Full)
				TelemetryClient.TrackTrace(message, SeverityLevel.Error, properties);
			TroubleshootDataCollector.CollectTelemetryTrace(message, "Error", properties, metrics);
		}

		public void TrackTraceCritical(string message, IDictionary<string, string> properties, IDictionary<string, double> metrics)
		{
			if (Level >= TelemetryLevel.Full)
				TelemetryClient.TrackTrace(message, SeverityLevel.Critical, properties);
			TroubleshootDataCollector.CollectTelemetryTrace(message, "Critical", properties, metrics);
		}

		/// <summary>
		/// A licensed user is identified by the license user name. An unlicensed user gets a
		/// 32-hex-digit GUID in "N" format, created once and saved in settings, so the same
		/// evaluation id is reused on later runs.
		/// </summary>
		private static void SetLicenseProperties()
		{
			if (EditVoicepackLicense.Instance.IsLicensed) {
				TelemetryClient.Context.User.AccountId = EditVoicepackLicense.Instance.UserName;
			}
			else {
				var userGuid = Settings.Default.TelemetryEvalUserId;
				if (string.IsNullOrEmpty(userGuid)) {
					// Generate new GUID
					userGuid = Guid.NewGuid().ToString("N");
					Settings.Default.TelemetryEvalUserId = userGuid;
					Settings.Default.Save();
				}

				TelemetryClient.Context.User.AccountId = userGuid;
			}
		}

		private static string GetInstrumentationKey()
		{
			var instrumentationKey = "<instrumentation-key>";
			// EditVoicepack dev
			if (Environment.UserName.ToUpperInvariant() == "DEVUSER" && Environment.UserDomainName.ToUpperInvariant() == "DEVDOMAIN")
				instrumentationKey = "<dev-instrumentation-key>";
			return instrumentationKey;
		}

		/// <summary>
		/// Inserted into the processor chain. At Minimal or above, items go through a snapshot
		/// collector that wraps the next processor; below that, they go straight to the next
		/// processor.
		/// </summary>
		private class ConditionalSnapshotTelemetry : ITelemetryProcessor
		{
			private ITelemetryProcessor next;
			private SnapshotCollectorTelemetryProcessor snapshotCollector;
			public ConditionalSnapshotTelemetry(ITelemetryProcessor next)
			{
				this.next = next ?? throw new ArgumentNullException(nameof(next));
			}

			public void Process(ITelemetry item)
			{
				if (Level >= TelemetryLevel.Minimal) {
					// Built lazily on the first item that qualifies and kept after that, even if
					// the level later drops.
					if (snapshotCollector == null) {
						snapshotCollector = new SnapshotCollectorTelemetryProcessor(next, new SnapshotCollectorConfiguration {
							IsEnabledInDeveloperMode = true,
						});
					}
					snapshotCollector.Process(item);
				}
				else {
					next.Process(item);
				}
			}
		}

		public void CollectFolderInCaseOfError(string path, string pattern, bool recursive)
		{
			TroubleshootDataCollector.CollectFolder(path, pattern, recursive);
		}

		public void CollectFileInCaseOfError(string path)
		{
			TroubleshootDataCollector.CollectFile(path);
		}

		public void CollectRegistryKeyInCaseOfError(string registryPath, string value)
		{
			TroubleshootDataCollector.CollectRegistryValue(registryPath, value);
		}

		public string GetTelemetryUserId()
		{
			return TelemetryClient.Context.User.AccountId;
		}
	}
}
