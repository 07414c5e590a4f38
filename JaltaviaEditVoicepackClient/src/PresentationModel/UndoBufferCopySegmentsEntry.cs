/*
 * Undo record for copying sound segments from one segment collection to another. The constructor
 * captures the target's current wave markers, as name and position pairs, and its segment items.
 * Redo repeats the copy with CopyFrom, and Undo rebuilds the markers and segments from that
 * capture. The entry must therefore be created before the copy first runs.
 */
using System.Collections.Generic;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    class UndoBufferCopySegmentsEntry : UndoBufferEntry
    {
        private readonly PModSoundSegmentCollection source;
        private readonly PModSoundSegmentCollection target;
        private readonly List<SoundSegment> oldSoundSegments = new List<SoundSegment>();
        private readonly List<OldMarker> oldMarkers = new List<OldMarker>();

        public UndoBufferCopySegmentsEntry(PModSoundSegmentCollection source, PModSoundSegmentCollection target)
        {
            this.source = source;
            this.target = target;

            // Markers are saved as plain values rather than as the PModWaveMarker objects, because
            // Undo clears the collection and creates new markers.
            foreach (PModWaveMarker m in target.Modification.GetWaveFile(target.VoiceIndex).WaveMarkers)
            {
                oldMarkers.Add(new OldMarker() { Name = m.Name, Position = m.Position});
            }

            // Segments are captured as the underlying SoundSegment items, in collection order.
            foreach (PModSoundSegment seg in target)
            {
                oldSoundSegments.Add(seg.Item);
            }
        }

        public override void Undo()
        {
            PModWaveMarkerCollection targetMarkers = target.Modification.GetWaveFile(target.VoiceIndex).WaveMarkers;
            targetMarkers.Clear();
            foreach(OldMarker m in oldMarkers)
            {
                // Markers are recreated in saved order. AddNewItem receives only the position and
                // the flag, so the name is set afterwards.
                var nm = targetMarkers.AddNewItem(m.Position, false);
                nm.Name = m.Name;
            }

            var targetSegments = target.SoundSegments;
            // Unlike the markers, the segments come back as the same SoundSegment objects that
            // were captured.
            targetSegments.Clear();
            foreach (var seg in oldSoundSegments) targetSegments.Add(seg);
        }

        public override void Redo()
        {
            target.CopyFrom(source);
        }

        /// <summary>
        /// The target is the element the UI is brought to for this entry.
        /// </summary>
        public override IHasVisualParent VisualObject => target;

        private class OldMarker
        {
            public int Position { get; set; }
            public string Name { get; set; }
        }
    }
}
