/*
 * Holds the PModSoundSegment wrappers for one voice's list of SoundSegment items inside a
 * PModModification. Each wrapper is built by Create, which resolves the segment's identifier,
 * variation and voice index through the GvpHandler to a wave file. AddNewItem appends a segment
 * ending at the wave's end and records the insertion in the undo buffer. CopyFrom rebuilds this
 * voice's segments and wave markers from another voice, scaling every position by the ratio of the
 * two wave lengths. It reports the copy to the undo buffer first, then disables the buffer for the
 * rewrite and re-enables it in finally, even if a step throws.
 */
using System;
using System.Collections.Generic;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Gvp;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
	internal class PModSoundSegmentCollection : PModCollection<SoundSegment, PModSoundSegment>
	{
		private readonly GvpHandler gvpHandler;
		private readonly int voiceIndex;
		private readonly bool isReadOnly;
		private readonly IList<SoundSegment> soundSegments;

		public PModSoundSegmentCollection(GvpHandler gvpHandler, int voiceIndex, IList<SoundSegment> soundSegments,
			PModModification parent, bool isReadOnly)
			: base(soundSegments, parent, true)
		{
			this.gvpHandler = gvpHandler;
			this.voiceIndex = voiceIndex;
			this.isReadOnly = isReadOnly;
			this.soundSegments = soundSegments;
			RelayMemberPropertyChanged = true;
			// Called only after the fields are assigned, because Create reads gvpHandler and
			// voiceIndex.
			Initialize();
		}

		public int VoiceIndex
		{
			get { return voiceIndex; }
		}

		public PModModification Modification
		{
			get { return (PModModification)VisualParent; }
		}

		protected override PModSoundSegment Create(SoundSegment item)
		{
			var gvpIdentifier = gvpHandler.Identifiers[item.Identifier];
			// An identifier unknown to the handler stops initialization, with a message naming the
			// modification, the identifier and the voice.
			if (gvpIdentifier == null)
			{
				throw new Exception("Unable to initialize the " + Parent.ModificationTypeDisplayText.ToLowerInvariant() +
					" modification " + Parent.Identifier + ": Unknown identifier " + item.Identifier + " referenced from the voice " + gvpHandler.Voices[voiceIndex] + ".");
			}
			// The lookup goes identifier, then variation, then voice index, down to that voice's
			// wave file.
			return new PModSoundSegment(gvpHandler.Identifiers[item.Identifier][item.Variation][voiceIndex].GetWaveFile(), item, this);
		}

		internal IList<SoundSegment> SoundSegments
		{
			get { return soundSegments; }
		}

		public PModSoundSegment AddNewItem(GvpIdentifier identifier, int variation, string hash)
		{
			var soundSegment = new SoundSegment(identifier.Text, variation, hash);
			var pmodSoundSegment = Create(soundSegment);

			// The end is set to the wave's full sample length, so the new segment ends where the
			// wave ends.
			soundSegment.SampleEnd = (int)pmodSoundSegment.WaveFile.SampleLength;

			// Taken before Add, so the undo entry records the slot the new item lands in, which is
			// the end.
			var index = Count;
			Add(pmodSoundSegment);
			MainForm.Instance.UndoBuffer.ListItemInserted(this, pmodSoundSegment, index, Modification, voiceIndex);

			return pmodSoundSegment;
		}

		public void MoveItemUp(int index)
		{
			// Moves the element at index up one place by taking out its predecessor and
			// reinserting it at index. For example, [A,B,C] with index 2 becomes [A,C,B]. Requires
			// index of at least 1.
			var item = DataModelList[index - 1];
			DataModelList.RemoveAt(index - 1);
			DataModelList.Insert(index, item);
		}

		public void MoveItemDown(int index)
		{
			// Moves the element at index down one place by taking out its successor and
			// reinserting it at index. For example, [A,B,C] with index 0 becomes [B,A,C]. Requires
			// index + 1 below Count.
			var item = DataModelList[index + 1];
			DataModelList.RemoveAt(index + 1);
			DataModelList.Insert(index, item);
		}
	
		public PModModification Parent
		{
			get { return (PModModification)VisualParent; }
		}

		public bool IsReadOnly
		{
			get { return isReadOnly; }
		}

		internal void CopyFrom(PModSoundSegmentCollection source)
		{
			MainForm.Instance.UndoBuffer.CopySoundSegments(source, this);

			MainForm.Instance.UndoBuffer.DisableUndoBuffer();

			try
			{
				if (soundSegments.Count > 0) soundSegments.Clear();

				foreach (var soundSegment in source.soundSegments)
				{
					// The copy takes the target voice's wave hash for the same identifier and
					// variation.
					var newHash = gvpHandler.Identifiers[soundSegment.Identifier][soundSegment.Variation][voiceIndex].WaveFileHash;
					var newSoundSegment = new SoundSegment(soundSegment.Identifier, soundSegment.Variation, newHash);

					var oldWave = gvpHandler.Identifiers[soundSegment.Identifier][soundSegment.Variation][source.VoiceIndex].GetWaveFile();
					var newWave = gvpHandler.Identifiers[newSoundSegment.Identifier][newSoundSegment.Variation][voiceIndex].GetWaveFile();

					// Scales proportionally, using a long product so large lengths don't overflow.
					// For example, old length 1000, new length 2000 and end 500 give 1000; the end
					// is then capped at the new length.
					var newEndSample = (int)((long)(int)newWave.SampleLength * soundSegment.SampleEnd / (int)oldWave.SampleLength);

					if (newEndSample > newWave.SampleLength) newEndSample = (int)newWave.SampleLength;

					var newStartSample = (int)((long)(int)newWave.SampleLength * soundSegment.SampleStart / (int)oldWave.SampleLength);

					// Start is kept below end and not negative. For example, end 0 gives start -1,
					// which is then raised to 0.
					if (newStartSample >= newEndSample) newStartSample = newEndSample - 1;

					if (newStartSample < 0) newStartSample = 0;

					newSoundSegment.SampleEnd = newEndSample;
					newSoundSegment.SampleStart = newStartSample;
					soundSegments.Add(newSoundSegment);
				}

				var sourceWaveFile = Modification.GetWaveFile(source.VoiceIndex);
				var targetWaveFile = Modification.GetWaveFile(VoiceIndex);

				// The target's markers are replaced rather than merged.
				if (targetWaveFile.WaveMarkers.Count > 0) targetWaveFile.WaveMarkers.Clear();

				foreach (var sourceWaveMarker in sourceWaveFile.WaveMarkers)
				{
					// Same proportional scaling as the segments, clamped to 0 through the target
					// length; each marker's name is copied.
					var targetWaveMarkerPosition = (int)((long)(int)targetWaveFile.SampleLength * sourceWaveMarker.Position / (int)sourceWaveFile.SampleLength);

					if (targetWaveMarkerPosition > targetWaveFile.SampleLength) targetWaveMarkerPosition = (int)targetWaveFile.SampleLength;
					if (targetWaveMarkerPosition < 0) targetWaveMarkerPosition = 0;

					var targetWaveMarker = targetWaveFile.WaveMarkers.AddNewItem(targetWaveMarkerPosition, false);
					targetWaveMarker.Name = sourceWaveMarker.Name;
				}
			}
			finally
			{
				MainForm.Instance.UndoBuffer.EnableUndoBuffer();
			}
		}
	}
}
