namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    /// <summary>
    /// A presentation object that knows the object shown above it, so an undo entry can walk from
    /// the touched object up to the tree node it belongs to.
    /// </summary>
    public interface IHasVisualParent
    {
        object VisualParent { get; }
    }
}
