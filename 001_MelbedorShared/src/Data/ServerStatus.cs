namespace Melbedor.Shared.Data
{
	/// <summary>
	/// A shard's status, the "status" word of servers.json (matched ignoring case).
	/// </summary>
	public enum ServerStatus
	{
		/// <summary>Zero, so also what an unset status reads as.</summary>
		Offline,
		Online,
		Full,
		Maintenance,
	}
}
