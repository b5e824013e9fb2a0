/*
 * Builds the placeholder map that fills missed-call mail templates from one journal entry, the
 * user's settings and an optional directory record. CreatePlaceholderDict takes the call time,
 * date, duration, numbers, partner name and call history from the entry. It then copies directory
 * attributes through GetInfoAndAddToDict, and adds redirection data last when a call serial
 * exists. Many values are stored under several keys, so templates using any of the placeholder
 * spellings receive the same text. AddInfoToDict uses Dictionary.Add, so each key may be added
 * only once per dictionary.
 */
using System;
using System.Collections.Generic;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Journal;
using CALBEREL.Atlas.VDir.Extensions;
using CALBEREL.Atlas.VDir.Mapping;
using JetBrains.Annotations;

namespace CALBEREL.Atlas.TelephonyJournal.MissedCallAlert
{
    /// <summary>
    /// Hilfsklasse für den MailCreator
    /// </summary>
    internal static class MissedCallMailCreator
    {
        internal static Dictionary<string, string> CreatePlaceholderDict(ATGuid a_userGuid
                                                                         , EfJournalEntry a_entryCall
                                                                         , [CanBeNull] VDRecord a_searchResult
        )
        {
            var tmpDict = new Dictionary<string, string>();

            // Uses the second party's number from the call serial, with national prefix, if there
            // is one; otherwise PartnerComId; otherwise the localized unknown marker. For example,
            // with no call serial the helper returns an empty string and PartnerComId is used.
            var tmpPartnerNumber = MissedCallHelper.GetValueOrUnknown(GetCallNumberFromParty(a_entryCall, CALBEREL.Atlas.Telephony.enumCallNumbers.SecondParty), a_entryCall.PartnerComId);
            var tmpUserNumber = MissedCallHelper.GetValueOrUnknown(GetCallNumberFromParty(a_entryCall, CALBEREL.Atlas.Telephony.enumCallNumbers.MainParty), a_entryCall.UserComId);

            // TimeStarted is converted to local time and formatted with the current culture's
            // short time and short date patterns.
            AddInfoToDict(a_entryCall.TimeStarted.ToLocalTime().ToShortTimeString(), tmpDict, new[] { "{Time}", "[XPCALL_Time]", "[XPANRUF_Zeit]" });
            AddInfoToDict(a_entryCall.TimeStarted.ToLocalTime().ToShortDateString(), tmpDict, new[] { "{Date}", "[XPCALL_Date]", "[XPANRUF_Datum]" });
            var tmpDuration = string.Empty;
            // A connected duration of 75 seconds becomes "75"; a call that never connected leaves
            // the duration placeholders empty.
            if (a_entryCall.SecondsConnected.HasValue)
                tmpDuration = a_entryCall.SecondsConnected.GetValueOrDefault().ToString();
            AddInfoToDict(tmpDuration, tmpDict, new[] { "[XPCALL_Duration]", "[XPANRUF_Dauer]" });

            AddInfoToDict(tmpUserNumber, tmpDict, new[] { "{CalledNumber}", "[XPCALL_CalledParty]", "[XPCALL_Line]" });

            string tmpPartnerName = null;
            // The partner name comes from whichever contact store the entry points to. A missing
            // contact leaves the name null, which becomes the unknown marker below.
            switch ((JournalContactDbSourceEnum)a_entryCall.PartnerContactDbSource)
            {
                case JournalContactDbSourceEnum.JrnContactDb:
                    if (a_entryCall.PartnerJournalContact != null)
                        tmpPartnerName = a_entryCall.PartnerJournalContact.DisplayName;
                    break;
                case JournalContactDbSourceEnum.UserContactDb:
                    if (a_entryCall.PartnerUserContact != null)
                        tmpPartnerName = a_entryCall.PartnerUserContact.DisplayName;
                    break;
                case JournalContactDbSourceEnum.None:
                    // nothing
                    break;
                default:
                    // Any other source value throws out of CreatePlaceholderDict, so no dictionary
                    // is returned for that entry.
                    throw new ArgumentOutOfRangeException();
            }

            AddInfoToDict(MissedCallHelper.GetValueOrUnknown(tmpPartnerName), tmpDict, new[] { "{PartnerName}", "[XPCALL_Displayname]" });
            AddInfoToDict(tmpPartnerNumber, tmpDict, new[] { "{PartnerNumber}", "[XPANRUF_Rufnummer]", "[XPCALL_Callno]" });
            // The subject and forwarding placeholders receive the call history in the user's
            // language. It may be wrapped in transfer wording, depending on the call state and
            // CallHistoryFormat.
            AddInfoToDict(a_entryCall.FormatCallHistory(MissedCallConfigManager.Instance.GetUserLanguage(a_userGuid)), tmpDict, new[] { "{Subject}", "[XPCALL_Forwarding]", "[XPANRUF_Weiterleitung]" });
            AddInfoToDict(MissedCallConfigManager.Instance.GetUserName(a_userGuid), tmpDict, new[] { "{UserName}" });
            // Notes and the account code have no source here, but they are still added as empty
            // text so templates that use them get a blank.
            AddInfoToDict(string.Empty, tmpDict, new[] { "[XPCALL_Note]", "[XPANRUF_Notiz]" });

            // With a null directory record, all these placeholders are still added, with empty
            // values.
            GetInfoAndAddToDict(a_searchResult, "sn", tmpDict, new[] { "[XPCALL_Name]", "[XPANRUF_Name]", "[XPDB_Name]" });
            GetInfoAndAddToDict(a_searchResult, "givenName", tmpDict, new[] { "[XPCALL_Firstname]", "[XPANRUF_Vorname]", "[XPDB_Firstname]" });
            GetInfoAndAddToDict(a_searchResult, "title", tmpDict, new[] { "[XPDB_Title]" });
            GetInfoAndAddToDict(a_searchResult, "salutation", tmpDict, new[] { "[XPDB_Salutation]" });

            GetInfoAndAddToDict(a_searchResult, "company", tmpDict, new[] { "[XPDB_Company]", "[XPCALL_Company]", "[XPANRUF_Firma]" });
            GetInfoAndAddToDict(a_searchResult, "company2", tmpDict, new[] { "[XPDB_Company 2]" });
            GetInfoAndAddToDict(a_searchResult, "department", tmpDict, new[] { "[XPDB_Department]", "[XPCALL_Department]", "[XPANRUF_Abteilung]" });
            GetInfoAndAddToDict(a_searchResult, "telephoneNumber", tmpDict, new[] { "[XPDB_Office number]" });
            GetInfoAndAddToDict(a_searchResult, "mobile", tmpDict, new[] { "[XPDB_Mobile number]" });
            GetInfoAndAddToDict(a_searchResult, "homePhone", tmpDict, new[] { "[XPDB_Private number]" });
            // An empty key array reads the attribute but adds no entry.
            GetInfoAndAddToDict(a_searchResult, "telephoneNumber2", tmpDict, new string[0]);
            GetInfoAndAddToDict(a_searchResult, "telephoneNumber3", tmpDict, new[] { "[XPDB_Other number 1]" });
            GetInfoAndAddToDict(a_searchResult, "facsimileTelephoneNumber", tmpDict, new[] { "[XPDB_Fax]" });
            GetInfoAndAddToDict(a_searchResult, "facsimileTelephoneNumber2", tmpDict, new string[0]);
            GetInfoAndAddToDict(a_searchResult, "mail", tmpDict, new[] { "[XPDB_E-Mail]" });
            AddInfoToDict(string.Empty, tmpDict, new[] { "[XPCALL_AccountCode]" });
            GetInfoAndAddToDict(a_searchResult, "customerID", tmpDict, new[] { "[XPCALL_CustomerID]", "[XPDB_Customer ID]" });
            GetInfoAndAddToDict(a_searchResult, "url", tmpDict, new[] { "[XPDB_Web site]" });

            GetInfoAndAddToDict(a_searchResult, "streetAddress", tmpDict, new[] { "[XPDB_Street]" });
            GetInfoAndAddToDict(a_searchResult, "postalCode", tmpDict, new[] { "[XPDB_Zip]" });
            GetInfoAndAddToDict(a_searchResult, "l", tmpDict, new[] { "[XPDB_City]" });
            GetInfoAndAddToDict(a_searchResult, "co", tmpDict, new[] { "[XPDB_Country]" });
            GetInfoAndAddToDict(a_searchResult, "st", tmpDict, new[] { "[XPDB_State]" });

            GetInfoAndAddToDict(a_searchResult, "custom1", tmpDict, new[] { "[XPDB_User Field 1]" });
            GetInfoAndAddToDict(a_searchResult, "custom2", tmpDict, new[] { "[XPDB_User Field 2]" });
            GetInfoAndAddToDict(a_searchResult, "custom3", tmpDict, new[] { "[XPDB_User Field 3]" });
            GetInfoAndAddToDict(a_searchResult, "custom4", tmpDict, new[] { "[XPDB_User Field 4]" });

            if (a_entryCall.CallSerial != null)
            {
                try
                {
                    // If the redirection party or its number is missing, the exception is
                    // swallowed. If the name was already added and the number then fails, only
                    // {RedirectionName} is present.
                    tmpDict.Add("{RedirectionName}", a_entryCall.CallSerial.RedirectionParty.Name);
                    tmpDict.Add("{RedirectingNumber}", a_entryCall.CallSerial.RedirectionParty.Number.GetCallNumber());
                }
                catch
                {
                    // do nothing
                }
            }

            return tmpDict;
        }


        private static string GetCallNumberFromParty(EfJournalEntry a_entryCall, CALBEREL.Atlas.Telephony.enumCallNumbers a_partyType)
        {
            var tmpPartner = string.Empty;
            try
            {
                if (a_entryCall.CallSerial != null)
                {
                    var callSerial = a_entryCall.CallSerial;
                    // Any failure here, such as a missing party, leaves the result empty, so the
                    // caller falls back to the entry's stored ComId.
                    var callParty = callSerial.GetCallParty(a_partyType, false);
                    const CALBEREL.Atlas.Telephony.enumCallNumberFormat callNumberFormat = CALBEREL.Atlas.Telephony.enumCallNumberFormat.IncludeNatPrefix;
                    tmpPartner = callParty.Number.GetCallNumber(callNumberFormat);
                }
            }
            catch
            {
                // do nothing
            }
            return tmpPartner;
        }

        private static void GetInfoAndAddToDict(VDRecord a_searchResult, [NotNull] string a_searchResultId,
            [NotNull] Dictionary<string, string> dict, [NotNull] string[] a_templateKeys)
        {
            string tmpResult = null;
            if (a_searchResult != null)
                tmpResult = a_searchResult[a_searchResultId].GetFirstStringValue();
            if (tmpResult == null)
                tmpResult = string.Empty;
            AddInfoToDict(tmpResult, dict, a_templateKeys);
        }

        private static void AddInfoToDict([NotNull] string a_info,
            [NotNull] Dictionary<string, string> a_dict, [NotNull] string[] a_templateKeys)
        {
            foreach (var tmpKey in a_templateKeys)
            {
                // Add throws ArgumentException for a key that is already present, so a placeholder
                // name must not appear in two calls or twice in one array.
                a_dict.Add(tmpKey, a_info);
            }
        }
    }
}
