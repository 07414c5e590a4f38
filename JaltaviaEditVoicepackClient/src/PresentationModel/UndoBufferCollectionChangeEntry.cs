/*
 * Records one list change (an insert, a remove, or a one-step move) as the list, the item and an
 * index, and replays it in either direction on the same list instance. For removes and moves the
 * index is the item's position before the action. For inserts it is the position the item was
 * inserted at. Both directions work purely by position, so the list must be in the state this
 * entry last left it in.
 */
using System;
using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
	class UndoBufferCollectionChangeEntry<T> : UndoBufferEntry
	{
		public enum ListAction { Insert, Remove, MoveUp, MoveDown }
		private readonly ListAction action;
		private readonly IList<T> list;
		private readonly T item;
		private readonly int index;

		public UndoBufferCollectionChangeEntry(ListAction action, IList<T> list, T item, int index) : this(action, list, item, index, null, 0) { }
		public UndoBufferCollectionChangeEntry(ListAction action, IList<T> list, T item, int index, PModModification modification, int voiceNumber) : base(modification, voiceNumber)
		{
			if (list == null) throw new ArgumentNullException("list");
			this.action = action;
			this.list = list;
			this.item = item;
			this.index = index;
		}

		public override void Undo()
		{
			switch (this.action)
			{
				case ListAction.Insert:
					this.Remove();
					break;
				case ListAction.Remove:
					this.Insert();
					break;
				case ListAction.MoveDown:
					// The item had moved from index to index + 1, so undo takes it out at index +
					// 1 and puts it back at index; for example, from 3 back to 2.
					this.Move(this.index + 1, this.index);
					break;
				case ListAction.MoveUp:
					this.Move(this.index - 1, this.index);
					break;
			}
		}

		public override void Redo()
		{
			switch (this.action)
			{
				case ListAction.Insert:
					this.Insert();
					break;
				case ListAction.Remove:
					this.Remove();
					break;
				case ListAction.MoveDown:
					this.Move(this.index, this.index + 1);
					break;
				case ListAction.MoveUp:
					this.Move(this.index, this.index - 1);
					break;
			}
		}

		private void Remove()
		{
			this.list.RemoveAt(this.index);
		}

		private void Insert()
		{
			this.list.Insert(this.index, this.item);
		}

		private void Move(int oldIndex, int newIndex)
		{
			// Removes by position and then reinserts the stored item, taking whatever sits at
			// oldIndex to be that item.
			this.list.RemoveAt(oldIndex);
			this.list.Insert(newIndex, this.item);
		}

		public override IHasVisualParent VisualObject
		{
			// Null when the list is not part of the visual tree, which leaves PathToRoot empty.
			get { return this.list as IHasVisualParent; }
		}

	}
}
