/*
 * Declares the private three-value JournalEntryWriteMode enum nested in the partial Telephony
 * class.
 */
using CALBEREL.Atlas.CallCenter;
using IntTelephony = CALBEREL.Atlas.Telephony.Telephony;

namespace CALBEREL.Atlas.TelephonyJournal
{
	public partial class Telephony : IntTelephony, IATAsyncLowPrioEventCallback, ICCInfoCallbackContract
	{
		private enum JournalEntryWriteMode
		{
			Default,
			SearchPending,
			SearchFinished
		}
	}
}
