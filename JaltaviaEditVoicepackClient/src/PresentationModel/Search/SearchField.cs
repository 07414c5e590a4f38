/*
 * Holds one named value of a record and derives two forms from it, each computed lazily and at
 * most once: a lowercase text with whitespace runs collapsed, and one DoubleMetaphone per
 * space-separated word of that text. SearchQueryPart calls the two static helpers too, so query
 * terms and field values are normalized the same way.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Search
{
	public class SearchField
	{
		private static readonly Regex WhitespaceNormalizerRegex = new Regex(@"\s{2,}", RegexOptions.Compiled);
		private static readonly IList<DoubleMetaphone> EmptyDoubleMetaphones = new List<DoubleMetaphone>().AsReadOnly();
		private readonly System.Lazy<string> whiteSpaceNormalizedLowerCase;
		private readonly System.Lazy<IList<DoubleMetaphone>> doubleMetaphones;

		public SearchField(string name, string verbatimValue, SearchFieldOptions fieldOptions = SearchFieldOptions.Index)
		{
			this.Name = name;
			this.FieldOptions = fieldOptions;
			// A null value becomes empty, so the helpers never see null.
			this.VerbatimValue = verbatimValue ?? string.Empty;
			this.whiteSpaceNormalizedLowerCase = new System.Lazy<string>(() => NormalizeSearchTerm(this.VerbatimValue));
			// Built from the normalized text, so reading DoubleMetaphones first forces
			// WhiteSpaceNormalizedLowerCase.
			this.doubleMetaphones = new System.Lazy<IList<DoubleMetaphone>>(() => GetDoubleMetaphones(this.whiteSpaceNormalizedLowerCase.Value));
		}

		public string Name { get; }
		public SearchFieldOptions FieldOptions { get; }
		public string VerbatimValue { get; }
		public string WhiteSpaceNormalizedLowerCase => this.whiteSpaceNormalizedLowerCase.Value;
		public IList<DoubleMetaphone> DoubleMetaphones => this.doubleMetaphones.Value;

		internal static string NormalizeSearchTerm(string str)
		{
			// "  Hello   World " collapses to " Hello World ", then trims and lowers to "hello
			// world". Only runs of two or more whitespace characters are replaced, so a single tab
			// stays and is not a split point later.
			return WhitespaceNormalizerRegex.Replace(str, " ").Trim().ToLower();
		}

		internal static IList<DoubleMetaphone> GetDoubleMetaphones(string normalizedString)
		{
			if (string.IsNullOrEmpty(normalizedString))
				return EmptyDoubleMetaphones;

			// "hello world" gives two encodings; an empty word would give its own entry.
			return normalizedString
				   .Split(' ')
				   .Select(s => new DoubleMetaphone(s))
				   .ToList()
				   .AsReadOnly();
		}

		public override string ToString()
		{
			return this.Name + " -> " + this.WhiteSpaceNormalizedLowerCase;
		}
	}
}
