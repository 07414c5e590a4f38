/*
 * Keeps marker wrappers in step with a data-model marker list and adds add and remove operations.
 * Each of these records an undo entry and then re-coerces the marker positions. Every operation
 * finds its modification and voice by walking up the chain of visual parents. Add and remove
 * therefore need a sound segment collection above this one, whose Modification they use. Wrappers
 * are made by Create and share this collection's visual parent.
 */
using System;
using System.Collections.Generic;
using Jaltavia.EditVoicepack.DataModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
	public class PModWaveMarkerCollection : PModCollection<WaveMarker, PModWaveMarker>
	{
		internal PModWaveMarkerCollection(IList<WaveMarker> dataModelList, object visualParent)
			: base(dataModelList, visualParent)
		{
			if (visualParent == null) throw new ArgumentNullException("visualParent");
		}


		protected override PModWaveMarker Create(WaveMarker item)
		{
			// Wrappers get the collection's visual parent rather than the collection itself, so
			// their own ancestor walk starts at the same place as the walk below.
			return new PModWaveMarker(item, this.VisualParent);
		}

		internal void CooercePositions(int sampleLength)
		{
			int voiceNumber = 0;
			PModModification modification = null;
			IHasVisualParent ancestor = this.VisualParent as IHasVisualParent;
			// This is the same upward walk as in PModWaveMarker.Position, where the matches
			// nearest the root win. Without a modification ancestor, nothing is coerced.
			while (ancestor != null)
			{
				if (ancestor is PModSoundSegmentCollection)
				{
					voiceNumber = ((PModSoundSegmentCollection)ancestor).VoiceIndex;
				}
				if (ancestor is PModModification)
					modification = (PModModification)ancestor;
				ancestor = ancestor.VisualParent as IHasVisualParent;
			}

			if (modification != null)
				modification.Item.CoerceMarkerPositions(voiceNumber);
		}

		private PModSoundSegmentCollection SoundSegmentCollection
		{
			get
			{
				// The search starts at this collection itself and returns the nearest sound
				// segment collection, or null when the chain ends first.
				IHasVisualParent ancestor = this;
				while (ancestor != null)
				{
					if (ancestor is PModSoundSegmentCollection)
						return (PModSoundSegmentCollection)ancestor;
					else
						ancestor = ancestor.VisualParent as IHasVisualParent;
				}

				return null;
			}
		}

		#region list methods
		/// <summary>
		/// Throws NullReferenceException when no sound segment collection ancestor exists, because
		/// soundSegmentCollection is used without a check.
		/// </summary>
		public PModWaveMarker AddNewItem(int sampleIndex, bool addToUndoBuffer)
		{
			PModSoundSegmentCollection soundSegmentCollection = this.SoundSegmentCollection;
			WaveMarker item = new WaveMarker(sampleIndex, "", this.DataModelList as WaveMarkerCollection);
			PModWaveMarker pm = null;
			// Finds, by reference, the wrapper that holds the newly created marker; pm stays null
			// if no wrapper holds it.
			foreach (PModWaveMarker wm in this)
			{
				if (wm.Item == item)
				{
					pm = wm;
					break;
				}
			}

			if (addToUndoBuffer)
			{
				// The entry is recorded with the item's current index, which Undo later removes by
				// position.
				int index = this.IndexOf(pm);
				MainForm.Instance.UndoBuffer.ListItemInserted(this, pm, index, soundSegmentCollection.Modification, soundSegmentCollection.VoiceIndex);
			}

			// Coercion runs after the undo entry is built, so that entry's marker snapshot holds
			// positions from before coercion.
			soundSegmentCollection.Modification.Item.CoerceMarkerPositions(soundSegmentCollection.VoiceIndex);

			return pm;
		}

		public void RemoveExistingItem(PModWaveMarker marker)
		{
			int index = this.IndexOf(marker);
			// A marker that is not in this collection is ignored: no undo entry is recorded and
			// nothing is coerced.
			if (index >= 0)
			{
				PModSoundSegmentCollection soundSegmentCollection = this.SoundSegmentCollection;

				// This is recorded before RemoveAt, so the entry captures the index and marker
				// positions while the marker is still present. Undo reinserts the marker at that
				// index.
				MainForm.Instance.UndoBuffer.ListItemRemoved(
					this,
					marker,
					index,
					soundSegmentCollection.Modification,
					soundSegmentCollection.VoiceIndex);

				this.RemoveAt(index);

				soundSegmentCollection.Modification.Item.CoerceMarkerPositions(soundSegmentCollection.VoiceIndex);
			}
		}
		#endregion
	}
}
