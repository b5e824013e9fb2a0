namespace CALBEREL.Atlas.TelephonyJournal.MissedCallAlert
{
    /// <summary>
    /// Hilfsklasse für Common Funktionen bei MissedCallAlert
    /// </summary>
    internal static class MissedCallHelper
    {
        /// <summary>
        /// Prüft, ob die UserGuid gültig ist
        /// </summary>
        internal static bool IsValidUserGuid(ATGuid a_userGuid)
        {
            // The string form is compared with two fixed ids; entries for those ids never produce
            // mail.
            if ( a_userGuid.ToString() == "00000000-0000-0000-0000-000000000003" ||
                 a_userGuid.ToString() == "00000000-0000-0000-0000-000000000001")
                return false;
            return true;
        }

        /// <summary>
        /// Gibt den Wert oder `Unbekannt`/`Unknown` zurück
        /// </summary>
        internal static string GetValueOrUnknown(string a_value)
        {
            // Null and empty are both replaced by the localized unknown text in square brackets.
            return !string.IsNullOrEmpty(a_value)
                ? a_value
                : $"[{ResX.Ids_MissedCall_Unknown}]";
        }

        /// <summary>
        /// Gibt den Wert 1 oder Wert zwei oder `Unbekannt`/`Unknown` zurück
        /// </summary>
        internal static string GetValueOrUnknown(string a_value1, string a_value2)
        {
            // The first non-empty value wins, e.g. ("", "0301234") returns "0301234"; both empty
            // gives the unknown text.
            if (!string.IsNullOrEmpty(a_value1))
                return a_value1;
            if (!string.IsNullOrEmpty(a_value2))
                return a_value2;
            return $"[{ResX.Ids_MissedCall_Unknown}]";
        }
    }
}
