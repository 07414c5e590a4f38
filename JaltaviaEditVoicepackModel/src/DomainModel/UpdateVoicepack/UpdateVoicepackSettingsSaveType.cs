namespace Jaltavia.EditVoicepack.DomainModel.UpdateVoicepack
{
    /// <summary>
    /// A part of the <see cref="UpdateVoicepackSettings"/>.
    /// </summary>
    public enum UpdateVoicepackSettingsSaveType
    {
        /// <summary>The Windows user's preferences: ChangeSettings and UpdateAirlinesCfg.</summary>
        UserOnly,
        /// <summary>What the updater reads: selected installations and the voice sets.</summary>
        DataOnly,
    }
}
