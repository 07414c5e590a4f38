/*
 * Groups uploaded modifications awaiting review under one node that cannot be deleted and is never
 * included. Each modification is wrapped once, at construction, in a PModModification whose parent
 * is this group.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Jaltavia.EditVoicepack.Client.BasicUI;
using Jaltavia.EditVoicepack.DataModel;

namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    internal class PModReviewGroup : PModMyItem
    {
        private readonly ObservableCollection<PModMyItem> items;

        public PModReviewGroup(IEnumerable<Modification> modificationsForReview, PModMyItem parent)
            : base(parent)
        {
            // Built once from the given modifications; Items returns this same collection
            // afterwards.
            this.items = new ObservableCollection<PModMyItem>(modificationsForReview.Select(mod => new PModModification(mod, this)));
        }

        public override string Description => "Uploaded modifications awaiting review";

        public override string DisplayTitle => "Uploaded Modification";

        public override ObservableCollection<PModMyItem> Items => this.items;

        public override Visibility CheckboxVisibility => Visibility.Collapsed;

        public override bool CanDelete => false;

        /// <summary>
        /// Unlike the other overrides, the checkbox state is a plain stored value.
        /// </summary>
        public override bool? CheckboxState { get; set; }

        public override bool ThreeStateCheckbox => false;

        public override bool IsIncluded => false;

        internal override PModMyItemSortOrder SortOrder => PModMyItemSortOrder.Review;
    }
}
