/*
 * Holds the text and flags that an About view binds to, as one instance created by the static
 * constructor. The instance constructor subscribes to the backend's product-update task. When that
 * task ends, SetProductUpdateResult moves to the UI dispatcher, fills the status, download link
 * and feature text, starts a timer that cycles through the new features, and raises
 * PropertyChanged for each changed property. The count of loaded modifications is set separately
 * through UpdateModificationCounts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;
using Jaltavia.EditVoicepack.BackendData;

namespace Jaltavia.EditVoicepack.Client {
   public class AboutEditVoicepack : INotifyPropertyChanged {
      public event PropertyChangedEventHandler PropertyChanged;

      static AboutEditVoicepack() {
         Instance = new AboutEditVoicepack();
      }

      private AboutEditVoicepack() {
         // If the update check has already finished, StatusText stays null here until the
         // continuation below sets it.
         if (!BackendConnection.ProductUpdate.IsCompleted) {
            StatusText = "EditVoicepack is checking if a newer version is available...";
         }
         // The continuation may run on a thread other than the UI thread, which is why
         // SetProductUpdateResult checks the dispatcher first.
         BackendConnection.ProductUpdate.ContinueWith(t => SetProductUpdateResult());
         NumberOfModificationsText = "Loading ATC Modifications...";
      }

      public static AboutEditVoicepack Instance { get; private set; }

      public string CurrentVersionText {
         get {
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (currentVersion.EndsWith(".0")) {
               currentVersion = currentVersion.Substring(0, currentVersion.Length - 2);
            }
            return "This is version " + currentVersion + ".";
         }
      }

      public bool IsNewVersionAvailable { get; private set; }

      public bool IsUptodate { get { return !IsNewVersionAvailable; } }

      public bool IsFeatureListAvailable { get; private set; }

      public string StatusText { get; private set; }

      public string CurrentFeatureText { get; private set; }

      public string DownloadPageUrl { get; private set; }

      public string NumberOfModificationsText { get; private set; }

      /// <summary>
      /// Sets the text and notifies bindings directly: 42 gives "42 ATC modifications loaded."
      /// </summary>
      public void UpdateModificationCounts(int totalNumberOfModification) {
         NumberOfModificationsText = string.Format(
                                        "{0} ATC modifications loaded.",
                                        totalNumberOfModification);
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("NumberOfModificationsText"));
      }

      protected virtual void OnPropertyChanged(string propertyName) {
         var handler = PropertyChanged;
         handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
      }

      private async void SetProductUpdateResult() {
         // When called from another thread, it re-enters itself synchronously on the window's
         // dispatcher. With no window yet, it carries on on the calling thread.
         if (App.AppWindow != null
          && !App.AppWindow.Dispatcher.CheckAccess()) {
            App.AppWindow.Dispatcher.Invoke(SetProductUpdateResult, DispatcherPriority.Normal);
            return;
         }
         try {
            // The task has already completed at this point; a faulted task rethrows its exception
            // here, and the catch below handles it.
            var update = await BackendConnection.ProductUpdate;
            CurrentFeatureText = update?.NewFeatures?.FirstOrDefault();
            // A null update, a null feature list or an empty first feature all count as no newer
            // version.
            IsFeatureListAvailable = !string.IsNullOrEmpty(CurrentFeatureText);
            if (!IsFeatureListAvailable) {
               StatusText = "No newer version is available.";
               OnPropertyChanged(nameof(StatusText));
               return;
            }
            var version = update.Version;
            if (version.EndsWith(".0")) {
               version = version.Substring(0, version.Length - 2);
            }
            StatusText = "Update to version " + version + ".";
            IsNewVersionAvailable = true;
            DownloadPageUrl = update.DownloadPageUrl;
            // Update CurrentFeatureText every few seconds
            var features = new List<string>(update.NewFeatures);
            // Rotates the list so it starts with the feature after the one shown: [A, B, C] shows
            // A and becomes [B, C, A], and each 7-second tick then shows B, C, A and so on. A
            // single feature keeps showing itself.
            CurrentFeatureText = features.First();
            features.RemoveAt(0);
            features.Add(CurrentFeatureText);
            // The timer is tied to the application's UI dispatcher (the window may not exist yet)
            // and is never stopped, so it runs for as long as that dispatcher does.
            new DispatcherTimer(TimeSpan.FromSeconds(7), DispatcherPriority.Normal, (sender, args) => {
               CurrentFeatureText = features.First();
               features.RemoveAt(0);
               features.Add(CurrentFeatureText);
               OnPropertyChanged(nameof(CurrentFeatureText));
            }, System.Windows.Application.Current.Dispatcher).Start();
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(IsNewVersionAvailable));
            OnPropertyChanged(nameof(IsUptodate));
            OnPropertyChanged(nameof(CurrentFeatureText));
            OnPropertyChanged(nameof(IsFeatureListAvailable));
            OnPropertyChanged(nameof(DownloadPageUrl));
         } catch (Exception) {
            StatusText = "Unable to determine if a new version is available. Visit www.product-site.example to check.";
         }
         // Raised after both the success path and the catch, so the error text also reaches
         // bindings.
         OnPropertyChanged(nameof(StatusText));
      }
   }
}
