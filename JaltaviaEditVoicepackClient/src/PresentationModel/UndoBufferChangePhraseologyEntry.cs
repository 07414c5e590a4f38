/*
 * Undo record for switching the ATC phraseology variant of a phraseology group. Construction
 * saves, by Id, the inclusion state of the group's item and of its direct subgroups. Redo applies
 * the new variant through the storage, and Undo puts back only the saved inclusion states.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Jaltavia.EditVoicepack.Client.WeakEvents;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    class UndoBufferChangePhraseologyEntry : UndoBufferEntry
    {
        private readonly PModGroup phraseologyGroup;
        private readonly AtcPhraseologyVariant newAtcPhraseology;
        /// <summary>
        /// Saved inclusion per Id: one entry for the group item and one for each direct subgroup,
        /// taken at construction.
        /// </summary>
        private readonly Dictionary<Guid, Inclusion> originalInclusionStates;

        public UndoBufferChangePhraseologyEntry(PModGroup phraseologyGroup, AtcPhraseologyVariant newAtcPhraseology)
        {
            this.phraseologyGroup = phraseologyGroup;
            this.newAtcPhraseology = newAtcPhraseology;
            originalInclusionStates = new Dictionary<Guid, Inclusion>();
            // Dictionary.Add throws if a subgroup shares an Id with the group item or with another
            // subgroup.
            originalInclusionStates.Add(phraseologyGroup.Item.Id, phraseologyGroup.Item.Inclusion);
            foreach (Group g in phraseologyGroup.Item.Groups)
            {
                originalInclusionStates.Add(g.Id, g.Inclusion);
            }
        }

        public override void Undo()
        {
            // Values are looked up by Id, so a subgroup that was not present at construction makes
            // the lookup throw KeyNotFoundException.
            phraseologyGroup.Item.Inclusion = originalInclusionStates[phraseologyGroup.Item.Id];
            // The node is expanded so the restored entries are visible.
            phraseologyGroup.IsExpanded = true;
            foreach (Group g in phraseologyGroup.Item.Groups)
            {
                g.Inclusion = originalInclusionStates[g.Id];
            }
        }

        public override void Redo()
        {
            phraseologyGroup.IsExpanded = true;
            // Redo only assigns the new variant; the inclusion changes that follow from it are not
            // replayed here.
            phraseologyGroup.Item.Storage.AtcPhraseology = newAtcPhraseology;
        }

        public override IHasVisualParent VisualObject => phraseologyGroup;
    }
}
