/*
 * Builds the help texts shown beside each field of the modification editor for one modification
 * type. The constructor first runs the initializer for that type, which sets Identifier,
 * ForceVariation, Variation, Phrase and Description. It then assigns the texts shared by all
 * types. After construction nothing changes, since every setter is private and only the
 * constructor path calls them.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Resources;

using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel;


namespace Jaltavia.EditVoicepack.Client.PresentationModel
{
    /// <summary>
    /// Holds the help text for each field of the modification editor. The text for the identifier,
    /// variation, phrase and description fields depends on the modification type; the author,
    /// comment, marker and segment text is shared by every type.
    /// </summary>
    public class PModModificationToolTips
    {
        /// <summary>
        /// The constructor is the only entry point; the object is read-only once it returns.
        /// </summary>
        public PModModificationToolTips(ModificationType modificationType)
        {
            this.modificationType = modificationType;

            // Only the six listed types are supported; any other type throws, so adding a
            // ModificationType needs a new case here.
            switch (this.modificationType)
            {
                case ModificationType.Agent: InitializeAgent(); break;
                case ModificationType.AircraftManufacturer: InitializeAircraftManufacturer(); break;
                case ModificationType.AircraftModel: InitializeAircraftModel(); break;
                case ModificationType.Airport: InitializeAirport(); break;
                case ModificationType.Phraseology: InitializePhraseology(); break;
                case ModificationType.Telephony: InitializeTelephony(); break;
                // The message names this class and the enum value that had no case.
                default: throw new NotImplementedException("Unknown modification type encountered in " + GetType().FullName + ": ModificationType." + modificationType);
            }

            // Author, Comment, Marker and SegmentWave are assigned unconditionally after the
            // switch, so an initializer that set any of them would be overwritten.
            Author = new PModToolTipContentWithHints("Optionally enter your name, email, and/or pseudonym");
            Comment = new PModToolTipContentWithHints("Optionally enter any useful information that does not belong in the fields above.");
            // Only InitializePhraseology sets MainWave; for every other type the generic text is
            // used.
            MainWave = MainWave ?? new PModToolTipContentWithHints("The audio defined for the current voice.");
            // The Marker and SegmentWave help is identical for every modification type.
            Marker = new PModToolTipContentWithHints("Keyword for the currently selected marker.", "The selected marker is indicated with white above.", "Valid keywords are identifiers of other phrases or flight simulator constants", "Use the search field on the right to look at existing phrases to find valid constants", "Keywords should also be included in the Phrase above to keep audio and text consistent.");
            SegmentWave = new PModToolTipContentWithHints("Adjust the fragment of the recording to include.", "Use the left mouse button to drag the sides of the selected fragment.", "Initially everything will be selected and you have to drag from the edge.");
        }

        /// <summary>
        /// Each field's help is one PModToolTipContentWithHints built from one or more strings; the
        /// private setters confine assignment to this class.
        /// </summary>
        public PModToolTipContentWithHints Identifier { get; private set; }
        public PModToolTipContentWithHints ForceVariation { get; private set; }
        public PModToolTipContentWithHints Variation { get; private set; }
        public PModToolTipContentWithHints Phrase { get; private set; }
        public PModToolTipContentWithHints Description { get; private set; }
        public PModToolTipContentWithHints Author { get; private set; }
        public PModToolTipContentWithHints Comment { get; private set; }
        public PModToolTipContentWithHints MainWave { get; private set; }
        public PModToolTipContentWithHints Marker { get; private set; }
        public PModToolTipContentWithHints SegmentWave { get; private set; }


        /// <summary>
        /// This field is read only by the constructor's switch.
        /// </summary>
        readonly ModificationType modificationType;

        /// <summary>
        /// The Agent texts send users to the simulator's scenery data for the name. The same hint
        /// about automatic creation from an ICAO modification appears in both Identifier and
        /// Phrase.
        /// </summary>
        void InitializeAgent()
        {
            Identifier = new PModToolTipContentWithHints("Enter the agent name as defined in the scenery files of your flight simulator.", "Use a 3rd party tool like “Airport Design Editor” (ADE) to find the correct value.", "You do not need to create an Agent modification if you have an ICAO modification for the airport. An agent modification will automatically be created using the Phrase of the ICAO modification as Identifier and Phrase.");
            // Every type follows one pattern for ForceVariation and Variation: set means replace,
            // clear means add a variation, and Variation gives the index to replace.
            ForceVariation = new PModToolTipContentWithHints("Overwrite default agent name or create a new variation.", "Set to overwrite an agent name included in your flight simulator.", "Clear to add a new variation of an existing Agent Name.", "Variations will be selected randomly by the ATC speech engine.");
            // The "B773 (1)" example is the same in every type's Variation text, including the
            // types that are not aircraft.
            Variation = new PModToolTipContentWithHints("Set the index of the variation to overwrite.", "Use the search field below to find all variations of the current Identifier.", "If available, the variation index will be listed in parenthesis in the identifier column, for example “B773 (1)”");
            Phrase = new PModToolTipContentWithHints("Enter the agent name as you want it to be displayed in your flight simulator", "You do not need to create an Agent modification if you have an ICAO modification for the airport. An agent modification will automatically be created using the Phrase of the ICAO modification as Identifier and Phrase.", "Do not include Tower, Approach, Departure and similar.");
            Description = new PModToolTipContentWithHints("Recommended format: “Corrects pronunciation: agent] (country)”.", "If your modification is not correcting the pronunciation of a default flight simulator agent recording, you should create an ICAO modification instead.");
        }

        /// <summary>
        /// Identifier asks for the short name in capitals ("BOEING"), while Phrase asks for the
        /// same name in normal case ("Boeing").
        /// </summary>
        void InitializeAircraftManufacturer()
        {
            Identifier = new PModToolTipContentWithHints("Enter the commonly used name of the manufacturer.", "Do not use the full legal name; for example: “BOEING”, not “THE BOEING COMPANY”.");
            ForceVariation = new PModToolTipContentWithHints("Overwrite default aircraft manufacturer or create a new variation.", "Set to overwrite an aircraft manufacturer in your flight simulator.", "Clear to add a new variation of an existing aircraft manufacturer.", "Variations will be selected randomly by the ATC speech engine.");
            Variation = new PModToolTipContentWithHints("Set the index of the aircraft manufacturer variation to overwrite.", "Use the search field below to find all variations of the current Identifier.", "If available, the variation index will be listed in parenthesis in the identifier column, for example “B773 (1)”");
            // Phrase and Identifier describe the same value here and differ only in letter case.
            Phrase = new PModToolTipContentWithHints("Enter the commonly used name of the manufacturer.", "Do not use the full legal name; for example: “Boeing”, not “The Boeing Company”.");
            Description = new PModToolTipContentWithHints("Recommended format: “full company name (country)”.", "For example: “The Boeing Company (United States of America)”.");
        }

        /// <summary>
        /// Identifier is the type code, while Phrase is only the family, so several model codes map
        /// to one spoken name.
        /// </summary>
        void InitializeAircraftModel()
        {
            Identifier = new PModToolTipContentWithHints("Enter the code of the aircraft model.", "Use the ICAO type code if available.");
            ForceVariation = new PModToolTipContentWithHints("Overwrite default aircraft model or create a new variation.", "Set to overwrite an aircraft model in your flight simulator.", "Clear to add a new variation of an existing aircraft model.", "Variations will be selected randomly by the ATC speech engine.");
            Variation = new PModToolTipContentWithHints("Set the index of the aircraft model variation to overwrite.", "Use the search field below to find all variations of the current Identifier.", "If available, the variation index will be listed in parenthesis in the identifier column, for example “B773 (1)”");
            // The example shows three model names reduced to one Phrase value.
            Phrase = new PModToolTipContentWithHints("Enter the commonly used name of the aircraft type.", "Do not include the manufacturer name.", "Only include the aircraft family. For example: Boeing’s “737-100”, “737-800” and “737 MAX 9” should all be “737”.");
            Description = new PModToolTipContentWithHints("Recommended format: “Manufacturer model”.", "For example: “Airbus A380”");
        }

        /// <summary>
        /// Identifier is the ICAO code, while Phrase is the airport's own name without the city or
        /// the word "Airport".
        /// </summary>
        void InitializeAirport()
        {
            Identifier = new PModToolTipContentWithHints("Enter the ICAO code of the airport.", "Search for the airport in your flight simulator to see the correct code.");
            ForceVariation = new PModToolTipContentWithHints("Overwrite default airport or create a new variation.", "Set to overwrite an airport in your flight simulator.", "Clear to add a new variation of an existing airport.", "Variations will be selected randomly by the ATC speech engine.");
            Variation = new PModToolTipContentWithHints("Set the index of the airport variation to overwrite.", "Use the search field below to find all variations of the current Identifier.", "If available, the variation index will be listed in parenthesis in the identifier column, for example “B773 (1)”");
            // The Phrase text has three strings, so the rule against the city and the suffix
            // appears as separate hints.
            Phrase = new PModToolTipContentWithHints("Enter the name of the airport.", "Use the actual airport name, not the name of the city.", "Do not include “Airport”. For example: “O’Hare”, not “O’Hare Airport” or “Chicago”.");
            Description = new PModToolTipContentWithHints("Recommended format: “Airport name (state, country)”.", "For example: “O’Hare (Illinois, United States of America)”");
        }

        /// <summary>
        /// Identifier and Phrase here both point users to the search field, because a phraseology
        /// identifier is picked from existing phrases rather than typed from outside data.
        /// </summary>
        void InitializePhraseology()
        {
            Identifier = new PModToolTipContentWithHints("Enter the identifier of the phrase you want to replace or add a variation to.", "Use the search field on the right side to find the correct identifier.");
            ForceVariation = new PModToolTipContentWithHints("Overwrite default phraseology or create a new variation.", "Set to overwrite a phraseology in your flight simulator.", "Clear to add a new variation of an existing phraseology.", "Variations will be selected randomly by the ATC speech engine.");
            Variation = new PModToolTipContentWithHints("Set the index of the phraseology variation to overwrite.", "Use the search field below to find all variations of the current Identifier.", "If available, the variation index will be listed in parenthesis in the identifier column, for example “B773 (1)”");
            // This Phrase text mentions keywords, which ties in with the shared Marker help set in
            // the constructor.
            Phrase = new PModToolTipContentWithHints("Enter the phrase with keywords.", "Look at existing phraseology using the search functionality on the right side to see examples of available keywords and how they are used.");
            // Description is the only text in this initializer with no hints, just a single
            // string.
            Description = new PModToolTipContentWithHints("Description of additions or changes compared to the original phrase");
            // This text runs before the shared default in the constructor, and the ?? operator
            // there keeps it, because this type's audio carries keyword markers.
            MainWave = new PModToolTipContentWithHints("The audio and keyword markers defined for the currently selected voice.", "Right click to add and delete keyword makers.", "Markers will insert audio from other phrases and words at the specified location.");
        }

        /// <summary>
        /// Telephony's Identifier is the operator's spoken designator, which is why its help
        /// explains how it differs from a company name.
        /// </summary>
        void InitializeTelephony()
        {
            Identifier = new PModToolTipContentWithHints("Enter the telephony designator of the operator.", "A telephony designator is often referred to as a “callsign”.", "The operator is typically an airline.", "The telephony designator will often be different from the company name.");
            ForceVariation = new PModToolTipContentWithHints("Overwrite default telephony designator or create a new variation.", "Set to overwrite a telephony designator in your flight simulator.", "Clear to add a new variation of an existing telephony designator.", "Variations will be selected randomly by the ATC speech engine.");
            Variation = new PModToolTipContentWithHints("Set the index of the telephony designator variation to overwrite.", "Use the search field below to find all variations of the current Identifier.", "If available, the variation index will be listed in parenthesis in the identifier column, for example “B773 (1)”");
            // Telephony shows the same help object for Identifier and Phrase, since the phrase
            // spoken is the designator itself; changing one changes the other.
            Phrase = Identifier;
            // Identifier must be assigned before the Phrase line above reuses it; in the other
            // order, Phrase would stay null.
            Description = new PModToolTipContentWithHints("Recommended format: “Operator (state, country)”.", "For example: “British Airways (Unitd Kingdom)”");
        }
    }
}
