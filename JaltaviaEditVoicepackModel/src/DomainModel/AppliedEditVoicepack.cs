namespace Jaltavia.EditVoicepack.DomainModel
{
    /// <summary>
    /// What the updater last applied to an installation's voice pack.
    /// </summary>
    public enum AppliedEditVoicepack
    {
        /// <summary>The original voice pack.</summary>
        None,
        /// <summary>A record this version does not know.</summary>
        Unknown,
        /// <summary>The licensed build.</summary>
        EditVoicepack,
        /// <summary>The evaluation build, with the evaluation phrases.</summary>
        E3EditVoicepack,
    }
}
