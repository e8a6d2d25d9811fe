using System;

namespace FeedingYoshi
{
	/// <summary>
	/// Options > Change visible name: the Information dialog, which edits the name other players see.
	/// </summary>
	public class VisibleName : InfoForm
	{
	}
}
