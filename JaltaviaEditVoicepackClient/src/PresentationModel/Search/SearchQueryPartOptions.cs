using System;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Search
{
	/// <summary>
	/// The flags of one query part: '+', '-', '~' and /regex/ in the query text.
	/// </summary>
	[Flags]
	public enum SearchQueryPartOptions
	{
		None = 0,
		MustBePresent = 1,
		CantBePresent = 2,
		Phonetic = 4,
		Regex = 8,
	}
}
