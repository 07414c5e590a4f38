/*
 * Linear undo/redo history for the editor. Recorded changes are appended at nextEntryIndex.
 * Entries before that index can be undone, entries from it onward can be redone, and any new entry
 * discards that redo tail. Setters call PropertyChanging before writing; it reads the old value by
 * reflection. Quick repeated changes may merge into one entry. While Undo or Redo replays an
 * entry, the buffer is disabled, so setters called during replay record nothing. The Action event
 * fires before and after each replay.
 */
using System;
using Jaltavia.EditVoicepack.DataModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Linq;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
	class UndoBuffer
	{
		/// <summary>
		/// Nesting counter: recording is off while it is above zero, so every DisableUndoBuffer
		/// needs one matching EnableUndoBuffer.
		/// </summary>
		private int undoBufferDisableCount = 0;
		private List<UndoBufferEntry> list = new List<UndoBufferEntry>(100);
		/// <summary>
		/// Number of entries currently applied; it equals list.Count when there is nothing to redo.
		/// </summary>
		private int nextEntryIndex;
		/// <summary>
		/// Set by every recorded change, undo and redo, and cleared only by Clear and Saved.
		/// </summary>
		private bool isDirty;
		/// <summary>
		/// Deadline for merging the next entry into the previous one; each recorded entry moves it
		/// to one second after now.
		/// </summary>
		private DateTime allowMergeUntil = DateTime.MinValue;
		private UndoBufferStatus statusInstance = new UndoBufferStatus();

		internal event UndoBufferActionEventHander Action;

		internal UndoBufferStatus StatusInstance
		{
			get
			{
				return this.statusInstance;
			}
		}

		public void Clear()
		{
			this.list.Clear();
			this.isDirty = false;
			this.nextEntryIndex = 0;
			this.StatusInstance.Update();
		}

		private void AddEntry(UndoBufferEntry entry, bool allowMerge)
		{
			// While disabled, the entry is dropped entirely: the dirty flag is not set and the
			// status is not updated.
			if (this.undoBufferDisableCount == 0)
			{
				this.isDirty = true;

				// A new change made after some undos discards the undone entries, so they can no
				// longer be redone.
				if (this.list.Count > this.nextEntryIndex)
				{
					this.list.RemoveRange(this.nextEntryIndex, this.list.Count - this.nextEntryIndex);
				}

				//clean small amount off of the buffer so its not checking conditions all the time
				if (this.list.Count > 1000)
				{
					// Keeps the newest 800 entries; for example, with 1001 entries, 201 are
					// removed from the front. nextEntryIndex already equalled Count, since the
					// redo tail was just cut.
					this.list.RemoveRange(0, this.list.Count - 800);
					this.nextEntryIndex = this.list.Count;
				}

				bool merged = false;
				//If an entry was just added and we're allowed to merge, then attempt it
				if (this.nextEntryIndex > 0 &&
					allowMerge &&
					this.allowMergeUntil > DateTime.UtcNow)
				{
					// Only the entry just before nextEntryIndex is offered the merge. The list
					// actions always pass allowMerge as false, and the base AttemptMerge refuses.
					merged = this.list[this.nextEntryIndex - 1].AttemptMerge(entry);
				}

				if (!merged)
				{
					this.list.Add(entry);
					this.nextEntryIndex = this.list.Count;
					// Releases unused capacity after a trim. For example, with capacity 1600 and
					// 801 entries, 1600 exceeds 1001, so capacity drops to 811.
					if (this.list.Capacity > this.nextEntryIndex + 200)
						this.list.Capacity = this.nextEntryIndex + 10;
				}

				// The deadline is set even after a merge, so a steady run of edits less than one
				// second apart keeps folding into the same entry.
				this.allowMergeUntil = DateTime.UtcNow.AddSeconds(1);
				this.StatusInstance.Update();
			}
		}

		public void PropertyChanging(object containingObject, object newValue)
		{
			this.PropertyChanging(containingObject, newValue, null, 0);
		}

		public void PropertyChanging(object containingObject, object newValue, PModModification modification, int voiceNumber)
		{
			// Changes recorded through this overload may merge with the previous entry.
			this.PropertyChanging(containingObject, newValue, true, modification, voiceNumber);
		}

		public void PropertyChanging(object containingObject, object newValue, bool allowMerge)
		{
			this.PropertyChanging(containingObject, newValue, allowMerge, null, 0);
		}

		public void PropertyChanging(object containingObject, object newValue, bool allowMerge, PModModification modification, int voiceNumber)
		{
			if (containingObject == null) throw new ArgumentNullException("containingObject");
			// There must be a property setter further up the call stack. That property's getter
			// supplies the old value, so the caller has to call this before writing.
			PropertyInfo propertyInfo = this.GetCallingPropertyInfo();
			object oldValue = propertyInfo.GetGetMethod().Invoke(containingObject, null);

			// Nothing is recorded when nothing changes: both values null, or old equal to new by
			// Equals. Boxed values compare by value, so setting an int from 5 to 5 adds no entry.
			if (oldValue == null && newValue == null)
				return;

			if (oldValue != null && oldValue.Equals(newValue))
				return;

			this.AddEntry(new UndoBufferPropertyChangeEntry(containingObject, propertyInfo, oldValue, newValue, modification, voiceNumber), allowMerge);
		}

		public void ListItemInserted<T>(IList<T> parentList, T item, int index)
		{
			this.ListItemInserted(parentList, item, index, null, 0);
		}

		public void ListItemInserted<T>(IList<T> parentList, T item, int index, PModModification modification, int voiceNumber)
		{
			this.AddEntry(new UndoBufferCollectionChangeEntry<T>(
				UndoBufferCollectionChangeEntry<T>.ListAction.Insert,
				parentList,
				item,
				index,
				modification,
				voiceNumber),
				false);
		}

		public void ListItemRemoved<T>(IList<T> parentList, T item, int index)
		{
			this.ListItemRemoved(parentList, item, index, null, 0);
		}

		public void ListItemRemoved<T>(IList<T> parentList, T item, int index, PModModification modification, int voiceNumber)
		{
			this.AddEntry(new UndoBufferCollectionChangeEntry<T>(
				UndoBufferCollectionChangeEntry<T>.ListAction.Remove,
				parentList,
				item,
				index,
				modification,
				voiceNumber),
				false);
		}

		public void ListItemMovedUp<T>(IList<T> parentList, T item, int index)
		{
			this.ListItemMovedUp(parentList, item, index, null, 0);
		}

		public void ListItemMovedUp<T>(IList<T> parentList, T item, int index, PModModification modification, int voiceNumber)
		{
			this.AddEntry(new UndoBufferCollectionChangeEntry<T>(
				UndoBufferCollectionChangeEntry<T>.ListAction.MoveUp,
				parentList,
				item,
				index,
				modification,
				voiceNumber),
				false);
		}

		public void ListItemMovedDown<T>(IList<T> parentList, T item, int index)
		{
			this.ListItemMovedDown(parentList, item, index, null, 0);
		}

		public void ListItemMovedDown<T>(IList<T> parentList, T item, int index, PModModification modification, int voiceNumber)
		{
			this.AddEntry(new UndoBufferCollectionChangeEntry<T>(
				UndoBufferCollectionChangeEntry<T>.ListAction.MoveDown,
				parentList, item,
				index,
				modification,
				voiceNumber),
				false);
		}

		public void CopySoundSegments(PModSoundSegmentCollection source, PModSoundSegmentCollection target)
		{
			this.AddEntry(new UndoBufferCopySegmentsEntry(source, target), false);
		}

		public void ChangeAtcPhraseology(PModGroup phraseologyGroup, AtcPhraseologyVariant newAtcPhraseology)
		{
			this.AddEntry(new UndoBufferChangePhraseologyEntry(phraseologyGroup, newAtcPhraseology), false);
		}

		public void ImportModifications(IEnumerable<PModModification> modifications)
		{
			this.AddEntry(new UndoBufferImportModificationsEntry(modifications), false);
		}

		private PropertyInfo GetCallingPropertyInfo()
		{
			// Skips this method's frame and the PropertyChanging frame that called it, then takes
			// the first setter found above, whichever overload chain led here.
			StackTrace st = new StackTrace(2);
			MethodBase callingMethod = null;
			for (int i = 0; i < st.FrameCount; i++)
			{
				MethodBase candidate = st.GetFrame(i).GetMethod();
				if (candidate.Name.StartsWith("set_"))
				{
					callingMethod = candidate;
					break;
				}
			}

			if (callingMethod == null)
				throw new InvalidOperationException("PropetyChanging can only be called from a set property");

			// Strips the four-character set_ prefix, so set_Position yields Position, which is
			// then looked up on the setter's type.
			string propertyName = callingMethod.Name.Substring(4);

			return callingMethod.ReflectedType.GetProperty(propertyName);
		}

		internal void Saved()
		{
			this.isDirty = false;
			this.StatusInstance.Update();
		}

		internal void DisableUndoBuffer()
		{
			this.undoBufferDisableCount++;
		}

		internal void EnableUndoBuffer()
		{
			// Decrements before checking, so an unmatched call throws.
			this.undoBufferDisableCount--;
			if (this.undoBufferDisableCount < 0)
				throw new InvalidOperationException("The undobuffer is already enabled");
		}

		internal void Undo()
		{
			try
			{
				// The buffer is disabled first so the setters run by the entry's Undo record no
				// new entries. The finally re-enables it even when the buffer is empty and the
				// call throws.
				this.DisableUndoBuffer();

				if (this.nextEntryIndex <= 0)
					throw new InvalidOperationException("Undo buffer is empty");

				this.isDirty = true;

				// Action fires before and after the replay, both times carrying the entry being
				// undone.
				RaiseAction(this.nextEntryIndex - 1);

				this.list[this.nextEntryIndex - 1].Undo();
				// Restores every marker position captured when the entry was created, overriding
				// any coercion applied after the original change.
				this.list[this.nextEntryIndex - 1].ResetMarkerPositions();

				RaiseAction(this.nextEntryIndex - 1);

				// The index moves only after a successful Undo, so an entry that throws keeps its
				// place in the history.
				this.nextEntryIndex--;
			}
			finally
			{
				this.EnableUndoBuffer();
				this.StatusInstance.Update();
			}
		}

		internal void Redo()
		{
			try
			{
				this.DisableUndoBuffer();

				if (this.nextEntryIndex >= this.list.Count)
					throw new InvalidOperationException("No more items available on the redo stack");

				this.isDirty = true;

				RaiseAction(this.nextEntryIndex);

				this.list[this.nextEntryIndex].Redo();
				// After the redo, marker positions are coerced again for the entry's modification
				// and voice, when the entry has them.
				this.list[this.nextEntryIndex].CoerceMarkerPositions();

				RaiseAction(this.nextEntryIndex);

				this.nextEntryIndex++;
			}
			finally
			{
				this.EnableUndoBuffer();
				this.StatusInstance.Update();
			}
		}

		private void RaiseAction(int index)
		{
			if (this.Action != null)
				this.Action(null, new UndoBufferActionEventArgs(this.list[index]));
		}

		internal bool CanUndo
		{
			get { return this.nextEntryIndex > 0; }
		}

		internal bool CanRedo
		{
			get { return this.nextEntryIndex < this.list.Count; }
		}

		internal bool IsDirty
		{
			get { return this.isDirty; }
		}
	}

	internal class UndoBufferActionEventArgs : EventArgs
	{
		public UndoBufferEntry Entry { get; private set; }
		public UndoBufferActionEventArgs(UndoBufferEntry entry) { this.Entry = entry; }

		public IEnumerable<IHasVisualParent> PathToRoot
		{
			get
			{
				// Yields the entry's visual object first, then each ancestor, stopping at the
				// first parent that is not IHasVisualParent. The sequence is empty when the entry
				// has no visual object.
				IHasVisualParent h = this.Entry.VisualObject;
				while (h != null)
				{
					yield return h;
					h = h.VisualParent as IHasVisualParent;
				}
			}
		}
	}
}
