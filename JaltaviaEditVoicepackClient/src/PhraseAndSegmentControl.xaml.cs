/*
 * A WPF user control lists the voices of the current modification, sorted by voice number, and
 * shows the wave file and sound segments of the selected voice. When the data context becomes a
 * modification with a different handler, the list is rebuilt and its first entry selected. With
 * the same handler, only the warnings on the existing entries are refreshed. Choosing a voice
 * updates the wave view, the segment list and both segment controls' voice index, then plays the
 * sound. Undo actions on a segment collection reselect that voice silently and select the affected
 * marker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Jaltavia.EditVoicepack.Client.BasicUI;
using Jaltavia.EditVoicepack.Client.Controls;
using Jaltavia.EditVoicepack.Client.PresentationModel;
using Jaltavia.EditVoicepack.Client.PresentationModel.Warnings;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Gvp;

namespace Jaltavia.EditVoicepack.Client
{
    public partial class PhraseAndSegmentControl : UserControl
    {
        /// <summary>
        /// Compared with each new modification's handler to decide between rebuilding the voice
        /// list and refreshing only its warnings.
        /// </summary>
        private GvpHandler gvpHandler;
        
        public PhraseAndSegmentControl()
        {
            InitializeComponent();

            DataContextChanged += OnDataContextChanged;

            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                // In design mode no undo buffer subscription is made, so the designer never
                // touches MainForm.Instance.
                MainForm.Instance.UndoBuffer.Action += UndoBufferActionHandler;
            }

            UpdateToolTips();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is PModModification pModModification)
            {
                if (this.gvpHandler != pModModification.GvpHandler)
                {
                    this.gvpHandler = pModModification.GvpHandler;
                    
                    // Sort the voice list
                    List<VoiceListEntry> sortedVoiceList = new List<VoiceListEntry>(this.gvpHandler.Voices.Count);
                    // i is the handler's position, and NoSoundSegmentWarnings is read at the same
                    // position, so it must hold at least as many items as Voices.
                    for (int i = 0; i < this.gvpHandler.Voices.Count; ++i)
                    {
                        sortedVoiceList.Add(new VoiceListEntry(this.gvpHandler.Voices[i], i,
                                                               pModModification.NoSoundSegmentWarnings[i]));
                    }

                    // Sorting uses CompareTo, so the display order follows voice number while
                    // Index still points back to the handler position.
                    sortedVoiceList.Sort();

                    this.voiceList.ItemsSource = sortedVoiceList;
                    this.voiceList.SelectedIndex = 0;

                    this.selectSegment.SetGvpHandler(this.gvpHandler);
                }
                else
                {
                    // Keeping the entries keeps the current selection; setting Warning raises
                    // PropertyChanged only when it differs, so bound views update.
                    foreach (VoiceListEntry voiceListEntry in this.voiceList.ItemsSource)
                    {
                        voiceListEntry.Warning = pModModification.NoSoundSegmentWarnings[voiceListEntry.Index];
                    }
                }
            }
            
            // Also runs when the new context is not a modification; then no segments are loaded
            // and the segment list is cleared.
            UpdateSegmentListAndMainWaveControl();
            UpdateToolTips();
        }

        private void UpdateToolTips()
        {
            // With no modification the tooltips are bound to null; the cast requires
            // MainWaveControl's tooltip to be a FrameworkElement.
            var pModModification = this.DataContext as PModModification;
            ((FrameworkElement)this.MainWaveControl.ToolTip).DataContext = pModModification?.ToolTips?.MainWave;
            this.MarkerToolTip.DataContext           = pModModification?.ToolTips?.Marker;
        }

        internal void VoiceSelectionChangedEventHandler(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateSegmentListAndMainWaveControl();

                // Replacing the voice list clears the selection first, which leaves no entry.
                // selectSegment always adds to the shown voice; when an undo reselects the voice,
                // nothing is played.
                if (this.voiceList.SelectedValue is VoiceListEntry entry)
                {
                    this.selectSegment.VoiceIndex = entry.VoiceNumber;
                    // The flag is true only while UndoBufferActionHandler sets the selection.
                    if (!suppressSoundOnVoiceChange)
                        MainWaveControl.Play();
                }
            }
            catch (Exception ex)
            {
                // Falls back to the current top-level window when the control is not hosted in a
                // window.
                ExceptionDialog.Show(Window.GetWindow(this) ?? ApplicationWindow.CurrentTopLevelWindow, ex);
            }
        }
        
        private void UpdateSegmentListAndMainWaveControl()
        {
            if (this.currentSoundSegments != null)
            {
                this.currentSoundSegments = null;
            }

            // With nothing selected this falls back to the first listed entry; without one (no
            // modification shown yet, or no voices) no voice is shown.
            var entry = (VoiceListEntry)this.voiceList.SelectedValue ?? this.voiceList.ItemsSource?.Cast<VoiceListEntry>().FirstOrDefault();

            // Without a handler or an entry the wave file is left as is, but the segment list
            // below is cleared.
            if (this.gvpHandler != null && entry != null)
            {
                if (this.DataContext is PModModification pModModification)
                {
                    this.MainWaveControl.WaveFile = pModModification.GetWaveFile(entry.VoiceNumber);
                    this.currentSoundSegments = pModModification.GetSoundSegments(entry.VoiceNumber);
                }
            }

            // Null here clears the segment list.
            this.SegmentList.DataContext = this.currentSoundSegments;
            if (entry != null)
                this.copySegmentsFromVoiceControl.VoiceIndex = entry.VoiceNumber;
        }

        private void UndoBufferActionHandler(object sender, UndoBufferActionEventArgs e)
        {
            // Takes the first segment collection found along the undo path, if any.
            PModSoundSegmentCollection segmentCol = 
                e.PathToRoot
                .Select(p => new
                {
                    item = p,
                    sc   = p as PModSoundSegmentCollection
                })
                .Where(a => a.sc != null)
                .Select(a => a.sc)
                .FirstOrDefault();
            if (segmentCol != null)
            {
                // Matches list items by turning their displayed name (ToString returns Name) back
                // into a voice number, so VoiceIndex is compared as a voice number, not as a
                // handler position.
                var nameStr = this.voiceList.Items
                    .Cast<object>()
                    .Select(listItem => new {listItem, name = listItem.ToString()})
                    .Where(a => GvpVoiceNameCollection.VoiceNumberFromName(a.name) == segmentCol.VoiceIndex)
                    .Select(a => a.name)
                    .FirstOrDefault();
                if (!string.IsNullOrEmpty(nameStr))
                {
                    try
                    {
                        // Set before changing the selection so the selection handler skips
                        // playback; finally resets it even if the selection change throws.
                        this.suppressSoundOnVoiceChange = true;
                        foreach (VoiceListEntry entry in this.voiceList.ItemsSource)
                        {
                            // No break: if several entries share the name, the last one ends up
                            // selected.
                            if (entry.Name == nameStr)
                            {
                                this.voiceList.SelectedItem = entry;
                            }
                        }
                    }
                    finally
                    {
                        this.suppressSoundOnVoiceChange = false;
                    }
                }

                // The marker found on the undo path wraps an item; that item is then looked up
                // among the markers of the shown wave file.
                WaveMarker sourceMarker = e.PathToRoot
                                           .Select(p => new
                                           {
                                               item   = p,
                                               marker = p as PModWaveMarker
                                           })
                                           .Where(a => a.marker != null)
                                           .Select(a => a.marker.Item)
                                           .FirstOrDefault();
                if (sourceMarker != null)
                {
                    // First throws if the shown wave file has no marker wrapping that item, so the
                    // voice selected above must hold it.
                    this.MainWaveControl.SelectedMarker = 
                        MainWaveControl.WaveFile.WaveMarkers
                                       .Where(m => m.Item == sourceMarker)
                                       .First();

                }
            }
        }

        /// <summary>
        /// Segments of the shown voice, bound to SegmentList; null when no voice is shown.
        /// </summary>
        PModSoundSegmentCollection currentSoundSegments;

        /// <summary>
        /// One voice list row: the voice name, its position in the handler, the voice number
        /// derived from the name, and a change-notifying warning.
        /// </summary>
        private class VoiceListEntry : IComparable<VoiceListEntry>, INotifyPropertyChanged
        {
            public VoiceListEntry(string name, int index, PModWarning warning)
            {
                this.Name       = name;
                this.Index      = index;
                this.warning    = warning;
                this.VoiceNumber = GvpVoiceNameCollection.VoiceNumberFromName(name);
            }

            public string Name { get; }
            public int    Index { get; }
            
            public int VoiceNumber { get; }

            public PModWarning Warning
            {
                get => this.warning;
                set
                {
                    // PropertyChanged is raised only on an actual change.
                    if (this.warning != value)
                    {
                        this.warning = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Warning)));
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public int CompareTo(VoiceListEntry other)
            {
                // A null entry counts as voice number 0; for example, an entry with voice number 3
                // compared with null gives 3.CompareTo(0) = 1, so it sorts after null.
                return this.VoiceNumber.CompareTo(other?.VoiceNumber ?? 0);
            }

            public override string ToString()
            {
                // The undo handler relies on this returning Name to map list items back to voice
                // numbers.
                return this.Name;
            }

            private PModWarning warning;
        }
        /// <summary>
        /// Suppresses playback in VoiceSelectionChangedEventHandler during undo-driven reselection.
        /// </summary>
        private                bool suppressSoundOnVoiceChange;
    }
}
