/*
 * Wraps one shared simulator entry so that it can appear as a target of a single voice set.
 * Ticking UseVoiceSet adds or removes the simulator in that voice set's target list, while
 * IsSelected reads and writes the shared entry. Property changes raised by the shared entry are
 * raised again by this wrapper.
 */
using Jaltavia.EditVoicepack.Client.WeakEvents;
using System;
using System.ComponentModel;
using System.Windows;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.UpdateVoicepack
{
    public class PModUpdateVoicepackTargetFlightSimInfo : PModFlightSimInfo, IWeakEventListener
    {
        private readonly PModUpdateVoicepackVoiceSet owningVoiceSet;
        private readonly PModFlightSimInfo pmodFlightSimInfo;

        public PModUpdateVoicepackTargetFlightSimInfo(PModUpdateVoicepackVoiceSet owningVoiceSet, PModFlightSimInfo flightSimInfo)
            : base(flightSimInfo.FlightSimInfo)
        {
            this.owningVoiceSet = owningVoiceSet;
            pmodFlightSimInfo = flightSimInfo;
            // Property changes of the shared entry reach ReceiveWeakEvent, which raises them again
            // under the same name so bindings on this wrapper refresh.
            WeakPropertyChangedEventManager.AddListener(flightSimInfo, this);
        }

        public bool UseVoiceSet
        {
            get { return owningVoiceSet.DataModelItem.TargetFlightSimulators.Contains(FlightSimInfo); }
            set
            {
                // Acting only on a real change stops the same simulator from being added twice,
                // and stops a refresh of the warnings when nothing changed.
                if (value != UseVoiceSet)
                {
                    if (value)
                    {
                        owningVoiceSet.DataModelItem.TargetFlightSimulators.Add(FlightSimInfo);
                    }
                    else
                    {
                        owningVoiceSet.DataModelItem.TargetFlightSimulators.Remove(FlightSimInfo);
                    }

                    owningVoiceSet.UpdateVoicepackSettings.Update32bitSimulatorWarnings();
                }
            }
        }

        /// <summary>
        /// Selection is not stored here, so every wrapper built over one shared entry reports the
        /// same IsSelected value.
        /// </summary>
        public override bool IsSelected
        {
            get => pmodFlightSimInfo.IsSelected;
            set => pmodFlightSimInfo.IsSelected = value;
        }

        public override string ToString()
        {
            return "PModUpdateVoicepackTargetFlightSimInfo:" + FlightSimInfo.FlightSimulatorFolder;
        }

        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            if (sender == pmodFlightSimInfo)
            {
                if (e is PropertyChangedEventArgs pce)
                {
                    OnPropertyChanged(pce.PropertyName);
                }
            }

            return true;
        }
    }
}
