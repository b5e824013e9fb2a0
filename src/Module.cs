namespace CALBEREL.Atlas.TelephonyJournal
{
	/// <summary>
	/// Module-wide names.
	/// </summary>
	internal static class Module
	{
		/// <summary>
		/// Prefix of the module's log names.
		/// </summary>
		public const string CLASSPATH = "CALBEREL.Atlas.TelephonyJournal";
	}
}
