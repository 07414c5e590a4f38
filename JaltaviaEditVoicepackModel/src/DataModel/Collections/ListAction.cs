namespace Jaltavia.EditVoicepack.DataModel.Collections
{
    /// <summary>
    /// The kind of change an <see cref="EventedList{T}"/> reports. The callers name each kind in
    /// several ways; the aliases share one value.
    /// </summary>
    public enum ListAction
    {
        Insert,
        Add = Insert,
        Added = Insert,
        Remove,
        Removed = Remove,
    }
}
