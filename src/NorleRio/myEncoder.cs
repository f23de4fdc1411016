namespace NorleRio
{
	/// <summary>
	/// Passwords kept in settings are encoded with the one scheme the program has (Proc.DecodeItEx, asciimap3),
	/// so one encoded password means the same in the registry and in the application settings.
	/// </summary>
	public static class myEncoder
	{
		/// <summary>
		/// Settings and registry passwords must both go through this one call.
		/// </summary>
		public static string Decrypt(string s) { return CCLotCount.Proc.DecodeItEx(s); }
	}
}
