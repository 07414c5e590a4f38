namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The user's choice for a tree item. The names travel to and from the backend.
    /// </summary>
    public enum Inclusion
    {
        /// <summary>No own choice: the item follows the group(s) holding it.</summary>
        NotIncluded,
        Disabled,
        Enabled,
    }
}
