/*
 * Parses a search string into query parts. Each part carries optional field names, its term text
 * and flags for must-be-present, cant-be-present, phonetic or regex matching. GetQuery scans the
 * characters once, building the current term and flushing it at unquoted whitespace or at the end.
 * A leading +, - or ~ and a field list ending in a colon are consumed before the term text. Terms
 * written as /pattern/flags become Regex objects when valid and stay plain text otherwise.
 * Normalized text and metaphones are derived lazily through SearchField's helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Search
{
	public class SearchQueryPart
	{
		private static readonly char[] FieldSplitCharList = new[] { ',' };
		private readonly System.Lazy<string> normalizedTerm;
		private readonly System.Lazy<IList<DoubleMetaphone>> doubleMetaphones;

		/// <summary>
		/// Private, so parts only come from GetQuery.
		/// </summary>
		private SearchQueryPart(IEnumerable<string> fieldNames, string value, Regex regex, SearchQueryPartOptions options)
		{
			this.FieldNames = fieldNames;
			value = value ?? string.Empty;
			this.VerbatimValue = value;
			this.Options = options;
			// Captures the value parameter after the null check above, so it normalizes the empty
			// string rather than null.
			this.normalizedTerm = new System.Lazy<string>(() => SearchField.NormalizeSearchTerm(value));
			this.doubleMetaphones = new System.Lazy<IList<DoubleMetaphone>>(() => SearchField.GetDoubleMetaphones(this.NormalizedValue));
			this.Regex = regex;
		}

		public IEnumerable<string> FieldNames { get; }
		public string VerbatimValue { get; }
		public string NormalizedValue => this.normalizedTerm.Value;
		public Regex Regex { get; }
		public IList<DoubleMetaphone> DoubleMetaphones => this.doubleMetaphones.Value;
		public SearchQueryPartOptions Options { get; }

		public static IEnumerable<SearchQueryPart> GetQuery(string searchString)
		{
			var result = new List<SearchQueryPart>();
			// searchString must not be null; reading Length throws otherwise.
			var term = new StringBuilder(searchString.Length);
			bool mustMatch = false;
			bool cantMatch = false;
			bool fuzzy = false;
			bool inQuote = false;
			bool wasQuoted = false;
			string fields = null;
			// Flushes the current term into a part. The early return on an empty term leaves the
			// flags set, so in "+ foo" the lone '+' carries over and foo becomes must-be-present.
			var addNewQueryPartForOldTerm = new Action(() =>
			{
				if (term.Length == 0)
					return;

				var options = SearchQueryPartOptions.None;
				Regex regex = null;
				if (mustMatch)
					options |= SearchQueryPartOptions.MustBePresent;
				if (cantMatch)
					options |= SearchQueryPartOptions.CantBePresent;
				// Phonetic terms are never treated as regex, even when written with slashes.
				if (fuzzy)
					options |= SearchQueryPartOptions.Phonetic;
				else
				{
					regex = TryGetRegex(term.ToString());
					if (regex != null)
						options |= SearchQueryPartOptions.Regex;
				}

				// Fields split on commas with empty entries dropped, so "name,,id" gives name and
				// id. A null list means the record's indexed fields are searched.
				result.Add(new SearchQueryPart(fields?.Split(SearchQueryPart.FieldSplitCharList, StringSplitOptions.RemoveEmptyEntries), term.ToString(), regex, options));

				// Each term's own '~' makes it phonetic; the flags start afresh for the next term.
				mustMatch = false;
				cantMatch = false;
				fuzzy = false;
				wasQuoted = false;
				fields = null;
				term.Clear();
			});

			// The previous character lets the quote case spot a doubled quote.
			var lastC = '\0';
			foreach (var c in searchString)
			{
				var prevC = lastC;
				lastC = c;
				switch (c)
				{
					// Inside a quoted term a doubled quote becomes a literal one. For "a""b" the
					// first quote opens, a is added, the second closes, the third reopens because
					// the prior character was a quote, and that quote is appended, giving a"b.
					case '"':
						// end of a quote terminator
						if (inQuote)
						{
							inQuote = false;
							continue;
						}

						// detect double terminator
						else if (prevC == '"' && wasQuoted)
						{
							inQuote = true;
						}

						// first quote of a terminated term
						else if (term.Length == 0)
						{
							wasQuoted = true;
							inQuote = true;
							continue;
						}
						break;

					case '~':
						// Every '~' is dropped from the text, even inside quotes or mid-term; only
						// one at the start of an unquoted term makes it phonetic.
						if (!inQuote && term.Length == 0 && !fuzzy)
						{
							fuzzy = true;
						}
						continue;

					case '+':
					case '-':
						// Only the first sign at the start of an unquoted term is a prefix, so
						// "+-x" is a must-be-present term with text "-x".
						if (!inQuote && term.Length == 0 && !mustMatch && !cantMatch)
						{
							mustMatch = c == '+';
							cantMatch = c == '-';
							continue;
						}
						break;

					case ':':
						// set the field(s) only on the first colon otherwise it's a field definition
						if (!inQuote && string.IsNullOrEmpty(fields) && term.Length > 0)
						{
							fields = term.ToString().Replace(" ", string.Empty);
							term.Clear();
							continue;
						}
						break;

					default:
						if (char.IsWhiteSpace(c))
						{
							// Whitespace outside quotes ends the term, while inside quotes it
							// stays in the text.
							if (!inQuote)
							{
								addNewQueryPartForOldTerm();
								continue;
							}
						}
						break;
				}

				term.Append(c);
			}

			// Flushes the last term; an unclosed quote simply runs to the end of the input.
			addNewQueryPartForOldTerm();

			return result;
		}

		/// <summary>
		/// "/ab/" yields the pattern "ab" with no options, while "/" and "//" are rejected because
		/// the last slash must be at index 2 or later.
		/// </summary>
		private static Regex TryGetRegex(string searchTerm)
		{
			// e.g. /\bf[ou]{2,}\b/im <- regex matches with case-insesitive and multiline flags

			// check for leading forward slash
			if (!searchTerm.StartsWith("/", StringComparison.Ordinal))
				return null;

			// find last forward slash
			var lastForwardSlash = searchTerm.LastIndexOf('/');

			// must have a closing foward slash and aren't an immediately closing foward slash
			if (lastForwardSlash <= 1)
				return null;

			// determine the options list (stuff after last forward slash)
			var optionChars = searchTerm.Skip(lastForwardSlash + 1);

			var regexOptions = RegexOptions.None;
			// A letter given twice in either case rejects the whole term, so "/x/iI" stays plain
			// text.
			if (optionChars.GroupBy(c => char.ToUpperInvariant(c)).Any(c => c.Count() > 1))
				return null;

			foreach (var c in optionChars)
			{
				switch (c)
				{
					case 'i':
						regexOptions |= RegexOptions.IgnoreCase;
						break;

					case 'I':
						// Uppercase 'I' also makes case folding culture-invariant.
						regexOptions |= RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
						break;

					case 'm':
						regexOptions |= RegexOptions.Multiline;
						break;

					case 's':
						regexOptions |= RegexOptions.Singleline;
						break;

					case 'n':
						regexOptions |= RegexOptions.ExplicitCapture;
						break;

					case 'x':
						regexOptions |= RegexOptions.IgnorePatternWhitespace;
						break;

					default:
						// bad option, reject tihs regex and let it fall through to a string comparison
						return null;
				}
			}

			// extract regex string
			searchTerm = searchTerm.Substring(1, lastForwardSlash - 1);

			try
			{
				// attempt to parse regex
				return new Regex(searchTerm, regexOptions);
			}
			catch (ArgumentException)
			{
				return null;
			}
		}

		/// <summary>
		/// Builds a query-like string from the normalized value. When that value has a space, the
		/// quotes also wrap the field list, so fields name and "john smith" give "name:john smith"
		/// inside quotes.
		/// </summary>
		public override string ToString()
		{
			var sb = new StringBuilder();
			if (this.Options.HasFlag(SearchQueryPartOptions.CantBePresent))
				sb.Append('-');

			if (this.Options.HasFlag(SearchQueryPartOptions.MustBePresent))
				sb.Append('+');

			if (this.Options.HasFlag(SearchQueryPartOptions.Phonetic))
				sb.Append('~');

			bool hasSpace = this.NormalizedValue.Contains(" ");

			if (hasSpace)
				sb.Append("\"");

			if (this.FieldNames != null && this.FieldNames.Any())
			{
				sb.Append(string.Join(",", this.FieldNames));
				sb.Append(":");
			}

			sb.Append(this.NormalizedValue);
			if (hasSpace)
				sb.Append("\"");

			return sb.ToString();
		}
	}
}
