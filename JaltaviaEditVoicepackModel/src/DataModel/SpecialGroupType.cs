namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The groups a data storage always has. The callers name each in several ways; the aliases
    /// share one value.
    /// </summary>
    public enum SpecialGroupType
    {
        /// <summary>"My Modifications", the root of everything the user made.</summary>
        MyModifications,
        Custom = MyModifications,
        AllCustomModificationsRoot = MyModifications,
        /// <summary>"Community Modifications", received from the backend.</summary>
        CommunityModifications,
        Community = CommunityModifications,
    }
}
