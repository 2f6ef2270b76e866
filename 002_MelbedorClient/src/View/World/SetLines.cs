using System.Collections.Generic;

namespace Melbedor.Client.View.World
{
	/// <summary>
	/// The pieces and bonuses of a set, broken into the rows the tooltip prints: each row carries
	/// its own tick and colour. Header, closing line and surrounding blank lines are the caller's.
	/// </summary>
	public sealed class SetLines
	{
		/// <summary>
		/// Set by SetText.Lines only when this set is the one in effect for the pieces handed in.
		/// </summary>
		public bool Active;
		public string Title = "";
		public readonly List<SetPieceLine> Pieces = new List<SetPieceLine>();
		public readonly List<string> Bonus = new List<string>();
	}
}
