/*
 * Builds the presentation wrapper for each voice set of a voicepack update, which the base
 * collection requests per data-model item.
 */
using Jaltavia.EditVoicepack.DomainModel.UpdateVoicepack;
using System.Collections.Generic;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.UpdateVoicepack
{
    public class PModUpdateVoicepackVoiceSetCollection : PModCollection<UpdateVoicepackVoiceSet, PModUpdateVoicepackVoiceSet>
    {
        public PModUpdateVoicepackVoiceSetCollection(IList<UpdateVoicepackVoiceSet> dataModelList, object visualParent) : base(dataModelList, visualParent)
        {
        }

        public PModUpdateVoicepackVoiceSetCollection(IList<UpdateVoicepackVoiceSet> dataModelList, object visualParent, bool delayInitialization) : base(dataModelList, visualParent, delayInitialization)
        {
        }

        protected override PModUpdateVoicepackVoiceSet Create(UpdateVoicepackVoiceSet item)
        {
            // The visual parent is cast to the settings object, so passing any other kind of
            // parent makes creating an item throw InvalidCastException.
            return new PModUpdateVoicepackVoiceSet(item, (PModUpdateVoicepackSettings) VisualParent);
        }
    }
}
