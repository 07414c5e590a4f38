namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    /// <summary>
    /// Sorts tree nodes of different kinds before their titles are compared: the member order is
    /// the display order.
    /// </summary>
    internal enum PModMyItemSortOrder
    {
        Review,
        CustomModifications,
        CommunityModifications,
        AddOns,
        Group,
        MissingModifications,
        Modification,
    }
}
