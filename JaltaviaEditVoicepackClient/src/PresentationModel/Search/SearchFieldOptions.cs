using System;

namespace Jaltavia.EditVoicepack.Client.PresentationModel.Search
{
	/// <summary>
	/// How a search field takes part in searches. A field without Index is only searched when a
	/// query names it.
	/// </summary>
	[Flags]
	public enum SearchFieldOptions
	{
		None = 0,
		Index = 1,
	}
}
