/*
 * Lazily creates the module's two loggers, one for general messages and one for the missed call
 * alert category, each on first use of its property. Each logger has its own double-checked lock,
 * so only one instance of each is made.
 */
using CALBEREL.Atlas;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.TelephonyJournal
{
	internal sealed class Log
	{
		//---------------------------------------------------------
		static ATLoggingEx m_logModule = null;
		/// <summary>
		/// Separate lock objects let the two loggers be created without waiting on each other.
		/// </summary>
		static object m_csModule = new object();

		public static IATLoggingEx Module
		{
			get
			{
				if (m_logModule == null)
				{
					lock (m_csModule)
					{
						if (m_logModule == null)
						{
							m_logModule = new ATLoggingEx("TelephonyJournal", "TelephonyJournal.LogCategory.Module");
						}
					}
				}

				return m_logModule;
			}
		}
		//---------------------------------------------------------
		static ATLoggingEx m_logMissedCall = null;
		static object m_csMissedCall = new object();

		public static IATLoggingEx MissedCall
		{
			get
			{
				if (m_logMissedCall == null)
				{
					lock (m_csMissedCall)
					{
						if (m_logMissedCall == null)
						{
							m_logMissedCall = new ATLoggingEx("TelephonyJournal", "TelephonyJournal.LogCategory.MissedCallAlert");
						}
					}
				}

				return m_logMissedCall;
			}
		}
	}
}
