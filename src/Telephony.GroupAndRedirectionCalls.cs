/*
 * Matches journal entries to a connected inbound call and queues the results for writing.
 * FindGroupCalls looks up entries that share the call's CallID within a time window around its
 * start. It gives those entries without connected seconds this call's duration, user party and
 * communication state. FindRedirectionEntries handles transfer, conference and bridge consultation
 * calls: it walks the watched virtual lines, then either updates a matching entry for each related
 * line or builds a new pending one. Both methods append QueryInfo records to the caller's
 * ArrayList and return how many they appended. WriteJournalEntry later decides, per QueryInfo,
 * whether to write, whether to send the missed-call alert and whether to fire a change
 * notification.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using CALBEREL.Atlas;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.Config;
using IntTelephony = CALBEREL.Atlas.Telephony.Telephony;

namespace CALBEREL.Atlas.TelephonyJournal
{
    public partial class Telephony : IntTelephony, IATAsyncLowPrioEventCallback, CallCenter.ICCInfoCallbackContract
    {
        /// <summary>
        /// In a small company a group call (department call) is a multi line call.
        /// The call is forwarded to several lines.
        /// Each line handles the call seperately. Each line has his JournalEntry for the call.
        /// But in big companies the forwarde call made by the PBX is also a small group call.
        /// The PBX calls one line. The line knows that in the past couple of seconds there are calls from the group to the same destination and hide the other calls.
        /// This call and the other calls become a group call.
        /// Here we search groupcalls, find journal entries that are not connected to the call and attach the call to this journal entry.
        /// </summary>
        /// <returns>Count of group calls</returns>
        int FindGroupCalls(IATTCall a_call, ArrayList a_listQueryInfo)
        {
            // Incremented once for each QueryInfo appended to a_listQueryInfo. Every early return
            // and the final return hand back this value, so the result always equals the number of
            // records this call added to the list.
            int iCountGroupCallsOnLine = 0;   // count of group calls

            try
            {
                // UpdateGroupCalls is read as a bit field. Bit value 1 switches the search on, and
                // bit value 2 is tested below to decide whether this call's duration makes entries
                // eligible. For example, 1 means search on and a call with connected time counts
                // as having a duration, while 3 means search on and the duration never counts.
                if ((ConfigServices.UpdateGroupCalls & 1) == 0)
                    return iCountGroupCallsOnLine;                      // group call update is not activ

                if ((a_call.Flags & enumCallStateFlags.Inbound) == 0)
                    return iCountGroupCallsOnLine;                      // Group calls do not exist in outbound

                // StateHistory is tested rather than the current state, so a call that was
                // connected once still qualifies after it has left the connected state.
                if ((a_call.StateHistory & enumCallStates.Connected) == 0)
                    return iCountGroupCallsOnLine;                      // Group calls must be Connected

                String strCallID = a_call.CallID;
                if (strCallID == null || strCallID.Length == 0)
                    return iCountGroupCallsOnLine;                      // not a vaild CallID

                // Both window bounds are offsets added to the call's start time. A bound that lies
                // before the start therefore needs a negative configured span.
                var entries = m_root.JournalAdapter.GetGroupCalls(a_call.CallID, a_call.TimeStarted.Add(ConfigServices.FindGroupCallsTimeBefore), a_call.TimeStarted.Add(ConfigServices.FindGroupCallsTimeAfter), m_missedGroupCalls);
                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.FindGroupCalls", "Found {0} entries for CallID: {1}", entries.Count, a_call.CallID);
                // The snapshot is created lazily, on the first eligible entry only, and is then
                // reused for every later entry. If no entry is eligible,
                // GetSnapShotWithNumberFilter is never called.
                ATTCallSerial snapshot = null;
                foreach (var entry in entries)
                {
                    // Skips the entry that already belongs to this call. An entry with a null
                    // CallSerial compares unequal here and passes, but the null check further down
                    // excludes it.
                    if (entry.CallSerial?.Guid != a_call.Guid)
                    {
                        Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.FindGroupCalls", "Entry found: {0}. CallSerial: {1} ", entry.ObjectGuid, entry.CallSerial);
                        bool duration_present = false;
             
                        // duration_present depends only on the call, so it has the same value for
                        // every entry in the loop.
                        if (a_call.TimeSpanConnected > TimeSpan.Zero)
                        { // We have a valid call duration. Should be update groupcalls to this value?
                            // Becomes true only when the call has a positive connected time and
                            // bit value 2 of UpdateGroupCalls is clear.
                            duration_present = (ConfigServices.UpdateGroupCalls & 2) == 0;
                        }
                     
                        if (entry.SecondsConnected.GetValueOrDefault(0) == 0)
                        { // No valid call duration and we should not update call seconds in this case?
                            // An entry is taken only when it has a call serial and no connected
                            // seconds, and either this call has a usable duration or the entry has
                            // no reason flags yet. Entries that already show a duration are never
                            // touched.
                            if (entry.CallSerial != null && (duration_present || (entry.CallSerial.Flags & enumCallStateFlags.ReasonMask) == 0))
                            {
                                // found a journal entry without any group information.
                                if (snapshot == null)
                                {   // no snapshot as serial, make a snapshot.

                                    // This runs before any entry has been counted, so returning
                                    // here always yields 0 and leaves the list untouched.
                                    snapshot = GetSnapShotWithNumberFilter(a_call);
                                    if (snapshot == null)
                                        return iCountGroupCallsOnLine;
                                    // The redirect test runs only once, when the snapshot is made.
                                    // A redirect to a voicemail number ends the whole search, so
                                    // none of the found entries is updated for this call.
                                    var redirect = (snapshot.Flags & enumCallStateFlags.Redirect) != 0;

                                    if (redirect)
                                    {
                                        var redirectingParty = snapshot.RedirectionParty;
                                        if (redirectingParty != null && redirectingParty.Number != null && !redirectingParty.Number.IsEmpty)
                                        {
                                            // If the number type lookup fails, the error is logged
                                            // and the redirect is treated as not going to
                                            // voicemail, so the entry is still updated.
                                            try
                                            {
                                                if (m_admin.GetNumberType(redirectingParty.Number) == ATTInternalNumberType.Voicemail)
                                                {
                                                    Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.FindGroupCalls", "Filter Entry of line {0} (Redirect to Voicemail of incoming call)", a_call.Line.Address);
                                                    return iCountGroupCallsOnLine;
                                                }
                                            }
                                            catch (Exception admin_e)
                                            {
                                                Log.Module.LOG_ERROR("CALBEREL.Atlas.TelephonyJournal.Telephony.FindGroupCalls, Call ATTAdmin.GetNumberType() Redirection ", admin_e);
                                            }
                                        }
                                    }
                                }

                                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.FindGroupCalls", "Updating journal-entry on line: {0}", entry.CallSerial.LineAddress);
                                if ((entry.CallSerial.Flags & enumCallStateFlags.ReasonMask) == 0 || entry.CallSerial.GetCallParty(enumCallNumbers.UserAddress, true) == null)
                                {   // This case is wrong in the context of a group call. We have an journal entry without call number and party. We update this journal entry to a valid call.
                                    // Update CallSerial
                                    entry.CallSerial.TimeSpanConnected = snapshot.TimeSpanConnected;
                                    // The user party is built from this call's line, its number
                                    // and its owner's name. The entry is thereby credited to the
                                    // user whose line answered.
                                    entry.CallSerial.SetCallParty(new ATTCallParty(enumCallNumbers.UserAddress, a_call.Line.AddressNumber, FindUserName(a_call.Line.VirtualLine.Parent), enumCallStateFlags.Connected), null);
                                    // Masking with ~ReasonMask before the OR clears only the
                                    // reason bits and keeps every other flag bit of the entry.
                                    entry.CallSerial.Flags = (entry.CallSerial.Flags & ~enumCallStateFlags.ReasonMask) | enumCallStateFlags.Connected;
                                    entry.CallSerial.FlagsHistory = (entry.CallSerial.FlagsHistory & ~enumCallStateFlags.ReasonMask) | enumCallStateFlags.Connected;

                                    // Save to journal_entry
                                    entry.SetValuesFromCallSerial(entry.CallSerial);
                                    // In this branch the state is forced to CallAnswered, whatever
                                    // the entry held before.
                                    entry.ComState = (int)Journal.ATComStateEnum.CallAnswered;
                                }
                                else
                                {
                                    // Update CallSerial
                                    entry.CallSerial.TimeSpanConnected = snapshot.TimeSpanConnected;

                                    // Save to journal_entry
                                    entry.SetValuesFromCallSerial(entry.CallSerial);

                                    // The entry already has reason flags and a user party, so only
                                    // the duration is copied across. A partial state is promoted
                                    // to its final form: for example, CallNotReachedPartial
                                    // becomes CallNotReached. Any other state becomes
                                    // CallAnswered.
                                    switch ((Journal.ATComStateEnum)entry.ComState)
                                    {
                                        case Journal.ATComStateEnum.CallFinishedPartial:
                                            entry.ComState = (int)Journal.ATComStateEnum.CallFinished;
                                            break;
                                        case Journal.ATComStateEnum.CallNotReachedPartial:
                                            entry.ComState = (int)Journal.ATComStateEnum.CallNotReached;
                                            break;
                                        default:
                                            entry.ComState = (int)Journal.ATComStateEnum.CallAnswered;
                                            break;
                                    }
                                }

                                // Save to UI
                                var info = new QueryInfo(entry, new ATGuid(entry.FkUserProxyGuid), null, false, true);
                                // The owner is taken from the entry's user proxy guid. Found marks
                                // the record as produced by this search, and WriteJournalEntry
                                // checks it for search-finished writes.
                                info.Filter = JRNCallEntriesFilter.Found;
                                a_listQueryInfo.Add(info);

                                iCountGroupCallsOnLine++;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the loop early. Records already added stay in the list and are
                // still counted in the returned value.
                Log.Module.Fail("CALBEREL.Atlas.TelephonyJournal.Telephony.FindGroupCalls", e);
            }

            return iCountGroupCallsOnLine;
        }

        /// <summary>
        /// After a transfer consultation fase the 'old' call from this Line changes to a redirection 
        /// and a new call appears on the transfered lines.
        /// Here we search for redirection applied calls of the transfered lines and attach this call to the journal entries.
        /// </summary>
        /// <returns>count of redirections</returns>
        int FindRedirectionEntries(IATTCall a_call, ArrayList a_listQueryInfo)
        {
            // Incremented once for each created or updated record that is appended to
            // a_listQueryInfo.
            int iCountTransEntries = 0;   // count of redirections

            try
            {
                // Either setting enables the search. Each one is checked again later:
                // CreateRedirectionCalls gates building new entries and UpdateRedirectionCalls
                // gates changing existing ones.
                if (!ConfigServices.UpdateRedirectionCalls && !ConfigServices.CreateRedirectionCalls)
                    return iCountTransEntries;                          // redirection call update is not activ 

                if ((a_call.Flags & enumCallStateFlags.Inbound) == 0)
                    return iCountTransEntries;                          // redirections calls do not exist in outbound

                ATTCallData data;
                // ModeMask isolates the call's mode bits. Only the three consultation modes
                // continue, and every other mode returns 0.
                switch (a_call.Flags & enumCallStateFlags.ModeMask)
                {
                    case enumCallStateFlags.TransferConsult:
                    case enumCallStateFlags.ConferenceConsult:
                    case enumCallStateFlags.BridgeConsult:
                        data = a_call.CallData;
                        // At least one redirecting line or one line line is needed, or there is
                        // nothing to search on.
                        if (data == null || (data.RedirectingLines.Count + data.LineLines.Count) == 0)
                            return iCountTransEntries;                  // there is no related line for search
                        break;
                    default:
                        return iCountTransEntries;                      // no redirection mode
                }

                // Builds the union of RedirectingLines and LineLines with duplicates left out, so
                // each related line is searched once.
                var guids = data.RedirectingLines.Clone();              // search for these lines in the call
                foreach (ATGuid guid in data.LineLines)
                {
                    if (!guids.Contains(guid))
                        guids.Add(guid);
                }

                // One snapshot serves every virtual line and related line below. If there is none,
                // the whole search ends with 0.
                ATTCallSerial snapshot = GetSnapShotWithNumberFilter(a_call);
                if (snapshot == null)
                    return iCountTransEntries;
                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.FindRedirectionEntries.1", new Resource.ATFormatString("{0}", snapshot));
                for (int i = 0; i < m_connection.Count; i++)
                {
                    // Each virtual line has its own try block, so an exception on one line is
                    // logged and the loop moves on to the next.
                    try
                    {
                        IATTVirtualLine vline = m_connection[i];
                        // Because && binds tighter than ||, the offline case skips a line only
                        // when it is Offline and has not yet received its configuration.
                        // UserJournalIsActivated always returns true in this file, so that test
                        // never causes a skip.
                        if (vline.Type == enumVirtualLineType.Call ||
                            !vline.IsInitialized ||
                            !this.UserJournalIsActivated(vline.Parent) ||
                            this.FilterJournalEntry(vline) ||
                            (vline.Flags & ATTVirtualLineStateFlags.NoRequest) != 0 ||
                            (vline.Flags & ATTVirtualLineStateFlags.Offline) != 0 && (vline.Flags & ATTVirtualLineStateFlags.GotConfiguration) == 0)
                        {
                            continue;                                   // journal entries not wanted for this line
                        }

                        foreach (ATGuid guid in guids)
                        {
                            // Looks for the related line among this virtual line's lines.
                            // Conference lines are excluded.
                            IATTLine linebywatchline = vline.Find(guid);
                            if (linebywatchline != null && !linebywatchline.IsConfernceLine())
                            {
                                // now we have a valid line with a guid of the redirection lines of the call

                                List<EfDataModel.EfJournalEntry> entries = m_root.JournalAdapter.GetTransferedCalls(linebywatchline.VirtualLine.Parent.Guid, snapshot.TimeStarted.Add(ConfigServices.FindTransferredCallsTimeBefore), snapshot.TimeStarted.Add(ConfigServices.FindTransferredCallsTimeAfter));
                                // The entries are queried per owner of the watched line, in a
                                // window built from the snapshot's start time and the
                                // transferred-call offsets.
                                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.FindRedirectionEntries.2", new Resource.ATFormatString("found {0} entries", entries.Count));

                                // Holds at most one entry, because both match branches break. The
                                // first matching entry in query order wins.
                                ArrayList filtered = new ArrayList();
                                foreach (EfDataModel.EfJournalEntry item in entries)
                                {
                                    if (item != null && item.CallSerial != null)
                                    {
                                        // An equal CallID is accepted outright. Otherwise the
                                        // entry must list this call's line among its redirection
                                        // lines and have the same partner number as the snapshot.
                                        if (item.CallSerial.CallID == snapshot.CallID)
                                        { // Callserial found!
                                            filtered.Add(item);
                                            break;
                                        }
                                        else if (item.CallSerial.CallData != null && item.CallSerial.CallData.RedirectionLines.Contains(a_call.Line.Guid) && item.CallSerial.PartnerParty.Number == snapshot.PartnerParty.Number)
                                        { // check if call dst number match the callserial data partnerparty
                                            filtered.Add(item);
                                            break;
                                        }
                                    }
                                }

                                enumCallStateFlags transflags;
                                ATTCallParty transparty;
                                // Picks the flags for the user party. A conference consultation
                                // gets Connected. A line among the redirecting lines gets the
                                // translated reason of the redirecting party. Any other line gets
                                // the translated mode, and if that gives 0, the flags become
                                // Unscreened when the snapshot was ever connected and Intrusion
                                // when it was not. The party always carries this call's line
                                // number and user name.
                                if (enumCallStateFlags.ConferenceConsult == (snapshot.Flags & enumCallStateFlags.ModeMask))
                                {
                                    transflags = enumCallStateFlags.Connected;
                                    transparty = new ATTCallParty(enumCallNumbers.UserAddress, a_call.Line.AddressNumber, FindUserName(a_call.Line.VirtualLine.Parent), transflags);
                                }
                                else if (data.RedirectingLines.Contains(linebywatchline.Guid))
                                {
                                    transflags = Services.TranslateReason1to2(snapshot.RedirectingParty.Reason);
                                    transparty = new ATTCallParty(enumCallNumbers.UserAddress, a_call.Line.AddressNumber, FindUserName(a_call.Line.VirtualLine.Parent), transflags);
                                }
                                else
                                {
                                    transflags = Services.TranslateReason1to2(snapshot.Flags & enumCallStateFlags.ModeMask);
                                    if (transflags == 0)
                                    {
                                        if ((snapshot.StateHistory & enumCallStates.Connected) != 0)
                                            transflags = enumCallStateFlags.Unscreened;
                                        else
                                            transflags = enumCallStateFlags.Intrusion;
                                    }
                                    transparty = new ATTCallParty(enumCallNumbers.UserAddress, a_call.Line.AddressNumber, FindUserName(a_call.Line.VirtualLine.Parent), transflags);
                                }
                                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.FindRedirectionEntries.3", new Resource.ATFormatString("filtered {0} entries, transfer={1}", filtered.Count, transparty));

                                // A new entry is built only when creation is enabled, no existing
                                // entry matched and the snapshot's mode is ModeRedirect. Otherwise
                                // the update path may run.
                                if (ConfigServices.CreateRedirectionCalls && filtered.Count == 0 && enumCallStateFlags.ModeRedirect == (snapshot.Flags & enumCallStateFlags.ModeMask))
                                {
                                    // clean trigger information and create a new entry without the trigger information
                                    var callserial = snapshot.Clone();
                                    
                                    // The clone is reset to an offered call, its GroupMask flag
                                    // bits are removed, and its line identity is replaced by the
                                    // watched line's.
                                    callserial.State = enumCallStates.Offered;
                                    callserial.StateHistory = enumCallStates.Offered | enumCallStates.Other;
                                    callserial.Flags = snapshot.Flags & ~enumCallStateFlags.GroupMask;
                                    callserial.FlagsHistory = snapshot.FlagsHistory & ~enumCallStateFlags.GroupMask;
                                    callserial.LineAddress = linebywatchline.Address;
                                    callserial.LineAddressNumber = linebywatchline.AddressNumber;
                                    callserial.LineName = linebywatchline.Name;
                                    callserial.ProviderInfo = linebywatchline.ProviderInfo;

                                    // The line references are cleared, and only this call's line
                                    // is stored as a redirection line. This is the condition the
                                    // candidate filter above tests with RedirectionLines.Contains.
                                    callserial.CallData.LineLines = null;
                                    callserial.CallData.RedirectingLines = null;
                                    var redirectionLines = new ATGuidCollection();
                                    redirectionLines.Add(a_call.Line.Guid);
                                    callserial.CallData.RedirectionLines = redirectionLines;

                                    // The incoming caller and the old user address are removed.
                                    // Then transparty becomes the user address, and transflags is
                                    // added to both flag sets.
                                    callserial.RemoveCallParty(enumCallNumbers.IncomingCaller);
                                    callserial.RemoveCallParty(enumCallNumbers.UserAddress);
                                    callserial.SetCallParty(transparty, null);
                                    callserial.FlagsHistory |= transflags;
                                    callserial.Flags |= transflags;

                                    // The entry gets a fresh guid and is not written here. It is
                                    // queued as Pending, owned by the watched line's user, for
                                    // WriteJournalEntry to handle.
                                    var entry = new EfDataModel.EfJournalEntry(Guid.NewGuid(), EfDataModel.EfComTypeEnum.Call);
                                    entry.CallSerial = callserial;
                                    entry.SetValuesFromCallSerial(entry.CallSerial);

                                    var info = new QueryInfo(entry, linebywatchline.VirtualLine.Parent, callserial, true, this.UserJournalIsActivated(linebywatchline.VirtualLine.Parent));
                                    info.Filter = JRNCallEntriesFilter.Pending;
                                    a_listQueryInfo.Add(info);
                                    iCountTransEntries++;
                                    Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.FindRedirectionEntries.4", new Resource.ATFormatString("merged new entry {0}", entry.ObjectGuid));
                                }
                                else if (ConfigServices.UpdateRedirectionCalls)
                                {
                                    // The stored duration only grows. For example, an entry with
                                    // 10 s and a snapshot with 25 s is set to 25 s, while an entry
                                    // with 30 s keeps its value. An entry with no value at all
                                    // always takes the snapshot's duration.
                                    foreach (EfDataModel.EfJournalEntry item in filtered)
                                    {
                                        bool update = false;
                                        if (!item.SecondsConnected.HasValue || item.SecondsConnected.GetValueOrDefault(0) < snapshot.TimeSpanConnected.TotalSeconds)
                                        {
                                            item.SetSecondsConnected(snapshot.TimeSpanConnected, (snapshot.StateHistory & enumCallStates.Connected) != 0);
                                            item.CallSerial.TimeSpanConnected = snapshot.TimeSpanConnected;
                                            update = true;
                                        }
                                        // The user party and transflags are set only when the
                                        // entry has no user address yet. The GroupMask bits are
                                        // replaced and the other flag bits are kept.
                                        if (item.CallSerial.GetCallParty(enumCallNumbers.UserAddress, true) == null)
                                        {
                                            item.CallSerial.Flags = (item.CallSerial.Flags & ~enumCallStateFlags.GroupMask) | transflags;
                                            item.CallSerial.FlagsHistory = (item.CallSerial.FlagsHistory & ~enumCallStateFlags.GroupMask) | transflags;
                                            item.CallSerial.SetCallParty(transparty, null);
                                            update = true;
                                        }
                                        // An entry is queued as Updated only if its duration or
                                        // its party actually changed, so unchanged matches are
                                        // neither counted nor added to the list.
                                        if (update)
                                        {
                                            item.SetValuesFromCallSerial(item.CallSerial);
                                            var info = new QueryInfo(item, new ATGuid(item.FkUserProxyGuid), null, false, true);
                                            info.Filter = JRNCallEntriesFilter.Updated;
                                            a_listQueryInfo.Add(info);
                                            iCountTransEntries++;
                                            Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.FindRedirectionEntries.5", new Resource.ATFormatString("update entry {0}", item.ObjectGuid));
                                        }
                                    }
                                }
                            } // End LineBase found.
                        } // End enum Redirection lines
                    } // End catch in vline iteration
                    catch (Exception e)
                    {
                        // The exception is logged and iteration continues with the next virtual
                        // line. Records added before the failure stay in the list and in the
                        // count.
                        Log.Module.Fail("CALBEREL.Atlas.TelephonyJournal.Telephony.FindRedirectionEntries.10", e);
                    }
                } // End iteration vlines
            }
            catch (Exception e)
            {
                // Catches failures outside the line loop, such as taking the snapshot. The count
                // so far is still returned.
                Log.Module.Fail("CALBEREL.Atlas.TelephonyJournal.Telephony.FindRedirectionEntries.11", e);
            }
            return iCountTransEntries;
        }

        /// <summary>
        /// Returns true for every user, so no line or entry is excluded on activation grounds.
        /// </summary>
        bool UserJournalIsActivated(ATGuid a_guidUser) => true;
        string FindUserName(ATGuid a_guidUser) => Services.GetUserName(a_guidUser, null);
        /// <summary>
        /// Returns true only when the PBX system registered for the line's guid is PXPBroker. A
        /// null line or any exception from the lookup yields false.
        /// </summary>
        bool IsMXPLine(IATTLine a_line)
        {
            try
            {
                if (a_line != null)
                    return m_config.PBXLineManager.GetPBXSystem(a_line.Guid) == ATTPBXSystem.PXPBroker;
            }
            catch
            {
            }
            return false;
        }
       
        /// <summary>
        /// a_lines is cleared first and then refilled, and the result is its final count. An
        /// unknown user gives 0 and an empty list. When a_idle is set, Reserved and Idle are masked
        /// together and must equal exactly Idle, so a line that is idle but reserved is left out.
        /// a_features requires every requested bit: asking for A|B skips a line that has only A,
        /// because A&amp;(A|B) gives A, which is not A|B. Exceptions on single lines are swallowed
        /// and those lines are skipped.
        /// </summary>
        int FindOwnerMXPLines(ATGuid a_guidUser, List<IATTLine> a_lines, bool a_inservice, bool a_idle, enumFeatures a_features)
        {
            try
            {
                a_lines.Clear();
                if (!Services.UserManager.UserExists(a_guidUser, User.ATUserIncludeFlag.Nothing, false))
                {
                    return 0;
                }

                ArrayList list = m_connection.Query(a_guidUser, enumVirtualLineType.Line);
                foreach (IATTVirtualLine vline in list)
                {
                    for (int i = 0; i < vline.Count; i++)
                    {
                        try
                        {
                            IATTLine line = vline[i];
                            if (IsMXPLine(line))
                            {
                                if (a_inservice && !line.IsInService)
                                    continue;
                                if (a_idle && ((line.State & (ATTLineStates.Reserved | ATTLineStates.Idle)) != ATTLineStates.Idle))
                                    continue;
                                if (a_features != 0 && a_features != (line.Features & a_features))
                                    continue;
                                a_lines.Add(line);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Module.Fail("CALBEREL.Atlas.TelephonyJournal.Telephony.FindOwnerPopupLines", e);
            }
            return a_lines.Count;
        }

        /// <summary>
        /// Uses the default mode, which always writes with write = 1.
        /// </summary>
        void WriteJournalEntry(QueryInfo a_info)
        {
            WriteJournalEntry(a_info, JournalEntryWriteMode.Default);
        }
        /// <summary>
        /// write encodes the action: 1 writes normally, 2 writes with the second Write argument set
        /// to true, and 0 skips writing. A QueryInfo without Search always gets 1. SearchPending
        /// with JournalWriteMode 0 gets 2. SearchFinished on an entry that was not found gets 0
        /// when JournalWriteMode is above 0. Every other case gets 1.
        /// </summary>
        void WriteJournalEntry(QueryInfo a_info, JournalEntryWriteMode a_mode)
        {
            int write = 1;
            if (a_info.Search)
            {
                if (a_mode == JournalEntryWriteMode.SearchPending)
                {   // primarily task is to search journal entries, next task is writing
                    if (ConfigServices.JournalWriteMode == 0)
                        write = 2;      // search and write 
                }
                else if (!a_info.Found && a_mode == JournalEntryWriteMode.SearchFinished && ConfigServices.JournalWriteMode > 0)
                {
                    write = 0;          // journal entry is written already
                }
            }
            // The alert is sent at most once per QueryInfo, and only on a plain write. A
            // search-and-write or a skipped write leaves it pending for a later call.
            bool alert = (!a_info.MissedCallAlertDone && write == 1);   // alert on pending session end
            Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.Telephony.WriteJournalEntry", "write={0}, alert={1}: {2}", write, alert, a_info);

            if (write > 0)
            {
                // The second argument is true only for write = 2, and the third only in
                // SearchFinished mode.
                a_info.Write(m_root, (write > 1), a_mode == JournalEntryWriteMode.SearchFinished);
            }
            else
            {
                Log.Module.LOG_DEBUG("CALBEREL.Atlas.TelephonyJournal.Telephony.WriteJournalEntry", "QueryInfo.Write not execute ({0}) Number: {1}", write, a_info.Number);
            }

            if (alert)
            {
                // The flag is set before the sender is called, so a failing send still counts as
                // done.
                a_info.MissedCallAlertDone = true;
                m_root.GetMissedCallMailSender.NewJRNEntryCall(a_info.Owner, a_info.Entry, a_info.SearchResult);
            }

            // A change is announced only for a QueryInfo with a filter and a non-empty owner, and
            // only on a plain write. Records written with write = 2 or skipped raise no
            // notification.
            if (a_info.Filter != JRNCallEntriesFilter.Off)
            {
                if (!a_info.Owner.IsEmptyGuid && write == 1)
                {   // send entry is completed
                    FireOnCallEntriesChange(a_info.Filter, a_info.Owner, a_info.Entry, a_info.Entry.DtModified);
                }
            }
        }
    }
}
