// Simplified stand-in for Lawrence Philips' Double Metaphone: a small phonetic key of at most
// four characters covering the common English spelling rules, with an alternate key where a
// spelling has two usual pronunciations. It is not the full algorithm.
using System;
using System.Linq;
using System.Text;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Search
{
	/// <summary>
	/// The phonetic keys of one lower-cased word. Immutable, so it can be built on any thread.
	/// </summary>
	public class DoubleMetaphone
	{
		private const int KeyLength = 4;
		private static readonly string[] SilentFirstLetterStarts = { "GN", "KN", "PN", "WR", "PS" };

		public DoubleMetaphone(string word)
		{
			var w = word.ToUpperInvariant();
			var primary = new StringBuilder();
			var alternate = new StringBuilder();
			var i = SilentFirstLetterStarts.Any(s => w.StartsWith(s, StringComparison.Ordinal)) ? 1 : 0;
			for (; i < w.Length; i++)
			{
				var c = w[i];
				var next = i + 1 < w.Length ? w[i + 1] : '\0';
				// A doubled letter sounds once.
				if (i > 0 && c == w[i - 1])
					continue;
				string p;
				string a = null;
				switch (c)
				{
					case 'A': case 'E': case 'I': case 'O': case 'U': case 'Y':
						// Only a leading vowel is kept, and all vowels sound alike.
						p = i == 0 ? "A" : string.Empty;
						break;
					case 'B': p = "P"; break;
					case 'C':
						if (next == 'H') { p = "X"; a = "K"; i++; }
						else p = IsFrontVowel(next) ? "S" : "K";
						break;
					case 'D':
						if (next == 'G' && i + 2 < w.Length && IsFrontVowel(w[i + 2])) { p = "J"; i++; }
						else p = "T";
						break;
					case 'G':
						if (next == 'H') { p = i == 0 ? "K" : string.Empty; i++; }
						else if (IsFrontVowel(next)) { p = "J"; a = "K"; }
						else p = "K";
						break;
					case 'H': p = IsVowel(next) && (i == 0 || !IsVowel(w[i - 1])) ? "H" : string.Empty; break;
					case 'J': p = "J"; a = "H"; break;
					case 'P':
						if (next == 'H') { p = "F"; i++; }
						else p = "P";
						break;
					case 'Q': p = "K"; break;
					case 'S':
						if (next == 'H') { p = "X"; i++; }
						else p = "S";
						break;
					case 'T':
						if (next == 'H') { p = "0"; a = "T"; i++; }
						else p = "T";
						break;
					case 'V': p = "F"; break;
					case 'W':
						if (i == 0 && IsVowel(next)) { p = "A"; a = "F"; }
						else p = string.Empty;
						break;
					case 'X': p = i == 0 ? "S" : "KS"; break;
					case 'Z': p = "S"; break;
					default: p = char.IsLetterOrDigit(c) ? c.ToString() : string.Empty; break;
				}

				primary.Append(p);
				alternate.Append(a ?? p);
			}

			this.PrimaryKey = Truncate(primary.ToString());
			var alternateKey = Truncate(alternate.ToString());
			this.AlternateKey = alternateKey == this.PrimaryKey ? null : alternateKey;
		}

		public string PrimaryKey { get; }

		/// <summary>
		/// Null when the word has no second pronunciation.
		/// </summary>
		public string AlternateKey { get; }

		private static bool IsVowel(char c) => "AEIOUY".IndexOf(c) >= 0;

		private static bool IsFrontVowel(char c) => "EIY".IndexOf(c) >= 0;

		private static string Truncate(string key) => key.Length > KeyLength ? key.Substring(0, KeyLength) : key;
	}
}
