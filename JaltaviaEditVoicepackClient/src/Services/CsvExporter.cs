/*
 * Writes a CSV listing of voicepack modifications followed by default variations. GenerateCsvList
 * overwrites the target file as UTF-8 and emits a nine-column header. It then writes one row per
 * distinct modification and one row per variation, routing every cell through WriteField so
 * commas, line breaks and edge spaces stay inside their column.
 */
namespace Jaltavia.EditVoicepack.Client.Services
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;

    using Jaltavia.EditVoicepack.Client.PresentationModel;
    using Jaltavia.EditVoicepack.DataModel;
    using Jaltavia.EditVoicepack.DataModel.Gvp;

    /// <summary>
    /// Holds one default variation row for export, and a null VariationIndex leaves the Variation
    /// column empty.
    /// </summary>
    internal class CsvExportableVariation
    {
        internal CsvExportableVariation(GvpIdentifier gvpIdentifier, GvpVariation gvpVariation, int? variationIndex, bool isIncluded)
        {
            this.GvpIdentifier = gvpIdentifier;
            this.GvpVariation = gvpVariation;
            this.VariationIndex = variationIndex;
            this.IsIncluded = isIncluded;
        }

        public GvpIdentifier GvpIdentifier { get; }

        public GvpVariation GvpVariation { get; }

        public int? VariationIndex { get; }

        public bool IsIncluded { get; }
    }

    internal class CsvExporter
    {
        public void GenerateCsvList(string filename, IEnumerable<PModModification> modifications, IEnumerable<CsvExportableVariation> variations)
        {
            // The append argument is false, so any existing file is replaced.
            using (StreamWriter s = new StreamWriter(filename, false, Encoding.UTF8))
            {
                this.WriteField(s, "Type", false);
                this.WriteField(s, "Identifier", false);
                this.WriteField(s, "Variation", false);
                this.WriteField(s, "Phrase", false);
                this.WriteField(s, "Included", false);
                this.WriteField(s, "Description", false);
                this.WriteField(s, "Comment", false);
                this.WriteField(s, "Author", false);
                this.WriteField(s, "Origin", true);

                // Distinct drops repeated entries, so a modification listed twice writes one row.
                foreach (var modification in modifications.Distinct())
                {
                    string origin;
                    // Checked in this order, so a signed third-party modification is labelled 3rd
                    // Party even when it also lies in the My Modifications branch.
                    if (modification.IsSigned3rdPartyModification)
                    {
                        origin = @"3rd Party";
                    }
                    else if (modification.IsInMyModificationsBranch)
                    {
                        origin = @"My Modifications";
                    }
                    else
                    {
                        origin = @"Community Modifications";
                    }

                    this.WriteField(s, modification.ModificationTypeDisplayText, false);
                    this.WriteField(s, modification.Identifier, false);
                    // The variation number appears only when it is forced, and otherwise the cell
                    // is empty.
                    this.WriteField(s, modification.ForceVariation ? modification.Variation.ToString(CultureInfo.InvariantCulture) : string.Empty, false);
                    this.WriteField(s, modification.Phrase, false);
                    this.WriteField(s, modification.IsIncluded ? "yes" : "no", false);
                    this.WriteField(s, modification.Description, false);
                    this.WriteField(s, modification.Comment, false);
                    this.WriteField(s, modification.Author, false);
                    this.WriteField(s, origin, true);
                }

                char[] separator = { ' ' };

                foreach (var variation in variations)
                {
                    var modType = Modification.GetModificationTypeFromFullIdentifier(variation.GvpIdentifier.Text);
                    var gvpId = variation.GvpIdentifier.Text;
                    // Identifiers other than boost phrases drop their first space-separated word,
                    // so "A B C" becomes "B C". Text with no space stays whole, because Split then
                    // returns it as the only element.
                    if (modType != ModificationType.BoostPhrase)
                    {
                        gvpId = gvpId.Split(separator, 2).Last();
                    }

                    this.WriteField(s, PModModification.GetModificationTypeDisplayText(modType), false);
                    this.WriteField(s, gvpId, false);
                    this.WriteField(s, variation.VariationIndex.HasValue ? variation.VariationIndex.Value.ToString(CultureInfo.InvariantCulture) : string.Empty, false);
                    // Only the phrase of the variation's first element is exported.
                    this.WriteField(s, variation.GvpVariation[0].Phrase, false);
                    this.WriteField(s, variation.IsIncluded ? "yes" : "no", false);
                    this.WriteField(s, string.Empty, false);
                    this.WriteField(s, string.Empty, false);
                    // Default rows carry fixed Author and Origin values and empty Description and
                    // Comment cells.
                    this.WriteField(s, "Microsoft", false);
                    this.WriteField(s, "Default", true);
                }
            }
        }

        /// <summary>
        /// Quotes a value that contains a comma or a line break, starts with a quote, or has a
        /// leading or trailing space, and doubles its inner quotes. Example: `5" wide, tall`
        /// becomes `"5"" wide, tall"`. A null or empty value writes nothing, but the separator is
        /// still written so the column count stays fixed.
        /// </summary>
        public void WriteField(TextWriter writer, string value, bool isLast)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // A quote inside the value but not at its start does not trigger quoting, so `5"
                // wide` is written as is.
                bool quoted = value.Contains(",") || value.Contains("\n") || value.Contains("\r") || value.StartsWith("\"") || value.StartsWith(" ") || value.EndsWith(" ");
                if (quoted)
                {
                    writer.Write("\"");
                    value = value.Replace("\"", "\"\"");
                }

                writer.Write(value);

                if (quoted)
                {
                    writer.Write("\"");
                }
            }

            // isLast ends the row with the platform newline and every other cell with a comma, so
            // each row needs exactly one isLast call, as its ninth field.
            writer.Write(isLast ? Environment.NewLine : ",");
        }
    }
}
