using System;

namespace CALBEREL.Atlas.TelephonyJournal.MissedCallAlert
{
    /// <summary>
    /// Thrown when Missed Call Alert is asked about a user guid it does not serve.
    /// </summary>
    public class MissedCallAlertInvalidUserGuidException : Exception
    {
        public MissedCallAlertInvalidUserGuidException(string a_userGuid)
            : base(ResX.Ids_ExcMissedCallAlertInvalidUserGuid(a_userGuid))
        {
        }
    }
}
