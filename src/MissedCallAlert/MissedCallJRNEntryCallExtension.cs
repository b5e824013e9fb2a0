using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Journal;
using CALBEREL.Atlas.Resource;
using JetBrains.Annotations;

namespace CALBEREL.Atlas.TelephonyJournal.MissedCallAlert
{
    /// <summary>
    /// Journaleintrags-Erweiterungen für Anrufe
    /// </summary>
    [PublicAPI]
    public static class MissedCallJRNEntryCallExtension
    {
        /// <summary>
        /// Prüft, ob der angegebene Anruf einen Missed Call darstellt
        /// </summary>
        /// <param name="a_entryCall">zu testender Journaleintrag für Anruf</param>
        /// <returns>true, wenn ein Missed Call vorliegt, sonst false</returns>
        public static bool IsMissedCall(this EfJournalEntry a_entryCall)
        {
            if (a_entryCall == null)
                return false;

            // ComState values not listed fall to default and are not missed calls.
            switch ((ATComStateEnum)a_entryCall.ComState)
            {
                case ATComStateEnum.GoneDead: // 2 - Ankommender Anruf verloren
                case ATComStateEnum.OtherTeamMemberPickup: // 11 - Anruf wurde von anderem Team-Mitglied abgenommen
                case ATComStateEnum.Alerting: // 14 - Anruf klingelt
                case ATComStateEnum.PickupAlertingTimeout: // 16 - Timeout. Entry bei Kaltversand/Teamabholung bzw. beim Anrufer
                case ATComStateEnum.OutgoingNotConnect: // 20 - ausgehender Anruf - ohne Verbindung
                case ATComStateEnum.OutgoingConnected: // 21 - ausgehender Anruf - ganz normal verbunden
                case ATComStateEnum.AllPartnersDisconnected: // 22 - alle Partner nicht erreicht
                case ATComStateEnum.NoConnectionWithAlerting: // 84 - lokal erkannt, dass Verbindung verloren oder Anruf nicht angenommen wird
                    return true;
                // Forwarding states count only when AlertWhenForwarding is configured.
                case ATComStateEnum.RedirectionBusy: // 25 - Eingehender Anruf ohne Verbindung (z.B. Umleitung)
                case ATComStateEnum.OtherTeamOrBusyConnected: // 26 - Unterbrechung des Anrufes, z.B. durch Umleitung
                    return MissedCallConfiguration.AlertWhenForwarding;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Same as IsMissedCall without the outgoing and forwarding states, and independent of
        /// configuration.
        /// </summary>
        public static bool IsRealMissedCall(this EfJournalEntry a_entryCall)
        {
            if (a_entryCall == null)
                return false;

            switch ((ATComStateEnum)a_entryCall.ComState)
            {
                case ATComStateEnum.GoneDead: // 2 - Ankommender Anruf verloren
                case ATComStateEnum.OtherTeamMemberPickup: // 11 - Anruf wurde von anderem Team-Mitglied abgenommen
                case ATComStateEnum.Alerting: // 14 - Anruf klingelt
                case ATComStateEnum.PickupAlertingTimeout: // 16 - Timeout. Entry bei Kaltversand/Teamabholung bzw. beim Anrufer
                case ATComStateEnum.NoConnectionWithAlerting: // 84 - lokal erkannt, dass Verbindung verloren oder Anruf nicht angenommen wird
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Decides whether an entry belongs in the delayed queue. Always false when the user has
        /// disabled notification for picked-up calls.
        /// </summary>
        public static bool IsOtherMissedCall(this EfJournalEntry a_entryCall, CCRegistryTemplateTelephony a_userConfig)
        {
            if (a_entryCall == null || a_userConfig == null || a_userConfig.NotificationDeactivatedForPickedUpCalls)
                return false;

            switch ((ATComStateEnum)a_entryCall.ComState)
            {
                case ATComStateEnum.OutgoingNotConnect: // 20 - ausgehender Anruf - ohne Verbindung
                case ATComStateEnum.OutgoingConnected: // 21 - ausgehender Anruf - ganz normal verbunden
                case ATComStateEnum.AllPartnersDisconnected: // 22 - alle Partner nicht erreicht
                    // A connected target alerts only if AlertWhenTeamPickupAndConnect is set;
                    // false or null always alerts.
                    return a_entryCall.IsOtherMissedCallTargetConnect() == true
                        ? MissedCallConfiguration.AlertWhenTeamPickupAndConnect
                        : true;
                case ATComStateEnum.RedirectionBusy: // 25 - Eingehender Anruf ohne Verbindung (z.B. Umleitung)
                case ATComStateEnum.OtherTeamOrBusyConnected: // 26 - Unterbrechung des Anrufes, z.B. durch Umleitung
                    // A connected forward needs both AlertWhenForwarding and
                    // AlertWhenForwardingAndConnect. An unconnected or unknown one needs only the
                    // first.
                    return MissedCallConfiguration.AlertWhenForwarding
                        && (a_entryCall.IsOtherMissedCallTargetConnect() != true
                            || MissedCallConfiguration.AlertWhenForwardingAndConnect);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Tri-state result: null whenever the state is not listed or SecondsConnected is null.
        /// Otherwise states 20, 22 and 25 give true and 21 and 26 give false.
        /// </summary>
        public static bool? IsOtherMissedCallTargetConnect(this EfJournalEntry a_entryCall)
        {
            if (a_entryCall == null)
                return null;

            switch ((ATComStateEnum)a_entryCall.ComState)
            {
                case ATComStateEnum.OutgoingNotConnect: // 20 - ausgehender Anruf - ohne Verbindung
                case ATComStateEnum.AllPartnersDisconnected: // 22 - alle Partner nicht erreicht
                case ATComStateEnum.RedirectionBusy: // 25 - Eingehender Anruf ohne Verbindung (z.B. Umleitung)
                    if (a_entryCall.SecondsConnected != null)
                        return true;
                    break;
                case ATComStateEnum.OutgoingConnected: // 21 - ausgehender Anruf - ganz normal verbunden
                case ATComStateEnum.OtherTeamOrBusyConnected: // 26 - Unterbrechung des Anrufes, z.B. durch Umleitung
                    if (a_entryCall.SecondsConnected != null)
                        return false;
                    break;
            }

            return null;
        }

        public static string FormatCallHistory(this EfJournalEntry a_entryCall, string a_language)
        {
            if (a_entryCall == null || a_entryCall.CallSerial == null)
                return string.Empty;

            var result = a_entryCall.CallSerial.FormatCallHistory() ?? string.Empty;

            // Only bit 0 of CallHistoryFormat matters here: 2 returns the raw history, 3 wraps it.
            // An empty history is never wrapped.
            if (string.IsNullOrWhiteSpace(result) || (MissedCallConfiguration.CallHistoryFormat & 1) == 0)
                return result;

            bool? targetConnect = a_entryCall.IsOtherMissedCallTargetConnect();

            if (targetConnect == null)
                return result;
            if (targetConnect == true)
                return ResX.Ids_CallHistory_TransferConnectObj(result).GetLocalValue(a_language);

            return ResX.Ids_CallHistory_TransferNoConnectObj(result).GetLocalValue(a_language);
        }
    }
}
