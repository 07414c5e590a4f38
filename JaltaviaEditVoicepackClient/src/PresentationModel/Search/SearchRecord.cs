/*
 * Wraps one source item with its fields, keyed by name ignoring case, and scores it against parsed
 * query parts. GetMatch returns 0 to exclude the record. Otherwise it averages per-field hits: 1.0
 * for exact, 0.9 for substring, or a scaled phonetic similarity. A part searches the fields it
 * names, or the fields flagged Index when it names none. GetPhoneticMatch slides the query's words
 * across the field's words and keeps the best aligned average.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Search
{
	public class SearchRecord<T>
	{
		private readonly Dictionary<string, SearchField> fields;
		private readonly Lazy<IEnumerable<SearchField>> indexedFields;

		public SearchRecord(T sourceItem, IEnumerable<SearchField> fields)
		{
			this.SourceItem = sourceItem;
			this.fields = new Dictionary<string, SearchField>(StringComparer.CurrentCultureIgnoreCase);
			foreach (var field in fields)
			{
				// Dictionary.Add throws on a repeated name, including names that differ only in
				// case.
				this.fields.Add(field.Name, field);
			}

			// The indexed subset is computed on the first search that names no fields and then
			// reused.
			this.indexedFields = new Lazy<IEnumerable<SearchField>>(() => this.fields.Values.Where(f => f.FieldOptions.HasFlag(SearchFieldOptions.Index)).ToList());
		}

		public T SourceItem { get; }
		public SearchField this[string fieldName]
		{
			get
			{
				SearchField field;
				// An unknown name returns null.
				this.fields.TryGetValue(fieldName, out field);
				return field;
			}
		}

		public IEnumerable<SearchField> Fields => this.fields.Values;

		public float GetMatch(IEnumerable<SearchQueryPart> queryParts)
		{
			float matchCount = 0;
			var termCount = 0;
			var hasMustBePresent = false;

			foreach (var queryPart in queryParts)
			{
				// Parts with an empty normalized value neither score nor set any flag.
				if (string.IsNullOrEmpty(queryPart.NormalizedValue))
					continue;

				// Any part that is not an exclusion sets this. With only '-' parts, every record
				// that survives them scores 1.
				hasMustBePresent |= !queryPart.Options.HasFlag(SearchQueryPartOptions.CantBePresent);
				var fieldsMatched = false;
				foreach (var field in this.GetFields(queryPart.FieldNames))
				{
					bool exactMatch = field.WhiteSpaceNormalizedLowerCase == queryPart.NormalizedValue;
					bool substringMatch = !exactMatch && field.WhiteSpaceNormalizedLowerCase.Contains(queryPart.NormalizedValue);
					bool fieldMatch = exactMatch || substringMatch;
					float phoneticMatch = 0;
					if (queryPart.Options.HasFlag(SearchQueryPartOptions.Phonetic))
					{
						// Scaling by 0.6 keeps even a perfect phonetic hit below a substring hit.
						// A field counts only above 0.1 after scaling.
						phoneticMatch = GetPhoneticMatch(queryPart.DoubleMetaphones, field.DoubleMetaphones) * 0.6f;
						fieldMatch |= phoneticMatch > 0.1f;
					}
					else if (queryPart.Options.HasFlag(SearchQueryPartOptions.Regex))
					{
						// A regex is tested against the verbatim value, not the normalized text,
						// and replaces the substring result.
						exactMatch = queryPart.Regex.IsMatch(field.VerbatimValue);
						substringMatch = false;
						fieldMatch = exactMatch;
					}
					fieldsMatched |= fieldMatch;

					// An excluded term found in any considered field drops the record at once.
					if (queryPart.Options.HasFlag(SearchQueryPartOptions.CantBePresent) && fieldMatch)
						return 0;
					
					// Each matching field counts separately, so one term hitting two fields adds
					// two entries to the average.
					if (exactMatch)
					{
						termCount++;
						matchCount += 1.0f;
					}
					else if (substringMatch)
					{
						termCount++;
						matchCount += 0.9f;
					}
					else if (phoneticMatch > 0.1f)
					{
						termCount++;
						matchCount += phoneticMatch;
					}
				}

				// A must-be-present term has to hit at least one field.
				if (queryPart.Options.HasFlag(SearchQueryPartOptions.MustBePresent) && !fieldsMatched)
					return 0;
			}

			if (!hasMustBePresent)
				return 1;

			// Averages over matched fields only: an exact hit (1.0) plus a substring hit (0.9)
			// gives 0.95. If nothing matched, the record scores 0.
			return termCount == 0 ? 0 : matchCount / termCount;
		}

		/// <summary>
		/// Handles null values in the fieldNames parameter and replaces it with the indexable fields collection.
		/// Also ignore names of fields that don't exist.
		/// </summary>
		/// <param name="fieldNames">
		/// The names of the field to consider.
		/// If null, the indexed fields are returned.
		/// If everything gets filtered out that is not null, nothing is returned.
		/// </param>
		private IEnumerable<SearchField> GetFields(IEnumerable<string> fieldNames)
		{
			if (fieldNames == null)
				return this.indexedFields.Value;

			// Where writes this shared variable and the next Select reads it. That works because
			// LINQ passes each name through the whole chain before taking the next.
			SearchField isThisTooBigAHack = null;
			return fieldNames
				.Where(fieldName => this.fields.TryGetValue(fieldName, out isThisTooBigAHack))
				.Select(fieldName => new
				{
					fieldName,
					field = isThisTooBigAHack
				})
				.Select(a => a.field);
		}

		private float GetPhoneticMatch(IList<DoubleMetaphone> query, IList<DoubleMetaphone> field)
		{
			// A query with more words than the field cannot align, so it scores 0.
			if (query.Count == 0 || query.Count > field.Count)
				return 0;

			float match = 0;
			// With 2 query words over 4 field words, offsets 0 to 2 are tried. If one aligned pair
			// matches primary to primary and the other only crosswise, the offset scores (1 +
			// 0.75) / 2 = 0.875, which GetMatch scales to 0.525.
			for (var offset = 0; offset <= field.Count - query.Count; offset++)
			{
				float score = 0;
				for (int i = 0; i < query.Count; i++)
				{
					var phoneticA = query[i];
					var phoneticB = field[offset + i];
					if (phoneticA.PrimaryKey == phoneticB.PrimaryKey)
						score++;

					else if (phoneticA.PrimaryKey == phoneticB.AlternateKey || phoneticA.AlternateKey == phoneticB.PrimaryKey)
						score += 0.75f;

					else if (phoneticA.AlternateKey == phoneticB.AlternateKey && phoneticA.AlternateKey != null)
						score += 0.5f;
				}

				match = Math.Max(match, score / query.Count);
			}

			return match;
		}
	}
}
