/*
 * Undoable record of one property change on one object. The setter is invoked by reflection, with
 * the old value on Undo and the new value on Redo. A later change to the same property of the same
 * object can be folded in; the entry keeps its first old value and takes the latest new value.
 */
using System;
using System.Reflection;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
	internal class UndoBufferPropertyChangeEntry : UndoBufferEntry
	{
		private readonly object containingObject;
		private readonly PropertyInfo propertyInfo;
		/// <summary>
		/// Not readonly because AttemptMerge replaces it.
		/// </summary>
		private object newValue;
		private readonly object oldValue;

		public UndoBufferPropertyChangeEntry(object containingObject, PropertyInfo propertyInfo, object oldValue, object newValue) : this(containingObject, propertyInfo, oldValue, newValue, null, 0) { }

		public UndoBufferPropertyChangeEntry(object containingObject, PropertyInfo propertyInfo, object oldValue, object newValue, PModModification modification, int voiceNumber) : base(modification, voiceNumber)
		{
			if (containingObject == null) throw new ArgumentNullException("containingObject");
			if (propertyInfo == null) throw new ArgumentNullException("propertyInfo");
			this.containingObject = containingObject;
			this.propertyInfo = propertyInfo;
			this.oldValue = oldValue;
			this.newValue = newValue;
		}

		public override void Redo()
		{
			this.SetValue(this.newValue);
		}

		public override void Undo()
		{
			this.SetValue(this.oldValue);
		}

		private void SetValue(object value)
		{
			this.propertyInfo.GetSetMethod().Invoke(this.containingObject, new[] { value });
		}

		public override bool AttemptMerge(UndoBufferEntry newEntry)
		{
			UndoBufferPropertyChangeEntry entry = newEntry as UndoBufferPropertyChangeEntry;
			if (entry == null)
				return false;

			if (this.containingObject != entry.containingObject)
				return false;

			if (this.propertyInfo != entry.propertyInfo)
				return false;

			// For example, Position set from 100 to 110 and then from 110 to 120 within the merge
			// window becomes one entry from 100 to 120. The merged-in entry, with its marker
			// snapshot, is discarded.
			this.newValue = entry.newValue;

			return true;
		}

		public override IHasVisualParent VisualObject
		{
			// Null for objects outside the visual tree.
			get { return this.containingObject as IHasVisualParent; }
		}
	}
}
