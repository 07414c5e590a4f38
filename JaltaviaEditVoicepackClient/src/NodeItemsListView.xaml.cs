/*
 * Shows a list of PModMyItem entries through a CollectionViewSource, so clicking a column header
 * can sort the list without replacing the collection. Double-clicking an entry raises the same
 * DisplayedNodeChanged routed event that NavigatorView uses, with the clicked item as the new
 * value. The Delete, Export Modification and Upload Modification commands work on the list's
 * multi-selection, and Upload requires exactly one selected modification. Pressing Q copies the
 * first selected entry's checkbox state to the whole selection. Command exceptions are passed to
 * ApplicationWindow.OnException.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using Jaltavia.EditVoicepack.DomainModel;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Jaltavia.EditVoicepack.Client.BasicUI;

namespace Jaltavia.EditVoicepack.Client
{
    using Jaltavia.EditVoicepack.Client.Extensions;
    public partial class NodeItemsListView : UserControl
    {
        public NodeItemsListView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// AddOwner reuses NavigatorView's RoutedEvent object, so a handler registered for that
        /// event also receives double-click notifications raised from this list.
        /// </summary>
        public static readonly RoutedEvent DisplayedNodeChangedEvent =
            NavigatorView.DisplayedNodeChangedEvent.AddOwner(typeof(NodeItemsListView));

        private CollectionViewSource collectionViewSource;
        internal ObservableCollection<Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem> DisplayedItems
        {
            // Returns null until DisplayedItems has been assigned, because the view source is
            // created lazily in the setter.
            get { return (ObservableCollection<Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem>)this.collectionViewSource?.Source; }
            set
            {
                // The view source is created once and reused, so changing the collection keeps the
                // current sort order. ItemsSource holds the view; the getter reads the collection
                // from the view source.
                if (this.collectionViewSource == null)
                {
                    this.collectionViewSource = new CollectionViewSource();
                }
                this.collectionViewSource.Source = value;
                this.listControl.ItemsSource = this.collectionViewSource.View;
            }
        }

        private void ItemDoubleClicked(object sender, RoutedEventArgs re)
        {
            // Assumes the double-click was routed from a ListViewItem whose content is a
            // PModMyItem.
            var listViewItem = (ListViewItem)re.Source;
            var item = (Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem)(listViewItem.Content);

            // The old value is null because a double-click carries no previous item.
            this.RaiseEvent(new RoutedPropertyChangedEventArgs<Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem>
                (null, item, NodeItemsListView.DisplayedNodeChangedEvent));
        }

        internal event RoutedPropertyChangedEventHandler<Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem> DisplayedNodeChanged
        {
            add { this.AddHandler(NodeItemsListView.DisplayedNodeChangedEvent, value); }
            remove { this.RemoveHandler(NodeItemsListView.DisplayedNodeChangedEvent, value); }
        }

        void DeleteExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("Delete"))
            {
                try
                {
                    // Items that cannot be deleted are skipped without notice. A mixed selection
                    // therefore still deletes the deletable ones.
                    var itemsToDelete = from item in this.listControl.SelectedItems.Cast<Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem>()
                                        where item.CanDelete
                                        select item;
                    // ToList takes a copy of the filtered selection first, because the query is
                    // lazy over SelectedItems and Delete may change that collection during the
                    // loop.
                    foreach (var item in itemsToDelete.ToList<Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem>())
                    {
                        item.Delete();
                    }
                }
                catch (Exception ex)
                {
                    ApplicationWindow.OnException(ex);
                }
            }
        }

        void DeleteCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute = false;
                // An empty selection leaves the command disabled.
                if (this.listControl.SelectedItems.Count == 0) return;

                e.CanExecute = true;
                foreach (Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem item in this.listControl.SelectedItems)
                {
                    // A single undeletable item disables the command. For example, with three
                    // entries selected and one whose CanDelete is false, the result is false.
                    if (!item.CanDelete) e.CanExecute = false;
                }
            }
            catch (Exception ex)
            {
                ApplicationWindow.OnException(ex);
            }
        }

        public void ExportModificationExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("Export Modification"))
            {
                try
                {
                    // Marking the command handled before the empty-selection check stops it from
                    // routing to other handlers even when nothing is exported.
                    e.Handled = true;
                    if (this.listControl.SelectedItems.Count == 0) return;
                    Jaltavia.EditVoicepack.Client.PresentationModel.PModModification.ExportModifications(this.ExportableModifications);
                    e.Handled = true;
                }
                catch (Exception ex)
                {
                    ApplicationWindow.OnException(ex);
                }
            }
        }
        internal IEnumerable<Jaltavia.EditVoicepack.Client.PresentationModel.PModModification> ExportableModifications
        {
            get
            {
                // Flattens the exportable modifications of every selected item, then removes
                // duplicates. If A has m1 and m2 and B has m2, the result is m1 then m2. The query
                // is lazy and is re-run each time it is enumerated.
                return (from pmodItemObject in this.listControl.SelectedItems.Cast<object>()
                        let pmodItem = (Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem)pmodItemObject
                        from pmodMod in pmodItem.ExportableModifications
                        select pmodMod).Distinct();
            }
        }


        public void ExportModificationCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.Handled = true;
                // An empty selection yields an empty sequence, so the command is disabled.
                e.CanExecute = this.ExportableModifications.Any();
            }
            catch (Exception ex)
            {
                ApplicationWindow.OnException(ex);
            }
        }

        public void UploadModificationCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.Handled = true;
                e.CanExecute = false;
                // Upload is offered only when exactly one entry is selected and that entry is a
                // PModModification with CanUpload true. Two selected modifications disable it.
                if (this.listControl.SelectedItems.Count != 1)
                {
                    return;
                }
                var pmodMod = this.listControl.SelectedItems[0] as Jaltavia.EditVoicepack.Client.PresentationModel.PModModification;
                e.CanExecute = (pmodMod != null && pmodMod.CanUpload);
            }
            catch (Exception ex)
            {
                ApplicationWindow.OnException(ex);
            }
        }
        public void UploadModificationExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("Upload Modification"))
            {
                try
                {
                    e.Handled = true;
                    // Repeats the CanExecute checks, so a multi-selection or a non-modification
                    // entry uploads nothing.
                    if (this.listControl.SelectedItems.Count != 1) return;
                    var pmodMod = this.listControl.SelectedItems[0] as Jaltavia.EditVoicepack.Client.PresentationModel.PModModification;
                    if (pmodMod != null)
                    {
                        pmodMod.Upload();
                    }
                }
                catch (Exception ex)
                {
                    ApplicationWindow.OnException(ex);
                }
            }
        }

        private void ListHeaderClickHandler(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
            // The padding header fills the space to the right of the last column and has no column
            // to sort by, so clicks on it are ignored.
            if (header != null && header.Role != GridViewColumnHeaderRole.Padding)
            {
                string field = header.Column.Header as string;
                // The Identifier column sorts on the DisplayTitle property instead of a property
                // named after its header text.
                if (field == "Identifier") field = "DisplayTitle";
                var newDirection = ListSortDirection.Ascending;
                // With no sort set yet, FirstOrDefault returns a default SortDescription whose
                // PropertyName is null, so the first click sorts ascending.
                var priorSortDescription = this.collectionViewSource.SortDescriptions.FirstOrDefault();
                // Only a repeat click on a field that is already ascending flips it to descending.
                // Clicking Name three times gives ascending, descending, then ascending. A click
                // on another column always starts at ascending.
                if (priorSortDescription.PropertyName == field && priorSortDescription.Direction == ListSortDirection.Ascending)
                    newDirection = ListSortDirection.Descending;
                // Only one sort key is kept, so each click replaces the previous sort rather than
                // adding a secondary one.
                this.collectionViewSource.SortDescriptions.Clear();
                this.collectionViewSource.SortDescriptions.Add(new SortDescription(field, newDirection));
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Q && e.IsDown && this.listControl.SelectedItems.Count > 0)
            {
                var item0 = (Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem)this.listControl.SelectedItems[0];
                foreach (Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem item in this.listControl.SelectedItems)
                {
                    // The first selected entry is the source, so its own state is rewritten
                    // unchanged and every other selected entry takes that state.
                    item.CheckboxState = item0.CheckboxState;
                }
                // The key is marked handled before the base call, so the Q press does not go on to
                // other key handling.
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }
    }
}
