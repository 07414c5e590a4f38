/*
 * Lets the user pick another voice whose sound segments are copied into a target voice of a
 * modification. The constructor builds one entry per voice of the GvpHandler, each bound to that
 * voice's segment collection. Entries listen to the parent's change events and to their segment
 * collections and call back into UpdateSelected, while the parent re-announces its visibility
 * properties whenever any entry reports a change. Changing VoiceIndex therefore ripples through
 * every entry before the parent reselects, and Copy then uses the first selected entry.
 */
namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;

    using Jaltavia.EditVoicepack.DataModel.Gvp;

    internal class PModCopySegmentsFromSource : INotifyPropertyChanged
    {
        private readonly PModModification modification;

        private readonly List<CopySegmentsFromSourceEntry> entries = new List<CopySegmentsFromSourceEntry>();

        /// <summary>
        /// Target voice number, which stays -1 until the constructor assigns the first voice in the
        /// handler's list.
        /// </summary>
        private int voiceIndex;

        public PModCopySegmentsFromSource(PModModification modification)
        {
            this.voiceIndex = -1;

            this.modification = modification;

            foreach (string voiceName in this.modification.GvpHandler.Voices)
            {
                var index = GvpVoiceNameCollection.VoiceNumberFromName(voiceName);
                // Defaults the target to the first voice listed, so with voices numbered 3 and 1
                // in that order the target starts at 3.
                if (this.voiceIndex < 0) this.voiceIndex = index;
                var entry = new CopySegmentsFromSourceEntry(this, modification.GetSoundSegments(index));
                this.entries.Add(entry);
                // Not filtered by property name, so an entry's IsSelected change also makes the
                // parent re-announce its visibility flags.
                entry.PropertyChanged += EntryPropertyChangedHandler;
            }

            // Runs after every entry exists, since it scans the full list.
            this.UpdateSelected();
        }

        private void EntryPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            this.RaisePropertyChanged("IsVisible");
            this.RaisePropertyChanged("IsHelpVisible");
            this.RaisePropertyChanged("IsCopyVisible");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public int VoiceIndex
        {
            get => this.voiceIndex;

            set
            {
                // Setting the same number is a no-op, so no events or reselection fire.
                if (this.voiceIndex != value)
                {
                    this.voiceIndex = value;
                    // Each entry reacts to this name by re-announcing its own IsVisible and
                    // calling UpdateSelected, so reselection runs once per entry and again just
                    // below.
                    this.RaisePropertyChanged("VoiceIndex");
                    this.RaisePropertyChanged("IsVisible");
                    this.RaisePropertyChanged("IsHelpVisible");
                    this.RaisePropertyChanged("IsCopyVisible");
                    this.UpdateSelected();
                }
            }
        }

        /// <summary>
        /// Sorted view for display and for picking the default selection, while the backing list
        /// keeps handler order.
        /// </summary>
        public IEnumerable<CopySegmentsFromSourceEntry> Entries => this.entries.OrderBy(entry => entry.VoiceIndex);

        public bool IsVisible
        {
            get
            {
                foreach (var entry in this.entries)
                {
                    // Hides the panel only when the target voice has an entry and its collection
                    // already holds segments. A target with no matching entry leaves the panel
                    // visible.
                    if (entry.VoiceIndex == this.VoiceIndex && this.modification.GetSoundSegments(this.VoiceIndex).Count != 0) return false;
                }

                return true;
            }
        }

        public bool IsHelpVisible
        {
            get
            {
                // True only when the panel is visible yet no other voice has segments to offer.
                foreach (var entry in this.entries)
                {
                    if (entry.VoiceIndex == this.VoiceIndex && this.modification.GetSoundSegments(this.VoiceIndex).Count != 0) return false;
                    if (entry.IsVisible) return false;
                }

                return true;
            }
        }

        public bool IsCopyVisible
        {
            get
            {
                // True when the target is still empty and at least one other voice has segments.
                var visible = false;
                foreach (var entry in this.entries)
                {
                    if (entry.VoiceIndex == this.VoiceIndex && this.modification.GetSoundSegments(this.VoiceIndex).Count != 0) return false;
                    if (entry.IsVisible) visible = true;
                }

                return visible;
            }
        }

        internal void UpdateSelected()
        {
            // When the panel is hidden, selections are left untouched.
            if (this.IsVisible)
            {
                var selected = this.entries.Where(entry => entry.IsSelected);
                var otherVoiceSelected = false;
                foreach (var entry in selected)
                {
                    // The target voice can't be its own source, so its entry is deselected, and
                    // any other selected entry is kept.
                    if (entry.VoiceIndex != this.VoiceIndex) otherVoiceSelected = true; else entry.IsSelected = false;
                }

                if (!otherVoiceSelected)
                {
                    // Falls back to the lowest-numbered visible voice. With voice 1 empty, voices
                    // 2 and 4 holding segments and target 3, voice 2 is selected.
                    foreach (var entry in this.Entries)
                    {
                        if (entry.IsVisible)
                        {
                            entry.IsSelected = true;
                            break;
                        }
                    }
                }
            }
        }

        internal void Copy()
        {
            foreach (var entry in this.entries)
            {
                // Uses list order rather than voice order and stops at the first selected entry.
                // If none is selected, nothing is copied.
                if (entry.IsSelected)
                {
                    this.modification.GetSoundSegments(this.VoiceIndex).CopyFrom(entry.SoundSegments);
                    break;
                }
            }
        }

        private void RaisePropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public class CopySegmentsFromSourceEntry : INotifyPropertyChanged
        {
            private readonly PModCopySegmentsFromSource source;

            private readonly PModSoundSegmentCollection soundSegments;

            private bool isSelected;

            public event PropertyChangedEventHandler PropertyChanged;

            public CopySegmentsFromSourceEntry(PModCopySegmentsFromSource source, PModSoundSegmentCollection soundSegments)
            {
                this.source = source;
                this.soundSegments = soundSegments;

                // Wires each entry to the parent while the parent's constructor is still running.
                source.PropertyChanged += this.SourcePropertyChangedHandler;
                soundSegments.CollectionChanged += this.SoundSegmentsCollectionChangedHandler;
            }

            private void SoundSegmentsCollectionChangedHandler(object sender, NotifyCollectionChangedEventArgs e)
            {
                this.RaisePropertyChanged("IsVisible");
                this.source.UpdateSelected();
            }

            private void SourcePropertyChangedHandler(object sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "VoiceIndex")
                {
                    this.RaisePropertyChanged("IsVisible");
                    this.source.UpdateSelected();
                }
            }

            public int VoiceIndex => this.soundSegments.VoiceIndex;

            public PModSoundSegmentCollection SoundSegments => this.soundSegments;

            public bool IsSelected
            {
                get => this.isSelected;

                set
                {
                    if (this.isSelected != value)
                    {
                        this.isSelected = value;
                        this.RaisePropertyChanged("IsSelected");
                    }
                }
            }

            public bool IsVisible
            {
                get
                {
                    // An entry is offered only for a different voice that has at least one
                    // segment.
                    if (this.VoiceIndex == this.source.VoiceIndex) return false;

                    if (this.soundSegments.Count == 0) return false;

                    return true;
                }
            }

            private void RaisePropertyChanged(string propertyName)
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public override string ToString()
            {
                foreach (var voiceName in this.source.modification.GvpHandler.Voices)
                {
                    if (GvpVoiceNameCollection.VoiceNumberFromName(voiceName) == this.soundSegments.VoiceIndex) return voiceName;
                }

                // Raised when no voice name in the handler maps back to this entry's number.
                throw new NotSupportedException("Selected voice index not matched to a voice name");
            }
        }
    }
}
