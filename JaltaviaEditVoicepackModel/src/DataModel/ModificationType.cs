namespace Jaltavia.EditVoicepack.DataModel
{
    /// <summary>
    /// The kind of a modification, which decides its identifier prefix. The callers name each kind
    /// in several ways; the aliases share one value, so ToString() may give any of them: persist
    /// the number. Authored, KeyValue and XmlTree name the three kinds that get a "Missing ..."
    /// group.
    /// </summary>
    public enum ModificationType
    {
        None,
        Unspecified = None,
        /// <summary>"Agent Names".</summary>
        CallSign,
        Agent = CallSign,
        Airport,
        /// <summary>The aircraft model (aircraft.cfg atc_model).</summary>
        Aircraft,
        AircraftModel = Aircraft,
        AtcModel = Aircraft,
        XmlTree = Aircraft,
        /// <summary>The aircraft manufacturer (aircraft.cfg atc_type).</summary>
        Manufacturer,
        AircraftManufacturer = Manufacturer,
        AtcType = Manufacturer,
        Authored = Manufacturer,
        /// <summary>The airline call sign (aircraft.cfg atc_airline).</summary>
        Telephony,
        TelephonyDesignator = Telephony,
        KeyValue = Telephony,
        Phraseology,
        BoostPhrase,
        Backup,
    }
}
