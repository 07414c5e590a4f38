/*
 * Builds the presentation side of the installed flight simulators: one collection holding every
 * instance and one collection per supported simulator definition. All of them share a single
 * presentation model per installation folder. The class watches selection changes on those models
 * and removals from the global instance list. After each, it works out again whether the
 * non-source instances can be enabled and which per-type collections show a warning.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    public class PModFlightSimulators : IWeakEventListener {
        /// <summary>
        /// Presentation models keyed by installation folder. The collections fill it as they ask
        /// for models, and a folder is dropped when its instance is removed.
        /// </summary>
        Dictionary<string, PModFlightSimInfo> instanceLookup = new Dictionary<string, PModFlightSimInfo>();

        public PModFlightSimulators() {
            // Creating the collections fills the lookup, since each one asks
            // GetOrCreatePresentationModel for every instance while it fills itself.
            AllInstances = new PModFlightSimInfoCollection(false, null, GetOrCreatePresentationModel);
            AllInstancesByType = new ObservableCollection<PModFlightSimInfoCollection>();
            foreach (var def in FlightSimulatorDefinition.SupportedFlightSimulators) {
                AllInstancesByType.Add(new PModFlightSimInfoCollection(false, def, GetOrCreatePresentationModel));
            }
            this.FlightSimulatorPaths = PModFlightSimulatorInstancePathCollection.Instance;
            WeakEvents.WeakListChangedEventManager<Jaltavia.EditVoicepack.DataModel.FlightSimInfo>.AddListener(FlightSimInfo.GetFlightSimulatorInstances(),
                this);
            // Set once at start-up; after that it is refreshed when IsSelected changes or an
            // instance is removed.
            EnableOrDisableFS9Instances();

        }

        /// <summary>
        /// The first request for a folder creates the model and subscribes to its PropertyChanged;
        /// later requests return the same object, so selecting an instance in one collection is
        /// seen by every other collection.
        /// </summary>
        PModFlightSimInfo GetOrCreatePresentationModel(FlightSimInfo fsInfo) {
            PModFlightSimInfo presentationModel;
            if (!instanceLookup.TryGetValue(fsInfo.FlightSimulatorFolder, out presentationModel)) {
                presentationModel = new PModFlightSimInfo(fsInfo);
                instanceLookup.Add(fsInfo.FlightSimulatorFolder, presentationModel);
                presentationModel.PropertyChanged += FlightSimInfoPropertyChanged;
            }
            return presentationModel;
        }

        private void FlightSimInfoPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs) {
            // Only IsSelected changes trigger the recalculation.
            if (propertyChangedEventArgs.PropertyName != "IsSelected")
                return;
            this.EnableOrDisableFS9Instances();
        }

        private void EnableOrDisableFS9Instances() {
            // True when any known instance has FS9 content and a definition marked as a GVP
            // source; this one flag drives every non-source instance and every non-source warning.
            var isFS9FlightSimInstanceUpdateable = instanceLookup.Values
                .Any(instance =>
                    instance.GvpContentIdentifier == GvpContentIdentifier.FS9
                        && instance.FlightSimInfo.FlightSimulatorDefinition.IsGvpSource);
            // Non-source instances are enabled exactly when the flag is true; source instances are
            // left as they are.
            foreach (var item in instanceLookup.Values.Where(i => !i.FlightSimInfo.FlightSimulatorDefinition.IsGvpSource))
                item.IsEnabled = isFS9FlightSimInstanceUpdateable;

            foreach (var col in AllInstancesByType) {
                // The definition is looked up by the collection's id, which is null for an empty
                // or mixed collection, so such collections are skipped and keep their current
                // warning.
                var def = FlightSimulatorDefinition.SupportedFlightSimulators.FirstOrDefault(d => d.Id == col.FlightSimulatorId);
                if (def == null || def.IsGvpSource)
                    continue;
                // A null warning hides the text, since IsWarningTextVisible is false for null.
                col.WarningText = isFS9FlightSimInstanceUpdateable ? null : string.Format("EditVoicepack is only able to update the voicepack of {0} unless Microsoft Flight Simulator X or Lockheed Prepar3D is available.", def.FullTitle);

            }
        }

        public PModFlightSimulatorInstancePathCollection FlightSimulatorPaths { get; private set; }
        public PModFlightSimInfoCollection AllInstances { get; private set; }

        public ObservableCollection<PModFlightSimInfoCollection> AllInstancesByType { get; private set; }

        public bool IsEditVoicepack31Installed {
            // True when no supported definition has the id "FS9".
            get { return FlightSimulatorDefinition.SupportedFlightSimulators.All(fsd => fsd.Id != "FS9"); }
        }


        /// <summary>
        /// Additions need no work because models are created on demand. A removal unhooks the
        /// handler and drops the folder from the lookup before the recalculation.
        /// </summary>
        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e) {
            if (managerType == typeof(WeakEvents.WeakListChangedEventManager<FlightSimInfo>)) {
                var ev = e as ListChangedEventArgs<FlightSimInfo>;
                switch (ev.Action) {
                    case ListAction.Added:
                        // not relevant here
                        break;

                    case ListAction.Removed:
                        this.instanceLookup[ev.Item.FlightSimulatorFolder].PropertyChanged -= this.FlightSimInfoPropertyChanged;
                        this.instanceLookup.Remove(ev.Item.FlightSimulatorFolder);
                        // The removed instance may have been the one able to supply the voices.
                        this.EnableOrDisableFS9Instances();
                        break;
                    default:
                        break;
                }
            }

            return true;
        }
    }
}
