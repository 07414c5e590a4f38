/*
 * Starts the WPF application. The constructor migrates user settings and sends unhandled
 * exceptions to telemetry. OnStartup either runs an elevated update and shuts down, or reads the
 * /troubleshoot folder argument and shows the main window, and OnExit flushes telemetry. AppWindow
 * stays null until that window is created, and AboutEditVoicepack checks it before switching to
 * the window's dispatcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Jaltavia.EditVoicepack.Client.BasicUI;
using Jaltavia.EditVoicepack.Client.Properties;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.TroubleShoot;
using Jaltavia.EditVoicepack.InstallerApi;

namespace Jaltavia.EditVoicepack.Client {
   public partial class App : Application {
      static App() {
         Console.WriteLine("In EditVoicepack App static constructor.");
      }

      public App() {
         Console.WriteLine("In EditVoicepack App instance constructor.");
         // Upgrade copies settings saved by a previous version, and the flag is then cleared in
         // the current settings.
         if (Settings.Default.MigrateSettingsFromOlderVersion) {
            Settings.Default.Upgrade();
            Settings.Default.MigrateSettingsFromOlderVersion = false;
         }
         Telemetry.TelemetryWriter = new ApplicationInsightsTelemetry();
         AppDomain.CurrentDomain.UnhandledException += (sender, args) => {
            // This event cannot keep the process alive, so the exception is flushed to telemetry
            // at once.
            Telemetry.TrackException((Exception)args.ExceptionObject);
            ApplicationInsightsTelemetry.Flush();
         };
         // Marking UI-thread exceptions as handled keeps the application running after they are
         // reported.
         DispatcherUnhandledException += (sender, args) => {
            if (Debugger.IsAttached) {
               Debugger.Break();
            }
            Telemetry.TrackException(args.Exception);
            ApplicationInsightsTelemetry.Flush();
            args.Handled = true;
         };
         Console.WriteLine("EditVoicepack App instance constructor completed without exception.");
      }

      internal static ApplicationWindow AppWindow { get; private set; }

      protected override void OnStartup(StartupEventArgs e) {
         // The elevated copy that an update of a protected installation starts runs that update
         // and exits, also when it throws: a copy that has opened no window would not end by itself.
         if (e.Args.Length == 2 && e.Args[0] == VoicepackUpdater.ElevatedUpdateSwitch) {
            try {
               VoicepackUpdater.ExecuteElevated(e.Args[1], EditVoicepackLicense.Instance.IsLicensed);
            } finally {
               Shutdown();
            }
            return;
         }
         var lookingForTroubleshootFolderArgument = false;
         // The folder is the first argument after /troubleshoot that does not start with "/":
         // "/troubleshoot /x C:\logs" sets C:\logs. Other arguments are ignored, and when the flag
         // is repeated the last folder wins.
         foreach (var arg in e.Args) {
            if (arg.Equals(
                  "/troubleshoot",
                  StringComparison.InvariantCultureIgnoreCase)) {
               lookingForTroubleshootFolderArgument = true;
               continue;
            }
            if (!(lookingForTroubleshootFolderArgument && !arg.StartsWith("/"))) {
               continue;
            }
            lookingForTroubleshootFolderArgument = false;
            SystemAccess.TroubleShootFolder = arg;
         }
         Console.WriteLine("In App.OnStartup, creating main window.");
         AppWindow = new ApplicationWindow();
         Console.WriteLine("In App.OnStartup, displaying main window.");
         AppWindow.Show();
         Console.WriteLine("App.OnStartup constructor completed without exception.");
      }

      protected override void OnExit(ExitEventArgs e) {
         ApplicationInsightsTelemetry.Flush();
         // Waits one second on the UI thread after flushing, which delays exit by that much.
         Thread.Sleep(1000);
         base.OnExit(e);
      }

      /// <summary>
      /// The folder that holds the running assembly.
      /// </summary>
      public static string ApplicationPath => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
   }
}
