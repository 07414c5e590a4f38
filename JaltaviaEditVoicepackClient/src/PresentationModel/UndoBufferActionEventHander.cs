namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    /// <summary>
    /// Handles UndoBuffer.Action, raised for each entry that Undo or Redo applies.
    /// </summary>
    internal delegate void UndoBufferActionEventHander(object sender, UndoBufferActionEventArgs e);
}
