/*
 * Connects a tree of PModMyItem nodes to the rest of the client. When the tree's selection moves
 * to a different item, it raises a bubbling DisplayedNodeChanged routed event. Undo-buffer actions
 * drive the selection in the other direction: the nearest item on the action's path is selected,
 * and its ancestors are expanded first. The Delete, Export Modification and Upload Modification
 * command handlers act on the single selected item. Any exception they throw goes to
 * ApplicationWindow.OnException instead of propagating.
 */
using System;
using System.Web;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace Jaltavia.EditVoicepack.Client
{
    using Jaltavia.EditVoicepack.Client.Extensions;
    using System.Windows.Threading;
    using Jaltavia.EditVoicepack.DomainModel;
    using Jaltavia.EditVoicepack.Client.BasicUI;
    public partial class NavigatorView : UserControl
    {
        public NavigatorView()
        {
            InitializeComponent();

            // MainForm.Instance can be null, for example when the control is built before the main
            // form exists. In that case no undo subscription is made and undo actions never move
            // this tree's selection.
            if (MainForm.Instance != null)
            {
                MainForm.Instance.UndoBuffer.Action += UndoBufferActionHandler;
            }
        }

        /// <summary>
        /// Holds the last item announced through DisplayedNodeChanged, so selection notifications
        /// that land on the same item do not raise the event again.
        /// </summary>
        private Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem lastDisplayedItem;
        private void SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var newItem = e.NewValue as Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem;
            // The event's old value comes from the tree's own OldValue, not from
            // lastDisplayedItem, so the two can differ.
            if (newItem != this.lastDisplayedItem)
            {
                this.lastDisplayedItem = newItem;
                this.RaiseEvent(new RoutedPropertyChangedEventArgs<Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem>
                    (e.OldValue as Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem, newItem, NavigatorView.DisplayedNodeChangedEvent));
            }
        }


        internal Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem SelectedItem
        {
            // This is a hard cast, so every object the tree can select is expected to be a
            // PModMyItem.
            get { return (Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem)this.treeView.SelectedItem; }
            set
            {
                // Null and the already selected item are ignored. This keeps the undo handler from
                // re-expanding and re-selecting an item that is already shown.
                if (value != null && value != this.SelectedItem)
                {
                    // Ancestors are expanded before the flag is set, so the newly selected node
                    // sits in an opened branch. Selection is made through the item's IsSelected
                    // flag rather than through the tree control.
                    this.ExpandAncestors(value);
                    value.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Walks up the Parent chain recursively and expands every ancestor, up to and including
        /// the one whose Parent is null. The item itself is not expanded.
        /// </summary>
        private void ExpandAncestors(Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem item)
        {
            if (item.Parent != null)
            {
                item.Parent.IsExpanded = true;
                this.ExpandAncestors(item.Parent);
            }
        }

        private void UndoBufferActionHandler(object sender, Jaltavia.EditVoicepack.Client.PresentationModel.UndoBufferActionEventArgs e)
        {
            // PathToRoot is scanned in order and the first PModMyItem wins. For a path of
            // [non-item, A, B], A is selected. If the path holds no PModMyItem, the selection is
            // left unchanged.
            var firstPmodMyItem = e.PathToRoot.Where(x => x is Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem)
                                  .Select(x => x as Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem)
                                  .FirstOrDefault();
            if (firstPmodMyItem != null) this.SelectedItem = firstPmodMyItem;
        }
        /// <summary>
        /// Bubble routing lets any element that contains this view handle the change.
        /// NodeItemsListView shares this same event through AddOwner.
        /// </summary>
        public static readonly RoutedEvent DisplayedNodeChangedEvent = EventManager.RegisterRoutedEvent("DisplayedNodeChanged",
                 RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem>), typeof(NavigatorView));

        internal event RoutedPropertyChangedEventHandler<Jaltavia.EditVoicepack.Client.PresentationModel.PModMyItem> DisplayedNodeChanged
        {
            add { this.AddHandler(NavigatorView.DisplayedNodeChangedEvent, value); }
            remove { this.RemoveHandler(NavigatorView.DisplayedNodeChangedEvent, value); }
        }

        /// <summary>
        /// Blocks in a nested dispatcher frame until the dispatcher reaches the queued operation at
        /// the given priority. Queued work of higher priority therefore runs before this returns.
        /// </summary>
        internal static void WaitForPriority(DispatcherPriority priority)
        {
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherOperation dispatcherOperation = Dispatcher.CurrentDispatcher.BeginInvoke(priority, new DispatcherOperationCallback(ExitFrameOperation), frame);
            Dispatcher.PushFrame(frame);
            if (dispatcherOperation.Status != DispatcherOperationStatus.Completed)
            {
                // If the frame ended before the queued operation ran, the operation is aborted so
                // it cannot run later.
                dispatcherOperation.Abort();
            }
        }
        /// <summary>
        /// Clearing Continue makes PushFrame return, which ends the nested loop started in
        /// WaitForPriority.
        /// </summary>
        private static Object ExitFrameOperation(Object frame)
        {
            ((DispatcherFrame)frame).Continue = false;
            return null;
        }

        void DeleteExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("Delete"))
            {
                try
                {
                    // The null check makes Delete a no-op when nothing is selected.
                    if (this.SelectedItem != null) this.SelectedItem.Delete();
                }
                catch (Exception ex)
                {
                    ApplicationWindow.OnException(ex);
                }
            }
        }

        void DeleteCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = this.SelectedItem != null && this.SelectedItem.CanDelete;
        }



        public void ExportModificationExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            using (e.CreateTelemetryCommandContext("Export Modification"))
            {
                try
                {
                    // Exports whatever the selected item reports as exportable. Only the
                    // CanExecute handler checks that an item is selected.
                    Jaltavia.EditVoicepack.Client.PresentationModel.PModModification.ExportModifications(this.SelectedItem.ExportableModifications);
                    e.Handled = true;
                }
                catch (Exception ex)
                {
                    ApplicationWindow.OnException(ex);
                }
            }
        }
        public void ExportModificationCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // The command is disabled first, so it stays disabled when nothing is selected or
                // when reading ExportableModifications throws.
                e.CanExecute = false;
                if (this.SelectedItem == null) return;
                e.CanExecute = this.SelectedItem.ExportableModifications.Any();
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
                    // Only a PModModification can be uploaded. When another kind of item is
                    // selected, the command does nothing.
                    var selectedModification = this.SelectedItem as Jaltavia.EditVoicepack.Client.PresentationModel.PModModification;
                    if (selectedModification != null)
                    {
                        selectedModification.Upload();
                    }
                }
                catch (Exception ex)
                {
                    ApplicationWindow.OnException(ex);
                }
            }
        }
        public void UploadModificationCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // Starting from false keeps the command disabled if the cast or CanUpload throws.
                e.CanExecute = false;
                var selectedModification = this.SelectedItem as Jaltavia.EditVoicepack.Client.PresentationModel.PModModification;
                e.CanExecute = (selectedModification != null && selectedModification.CanUpload);
            }
            catch (Exception ex)
            {
                ApplicationWindow.OnException(ex);
            }
        }
    }
}
