/*
 * Warns when one voice of a modification has no sound segments, which makes the speech engine skip
 * it. The result is cached in isFailing. It is recomputed whenever that voice's segment list
 * reports a change through a weak listener, and a property change is raised only when the result
 * flips. Each voice has its own instance and identifier, plus an ignore-all action covering every
 * such warning on the modification.
 */
using Jaltavia.EditVoicepack.Client.PresentationModel.Warnings.Actions;
using Jaltavia.EditVoicepack.Client.WeakEvents;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using System;
using System.Globalization;
using System.Windows;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Warnings
{
    public class PModNoSoundSegmentsWarning : PModModificationWarning, IWeakEventListener
    {
        private readonly SoundSegmentCollection soundSegments;
        private readonly int voiceIndex;
        private bool isFailing;

        internal PModNoSoundSegmentsWarning(PModModification modification, int voiceIndex) : base(modification)
        {
            this.voiceIndex = voiceIndex;
            // The voice index selects a voice name from the handler, which is converted into the
            // voice number used to fetch that voice's segment list.
            int voice = GvpVoiceNameCollection.VoiceNumberFromName(modification.GvpHandler.Voices[voiceIndex]);
            soundSegments = modification.Item.GetSoundSegments(voice);
            WeakListChangedEventManager<SoundSegment>.AddListener(soundSegments, this);
            isFailing = soundSegments.Count == 0;
            Actions.Add(new PModIgnoreAllWarningsAction<PModNoSoundSegmentsWarning>(this, modification));
        }

        /// <summary>
        /// The index is formatted with the invariant culture so the stored identifier, such as
        /// Modification.Voices.2.NoSegments, is the same on every machine, and ignoring stays
        /// separate per voice.
        /// </summary>
        public override string WarningIdentifier => "Modification.Voices." + voiceIndex.ToString(CultureInfo.InvariantCulture) + ".NoSegments";

        public override string WarningText => $"No audio fragments defined for " + soundSegments.Modification.GvpHandler.Voices[voiceIndex] + ".";

        public override bool IsWarningValidationFailing => isFailing;

        public override string Description => $"Without audio fragments the ATC speech engine of your flight simulator will skip over the modification; resulting in missing or incomplete sentences.";

        bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            var wasFailing = isFailing;
            // For example removing the only segment flips isFailing to true and raises a change;
            // adding a second segment to a list of one leaves it false and raises nothing.
            isFailing = soundSegments.Count == 0;
            if (isFailing != wasFailing)
            {
                RaisePropertyChanged(nameof(IsWarningValidationFailing));
            }
            return true;
        }
    }
}
