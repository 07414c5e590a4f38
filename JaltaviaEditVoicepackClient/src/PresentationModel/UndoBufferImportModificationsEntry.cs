/*
 * Undo record for importing modifications. Each imported modification is kept with the group it
 * sits in; Undo deletes them and Redo adds them back to those groups.
 */
using System.Collections.Generic;
using System.Linq;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    class UndoBufferImportModificationsEntry : UndoBufferEntry
    {
        private readonly Dictionary<PModModification, PModGroup> modifications = new Dictionary<PModModification, PModGroup>();

        public UndoBufferImportModificationsEntry(IEnumerable<PModModification> modifications)
        {
            foreach (var m in modifications)
            {
                // The parent is read here, so it must already be a PModGroup or the cast throws.
                // The same modification passed twice makes Add throw.
                this.modifications.Add(m, (PModGroup)m.Parent);
            }
        }

        public override void Undo()
        {
            foreach(var m in modifications)
            {
                m.Key.Delete();
            }
        }

        public override void Redo()
        {
            foreach(var m in modifications)
            {
                // Redo re-adds to the remembered group, not to whatever parent the modification
                // has at that time.
                m.Value.Items.Add(m.Key);
            }
        }

        // An import that added nothing has no group to show.
        public override IHasVisualParent VisualObject => modifications.Values.FirstOrDefault();
    }
}
