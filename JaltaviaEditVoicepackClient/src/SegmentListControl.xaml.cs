/*
 * Code-behind for a list of sound segments. Each row's move-up, move-down and delete buttons
 * change the clicked segment's parent collection and report the change to the main form's shared
 * undo buffer, passing the index the segment had before. An undo buffer action handler selects and
 * scrolls to the segment involved in an action, if that segment is in this list. When a wave
 * control loads, its tooltip is bound to text from the collection's modification.
 */
using System.Linq;
using System.Windows.Controls;
using Jaltavia.EditVoicepack.Client.PresentationModel;
using System.Windows;
using Jaltavia.EditVoicepack.Client.Controls;

namespace Jaltavia.EditVoicepack.Client
{
    public partial class SegmentListControl : UserControl
    {
        public SegmentListControl()
        {
            InitializeComponent();

            // The handler is attached to the application-wide undo buffer, so every list control
            // receives every action and must filter for its own segments.
            MainForm.Instance.UndoBuffer.Action += UndoBufferActionHandler;
        }

        void MoveUpButtonClickHandler(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the segment of its row. The cast uses OriginalSource, so
            // it expects the button itself to be the event source.
            var segment = (PModSoundSegment)((Button)e.OriginalSource).DataContext;

            var list = segment.Parent;
            // The index is read before the move so the undo buffer can record where the segment
            // started.
            var listIndexBefore = list.IndexOf(segment);

            // Index 0 cannot move up, and -1 (not in the list) is excluded as well.
            if (listIndexBefore > 0)
            {
                segment.Parent.MoveItemUp(listIndexBefore);
                MainForm.Instance.UndoBuffer.ListItemMovedUp(list, segment, listIndexBefore);
            }
        }

        void MoveDownButtonClickHandler(object sender, RoutedEventArgs e)
        {
            var segment = (PModSoundSegment)((Button)e.OriginalSource).DataContext;

            var list = segment.Parent;
            var listIndexBefore = list.IndexOf(segment);

            // The last item cannot move down. With 3 items, index 2 fails the test 2 < 2.
            if (listIndexBefore < list.Count - 1)
            {
                segment.Parent.MoveItemDown(listIndexBefore);
                MainForm.Instance.UndoBuffer.ListItemMovedDown(list, segment, listIndexBefore);
            }
        }

        void DeleteButtonClickHandler(object sender, RoutedEventArgs e)
        {
            var segment = (PModSoundSegment)((Button)e.OriginalSource).DataContext;

            var list = segment.Parent;
            var listIndexBefore = list.IndexOf(segment);

            // An index of -1 means the segment is no longer in its parent, so nothing is removed
            // or recorded.
            if (listIndexBefore >= 0)
            {
                list.RemoveAt(listIndexBefore);
                // Along with the old position, the list's modification and voice index are passed,
                // read from the list after the removal.
                MainForm.Instance.UndoBuffer.ListItemRemoved(list, segment, listIndexBefore, list.Modification, list.VoiceIndex);
            }
        }

        void UndoBufferActionHandler(object sender, UndoBufferActionEventArgs e)
        {
            // Finds the first PModSoundSegment along the action's path to root. If there is none,
            // the handler does nothing.
            var segment = e
                .PathToRoot
                .Select(p => new { p, s = p as PModSoundSegment })
                .Where(a => a.s != null)
                .Select(a => a.s)
                .FirstOrDefault();

            if (segment != null)
            {
                // Only segments shown by this control are selected.
                if (listControl.Items.Contains(segment))
                {
                    listControl.SelectedItem = segment;
                    // The container can be null if no row has been generated for the item, and
                    // then only the selection changes.
                    var item = listControl.ItemContainerGenerator.ContainerFromItem(segment) as FrameworkElement;

                    if (item != null)
                    {
                        item.BringIntoView();
                    }
                }
            }
        }

        void WaveControlLoadedHandler(object sender, RoutedEventArgs e)
        {
            var waveControl = (WaveControl)sender;
            var toolTip = (ToolTipWithHintsControl)waveControl.ToolTip;
            // The control's DataContext is expected to be the segment collection, whose
            // Modification supplies the tooltip content.
            var segments = (PModSoundSegmentCollection)DataContext;
            toolTip.DataContext = segments.Modification.ToolTips.SegmentWave;
        }
    }
}
