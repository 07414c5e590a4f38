/*
 * Presents one voice set of a voicepack update: its sorted voice sources, the simulators it may
 * target grouped by definition, and the targets that are currently chosen. The constructor
 * subscribes to the source list, the target list and the model's property changes.
 * ReceiveWeakEvent turns those changes into PropertyChanged for the titles, the 32-bit and 64-bit
 * target texts and visibilities, and the variation settings. Each target wrapper is built over the
 * one matching entry in the settings' shared simulator list, so selection state is shared across
 * voice sets.
 */
using Jaltavia.EditVoicepack.Client.WeakEvents;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.UpdateVoicepack;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.UpdateVoicepack
{
    public class PModUpdateVoicepackVoiceSet : INotifyPropertyChanged, IWrapDataModelObject<UpdateVoicepackVoiceSet>, IWeakEventListener
    {
        public event PropertyChangedEventHandler PropertyChanged;
        
        private readonly UpdateVoicepackVoiceSet model;
        private readonly PModUpdateVoicepackSettings updateVoicepackSettings;

        /// <summary>
        /// updateVoicepackSettings must already hold its simulator list, because getFlightSimPMod
        /// searches it while the constructor builds the target collections.
        /// </summary>
        public PModUpdateVoicepackVoiceSet(UpdateVoicepackVoiceSet model, PModUpdateVoicepackSettings updateVoicepackSettings)
        {
            this.updateVoicepackSettings = updateVoicepackSettings;
            this.model = model;
            WeakListChangedEventManager<FlightSimInfo>.AddListener(this.model.SourceFlightSimulators, this);
            WeakListChangedEventManager<FlightSimInfo>.AddListener(this.model.TargetFlightSimulators, this);
            WeakPropertyChangedEventManager.AddListener(this.model, this);

            // The voice sources are wrapped once, in name order, and the list is not rebuilt when
            // the model's sources change later.
            VoiceSources = model.VoiceSources
                                .OrderBy(vs => vs.Name)
                                .Select(vs => new PModUpdateVoicepackVoiceSource(vs))
                                .ToList();

            TargetFlightSimulatorInfosByType = new ObservableCollection<PModFlightSimInfoCollection>();

            // If any source simulator allows use in any simulator, every supported definition gets
            // a group. Otherwise only definitions matching a source's Id get a group, so a voice
            // set sourced only from one simulator type offers only that type.
            bool anyAllowUseInAnySim = model.SourceFlightSimulators.Any(fsi => fsi.FlightSimulatorDefinition.AllowUseInAnySimulator);
            // Single throws unless exactly one shared entry has the same folder, so each folder
            // must appear once in the settings' simulator list.
            Func<FlightSimInfo, PModFlightSimInfo> getFlightSimPMod = fsi => updateVoicepackSettings.FlightSimulators.AllInstances.Single(pmodFsi => fsi.FlightSimulatorFolder == pmodFsi.FlightSimulatorFolder);

            foreach (FlightSimulatorDefinition definition in FlightSimulatorDefinition.SupportedFlightSimulators)
            {
                if (anyAllowUseInAnySim || model.SourceFlightSimulators.Any(fsi => fsi.FlightSimulatorDefinition.Id == definition.Id))
                {
                    // Each group creates its entries through a factory that wraps the shared entry
                    // for the folder, tied to this voice set so that UseVoiceSet edits this
                    // model's target list.
                    TargetFlightSimulatorInfosByType.Add(new PModFlightSimInfoCollection(true, definition, fsi => new PModUpdateVoicepackTargetFlightSimInfo(this, getFlightSimPMod(fsi))));
                }
            }
            // Targets holds simulators that use this voice set and which are selected in the
            // shared list; it follows changes of the voice set's target list too.
            Targets = new PModFlightSimInfoCollection(fsi => model.TargetFlightSimulators.Contains(fsi) && getFlightSimPMod(fsi).IsSelected, getFlightSimPMod);
            // Registering Targets on the target list lets it pick up additions and removals made
            // through UseVoiceSet.
            WeakListChangedEventManager<FlightSimInfo>.AddListener(this.model.TargetFlightSimulators, Targets);
            Targets.CollectionChanged += TargetsCollectionChangedHandler;
        }

        /// <summary>
        /// When the chosen targets change, the bitness visibilities and display strings are raised
        /// again so the views recompute them from Targets.
        /// </summary>
        private void TargetsCollectionChangedHandler(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Contains32BitTargetsVisibility)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Contains64BitTargetsVisibility)));

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Get32BitTargetsDisplayString)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Get64BitTargetsDisplayString)));
        }

        #region Displayable Only Properties

        public UpdateVoicepackVoiceSet DataModelItem => model;

        public GvpHandler GvpHandler => DataModelItem.GvpHandler;

        /// <summary>
        /// The 50 passed here is the character limit for the joined source simulator names.
        /// </summary>
        public string SpeedTitle => "Adjust the speed of voices from " + FlightSimInfo.GetDisplayString(50, model.SourceFlightSimulators);

        public string VoiceVariationTitle => "Adjust the variation of voices from " + FlightSimInfo.GetDisplayString(50, model.SourceFlightSimulators);

        public string UseInFlightSimTitle => "Use the voices from " + FlightSimInfo.GetDisplayString(50, model.SourceFlightSimulators);

        public PModFlightSimInfoCollection Targets { get; private set; }

        public ObservableCollection<PModFlightSimInfoCollection> TargetFlightSimulatorInfosByType { get; }

        public System.Collections.Generic.IEnumerable<PModUpdateVoicepackVoiceSource> VoiceSources { get; }

        public string GetDisplayString(int targetMaxCharacters)
        {
            return FlightSimInfo.GetDisplayString(targetMaxCharacters, model.SourceFlightSimulators);
        }

        /// <summary>
        /// The 32-bit and 64-bit display strings split Targets on the definition's Is64Bit flag,
        /// and each has a 100-character limit.
        /// </summary>
        public string Get32BitTargetsDisplayString => FlightSimInfo.GetDisplayString(100, Targets.Where(fs => !fs.FlightSimInfo.FlightSimulatorDefinition.Is64Bit).Select(fs => fs.FlightSimInfo));

        public string Get64BitTargetsDisplayString => FlightSimInfo.GetDisplayString(100, Targets.Where(fs => fs.FlightSimInfo.FlightSimulatorDefinition.Is64Bit).Select(fs => fs.FlightSimInfo));

        /// <summary>
        /// Collapsed when no target of this bitness is present, so a view can hide the matching
        /// settings.
        /// </summary>
        public Visibility Contains32BitTargetsVisibility => Targets.Any(fs => !fs.FlightSimInfo.FlightSimulatorDefinition.Is64Bit) ? Visibility.Visible : Visibility.Collapsed;

        public Visibility Contains64BitTargetsVisibility => Targets.Any(fs => fs.FlightSimInfo.FlightSimulatorDefinition.Is64Bit) ? Visibility.Visible : Visibility.Collapsed;

        public PModUpdateVoicepackSettings UpdateVoicepackSettings => updateVoicepackSettings;

        /// <summary>
        /// Returns true for every event it receives, including those that match no branch.
        /// </summary>
        bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            PropertyChangedEventArgs pce = e as PropertyChangedEventArgs;

            // Source changes affect the titles built from the sources.
            if (sender == model.SourceFlightSimulators)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SpeedTitle)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VoiceVariationTitle)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseInFlightSimTitle)));
            }
            else if (sender == model.TargetFlightSimulators || sender is FlightSimInfo)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Get32BitTargetsDisplayString)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Get64BitTargetsDisplayString)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Contains32BitTargetsVisibility)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Contains64BitTargetsVisibility)));
            }
            else if (sender == model && pce != null)
            {
                switch (pce.PropertyName)
                {
                    case nameof(UpdateVoicepackVoiceSet.NumberOfVariationsFor32BitSimulators):
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnableVariationsFor32BitTargets)));
                        break;
                    case nameof(UpdateVoicepackVoiceSet.NumberOfVariationsFor64BitSimulators):
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NumberOfVariationsFor64BitTargets)));
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NumberOfVariationsFor64BitTargetsText)));
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// The 32-bit count is shown as an on/off switch. Any count above zero reads as true, and a
        /// set writes 1 or 0. For example, with a stored count of 3, setting true finds 3 ≠ 1 and
        /// stores 1.
        /// </summary>
        public bool EnableVariationsFor32BitTargets
        {
            get => model.NumberOfVariationsFor32BitSimulators > 0;
            set
            {
                if (model.NumberOfVariationsFor32BitSimulators != (value ? 1 : 0))
                {
                    model.NumberOfVariationsFor32BitSimulators = (value ? 1 : 0);
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnableVariationsFor32BitTargets)));
                }
            }
        }

        public int NumberOfVariationsFor64BitTargets
        {
            get => model.NumberOfVariationsFor64BitSimulators;
            set
            {
                if (model.NumberOfVariationsFor64BitSimulators != value)
                {
                    model.NumberOfVariationsFor64BitSimulators = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NumberOfVariationsFor64BitTargets)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NumberOfVariationsFor64BitTargetsText)));
                }
            }
        }

        /// <summary>
        /// Counts from 0 to 10 use spelled-out text. Any other count goes to the default and is
        /// printed as a number, so 12 gives "12 extra variations will be added for each original
        /// voice."
        /// </summary>
        public string NumberOfVariationsFor64BitTargetsText
        {
            get
            {
                switch (model.NumberOfVariationsFor64BitSimulators)
                {
                    case 0: return "No extra variations, only the original voices will be used.";
                    case 1: return "One extra variation will be added for each original voice.";
                    case 2: return "Two extra variations will be added for each original voice.";
                    case 3: return "Three extra variations will be added for each original voice.";
                    case 4: return "Four extra variations will be added for each original voice.";
                    case 5: return "Five extra variations will be added for each original voice.";
                    case 6: return "Six extra variations will be added for each original voice.";
                    case 7: return "Seven extra variations will be added for each original voice.";
                    case 8: return "Eight extra variations will be added for each original voice.";
                    case 9: return "Nine extra variations will be added for each original voice.";
                    case 10: return "Ten extra variations will be added for each original voice.";

                    default: return $"{model.NumberOfVariationsFor64BitSimulators} extra variations will be added for each original voice.";
                }
            }
        }

        #endregion
    }
}
