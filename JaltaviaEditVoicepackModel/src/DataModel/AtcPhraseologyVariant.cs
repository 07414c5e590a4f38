namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The ATC phraseology a voice pack update applies. The names are resource keys (name + "Logo").
    /// </summary>
    public enum AtcPhraseologyVariant
    {
        LeaveUnchanged,
        Icao,
        Faa,
    }
}
