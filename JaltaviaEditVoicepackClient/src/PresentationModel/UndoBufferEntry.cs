/*
 * Base for undo entries. Besides the abstract Undo, Redo and VisualObject, it can snapshot the
 * positions of every marker of one modification voice when it is created. UndoBuffer then puts
 * those positions back after an undo and re-coerces them after a redo.
 */
using Jaltavia.EditVoicepack.DataModel;
using System.Collections.Generic;
using System.Linq;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
	internal abstract class UndoBufferEntry
	{
		private Modification modification;
		private int voiceNumber;
		private List<KeyValuePair<WaveMarker, int>> originalMarkerPositions;

		public UndoBufferEntry() { }

		public UndoBufferEntry(PModModification pModModification, int voiceNumber)
		{
			// No snapshot is taken without a modification, for a voice the modification does not
			// define, or when that voice has no markers. ResetMarkerPositions and
			// CoerceMarkerPositions then do nothing.
			if (pModModification == null) return;
			Modification modification = pModModification.Item;
			if (!modification.DefinedVoiceNumbers.Contains(voiceNumber))
				return;
			WaveMarkerCollection waveMarkers = modification.GetWaveMarkers(voiceNumber);
			if (waveMarkers.Count == 0)
				return;

			this.modification = modification;
			this.voiceNumber = voiceNumber;
			this.originalMarkerPositions = new List<KeyValuePair<WaveMarker, int>>(waveMarkers.Count);
			// The snapshot is taken at construction. For the shown setters and for marker removal,
			// that happens before the change is written.
			foreach (WaveMarker marker in waveMarkers)
			{
				this.originalMarkerPositions.Add(new KeyValuePair<WaveMarker, int>(marker, marker.Position));
			}
		}


		public abstract void Undo();
		public abstract void Redo();
		public abstract IHasVisualParent VisualObject { get; }

		public void ResetMarkerPositions()
		{
			if (this.originalMarkerPositions != null)
			{
				foreach (KeyValuePair<WaveMarker, int> kvp in this.originalMarkerPositions)
				{
					kvp.Key.Position = kvp.Value;
				}
			}
		}

		public void CoerceMarkerPositions()
		{
			if (this.modification != null)
				this.modification.CoerceMarkerPositions(this.voiceNumber);
		}

		/// <returns>True if the entry was merged, otherwise false</returns>
		public virtual bool AttemptMerge(UndoBufferEntry newEntry)
		{
			// By default entries never merge, so each recorded change stays a separate undo step.
			return false;
		}
	}
}
