/*
 * Journals finished calls and tracks CTI conference timing for one user's phone lines.
 * EvtOnCallChange handles each call change. It may show a caller popup under the line owner's
 * identity and send a mobile push. It records CTI conference start times and durations on each
 * call's CallTag whenever the master or child flags change. It then hands the call to
 * HandleWriteJournalEntry unless the event only attached a child call to a master call.
 * HandleWriteJournalEntry_Idle reads those CallTag timings back when it builds the journal entry
 * for an ended call. It drops the entry for filtered lines, owner group calls, voicemail or
 * any-device redirections, and very short conference segments. Otherwise it writes the entry,
 * starts the number search and updates recent calls and sync state.
 */
using System;
using System.Collections.Generic;
using CALBEREL.Atlas;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Journal;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.Config;
using CALBEREL.Atlas.User;
using IntTelephony = CALBEREL.Atlas.Telephony.Telephony;

namespace CALBEREL.Atlas.TelephonyJournal
{
    public partial class Telephony : IntTelephony, IATAsyncLowPrioEventCallback, CALBEREL.Atlas.CallCenter.ICCInfoCallbackContract
    {
        #region Methods

        /// <summary>
        /// Builds and writes the journal entry for a call that has ended. Early returns skip both
        /// the write and the final HandleWriteJournalEntry_Other call. The paths that reach the end
        /// call it whether or not an entry was written.
        /// </summary>
        void HandleWriteJournalEntry_Idle(IATTCall a_call, enumCallStates a_nNewState, enumCallStateFlags a_nNewFlags)
        {
            // An outgoing call whose state history never reached ringback, connected or busy was
            // never answered or refused, so no entry is made for it.
            if ((a_nNewFlags & enumCallStateFlags.Outgoing) != 0 && (a_call.StateHistory & (enumCallStates.Ringback | enumCallStates.Connected | enumCallStates.Busy)) == 0)
            {
                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry_Idle", "[{1}] IDLE outgoing call on line {0} ignored",
                                         a_call.Line.Address, System.Threading.Thread.CurrentThread.ManagedThreadId);
                return;
            }

            // The line's virtual line parent is passed as the user's guid. A true result means
            // another of the user's lines holds the same group call, so this line records nothing.
            var bOwnerGroupCall = FindOwnerGroupCalls(a_call.Line.VirtualLine.Parent, a_call);
            var bFiltered = FilterJournalEntry(a_call.Line.VirtualLine);

            EfJournalEntry newJournalEntry = null;
            if (!bOwnerGroupCall && !bFiltered)
            {
                // A null snapshot ends handling without journaling and without the final
                // HandleWriteJournalEntry_Other call.
                var snapshot = GetSnapShotWithNumberFilter(a_call);
                if (snapshot == null)
                    return;

                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry_Idle", "LineAddress: {0}, {1}", snapshot.LineAddress, snapshot);

                // A non-null result from CheckAndSetCtiConference is used as the entry as it
                // stands, and all the redirection and conference filters below are skipped.
                newJournalEntry = CheckAndSetCtiConference(a_call, snapshot);

                if (newJournalEntry == null)
                {
                    if ((snapshot.Flags & enumCallStateFlags.Incoming) != 0)
                    {
                        // Redirected incoming calls are checked against the admin number type. A
                        // redirection to a voicemail number produces no entry.
                        var redir = snapshot.RedirectionParty;
                        var redirNumber = redir != null ? redir.Number : null;

                        if (redirNumber != null && !redirNumber.IsEmpty)
                        {
                            try
                            {
                                var redirectType = m_admin.GetNumberType(redirNumber);
                                if (redirectType == ATTInternalNumberType.VoiceMail)
                                {
                                    Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry_Idle",
                                                             "Filter Entry of line {0} (Redirect to Voicemail of incoming call)",
                                                             a_call.Line.Address);
                                    return;
                                }
                            }
                            catch (Exception exc)
                            {
                                Log.Module.LOG_ERROR(ATLogEventType.Module, "CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry_Idle",
                                                     "Filter VoiceMail Redirection: Failed getting type for number {0}: {1}",
                                                     redirNumber, exc);
                            }
                        }
                    }

                    // This filter applies only to incoming calls that never connected and have a
                    // redirection number. FilterRedirectionAnyDevice covers all such calls;
                    // FilterRedirectionForwardAnyDevice covers only those whose reason includes
                    // Forwarded2.
                    if ((snapshot.Flags & enumCallStateFlags.Incoming) != 0 && (snapshot.StateHistory & enumCallStates.Connected) == 0 &&
                        snapshot.RedirectionParty != null && !ATTCallNumber.IsNullOrEmpty(snapshot.RedirectionParty.Number))
                    {
                        if (ConfigServices.FilterRedirectionAnyDevice || (ConfigServices.FilterRedirectionForwardAnyDevice &&
                            (snapshot.RedirectionParty.Reason & enumCallPartyRedirectReason.Forwarded2) != 0))
                        {
                            Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry_Idle",
                                                     "Filter AnyDevice Redirection: snapshot.RedirectionParty.Reason: {0}, Forwarded2: {1}", snapshot.RedirectionParty.Reason,
                                                     (snapshot.RedirectionParty.Reason & enumCallPartyRedirectReason.Forwarded2) != 0);

                            var redirNumber = snapshot.RedirectionParty.Number;
                            ATTInternalNumberType redirectType;
                            try
                            {
                                redirectType = m_admin.GetNumberType(redirNumber);
                                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry_Idle",
                                                         "Filter AnyDevice Redirection: RedirectionNumberNumber {0} has type {1}", redirNumber, redirectType);
                            }
                            catch (Exception exc)
                            {
                                // Falling back to None on failure means the call is not filtered,
                                // because only Phone causes the return below.
                                redirectType = ATTInternalNumberType.None;
                                Log.Module.LOG_ERROR(ATLogEventType.Module, "CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry_Idle",
                                                     "Filter AnyDevice Redirection: Failed getting type for number {0}: {1}", redirNumber, exc);
                            }
                            if (redirectType == ATTInternalNumberType.Phone)
                            {
                                // filterong out redirections received on any other phone line
                                return;
                            }
                        }
                    }

                    // A fresh entry is filled from the snapshot, so its connected time, finished
                    // time and duration come from the call serial.
                    newJournalEntry = new EfJournalEntry(Guid.NewGuid(), EfComTypeEnum.PhoneCall);
                    newJournalEntry.CallSerial = snapshot;
                    newJournalEntry.SetValuesFromCallSerial(newJournalEntry.CallSerial);

                    if (ConfigServices.SetCtiConference && a_call.Line != null && a_call.Line.CallList != null)
                    {
                        // Each call in the line's list with the same CallID and a CallTag adjusts
                        // the duration. The loop does not stop at the first match.
                        foreach (IATTCall call in a_call.Line.CallList)
                        {
                            if (call.CallID != null && call.Tag != null && a_call.CallID == call.CallID && call.Tag is CallTag)
                            {
                                CallTag callTag = (CallTag)call.Tag;
                                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry_Idle",
                                                         "CTI Conference CallList Member: Line: {0}. CallList count: {1}. entry.CallSerial.TimeSpanConnected: {2} s, callTag.CtiConferenceTimeSpan {3} s. CallID: {4}",
                                                         a_call.Line.Address, a_call.Line.CallList.Count,
                                                         newJournalEntry.CallSerial.TimeSpanConnected, callTag.CtiConferenceTimeSpan, newJournalEntry.CallSerial.CallID);

                                // Without a recorded conference start the duration from the
                                // snapshot is kept.
                                if (callTag.CtiConferenceTimeStarted.HasValue)
                                {
                                    // The counted time starts as the span from connection to
                                    // conference start. For example, a call connected at 10:00:00
                                    // whose conference began at 10:01:00 starts with 60 s.
                                    TimeSpan callTimeSpan = callTag.CtiConferenceTimeStarted.Value - newJournalEntry.CallSerial.TimeConnected;

                                    // When the conference lasted more than 3 s, the time after it
                                    // ended is added. Example: finished at 10:03:20 with a 120 s
                                    // conference gives 200 − 60 − 120 = 20 s, so 80 s in total. A
                                    // conference of 3 s or less leaves only the time before it.
                                    if (callTag.CtiConferenceTimeSpan.TotalSeconds > 3)
                                    {
                                        TimeSpan afterTimeConTimeSpan = newJournalEntry.CallSerial.TimeFinished - callTag.CtiConferenceTimeStarted.Value - callTag.CtiConferenceTimeSpan;
                                        callTimeSpan += afterTimeConTimeSpan;
                                    }
                                    Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry_Idle",
                                                             "CTI Conference: Values for Line: {0}. CallSerialTimeConnected: {1}, CtiConferenceTimeStarted: {2}, CtiConferenceTimeSpan: {3}, CallSerialTimeFinished: {4}",
                                                             a_call.Line.Address, newJournalEntry.CallSerial.TimeConnected, callTag.CtiConferenceTimeStarted, callTag.CtiConferenceTimeSpan, newJournalEntry.CallSerial.TimeFinished);

                                    // A computed share under 3 s means the call existed only as
                                    // part of the conference, so no entry is written for it.
                                    if (callTimeSpan.TotalSeconds < 3)
                                    {
                                        Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry_Idle",
                                                                 "Filter CTI Call which belongs to a CTI Conference. Call timespan is lower than 3s. Line: {0}. CallTimeSpan: {1} s. entry.CallSerial.TimeSpanConnected: {2} s, callTag.CtiConferenceTimeSpan {3} s.",
                                                                 a_call.Line.Address, callTimeSpan.TotalSeconds, newJournalEntry.CallSerial.TimeSpanConnected, callTag.CtiConferenceTimeSpan);
                                        return;
                                    }

                                    // Replaces the connected seconds taken from the snapshot with
                                    // the computed conference-adjusted span.
                                    newJournalEntry.SetSecondsConnected(callTimeSpan, true);
                                    Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry_Idle",
                                                             "CTI Conference: Change CallSerial Timespan. Old Value: {0}, new Value: {1}. Line: {2}. CallSerialTimeConnected: {3}, CtiConferenceTimeStarted: {4}, CtiConferenceTimeSpan: {5}, CallSerialTimeFinished: {6}",
                                                             newJournalEntry.CallSerial.TimeSpanConnected, callTimeSpan, a_call.Line.Address,
                                                             newJournalEntry.CallSerial.TimeConnected, callTag.CtiConferenceTimeStarted, callTag.CtiConferenceTimeSpan, newJournalEntry.CallSerial.TimeFinished);
                                }
                            }
                        }
                    }
                }

                // The query info carries the entry, the user, the snapshot and whether the user's
                // journal is active. Its filter is set before the write and the search that both
                // use it.
                var queryInfo = new QueryInfo(newJournalEntry, a_call.Line.VirtualLine.Parent, snapshot, true, UserJournalIsActivated(a_call.Line.VirtualLine.Parent));
                queryInfo.Filter = JRNCallEntriesFilter.OutgoingCallBackNumberMatch;
                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry_Idle", "[{1}] Requesting entry for call {2} from line {0}, entry.ComState: {3}", a_call.Line.Address, System.Threading.Thread.CurrentThread.ManagedThreadId, a_call.TimeStarted, ((ATComStateEnum)newJournalEntry.ComState));
                // The entry is written in SearchPending mode before StartSearchNumbers is started
                // with the same queryInfo. Recent calls and sync state are then updated from the
                // same entry object.
                WriteJournalEntry(queryInfo, JournalEntryWriteMode.SearchPending);
                StartSearchNumbers(queryInfo);
                UpdateRecentCalls(newJournalEntry);
                UpdateJournalSync(a_call.Line, newJournalEntry);
            }
            else
            {
                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry_Idle",
                                         "[{3}] IDLE call on line {0} ignored: OwnerGroupCall={1}, Filter={2}", a_call.Line.Address, bOwnerGroupCall, bFiltered, System.Threading.Thread.CurrentThread.ManagedThreadId);
            }

            // Reached after both a written entry and a filtered one, always with false as the last
            // argument.
            HandleWriteJournalEntry_Other(a_call, a_nNewState, a_nNewFlags, false);
        }


        /// <summary>
        /// Handles each call state change under a lock on the call object. Popup handling,
        /// conference bookkeeping and the journal write are therefore serialized with other code
        /// that locks the same call. Any exception is logged rather than passed to the event
        /// source.
        /// </summary>
        void EvtOnCallChange(IATTCall a_call, enumCallStates a_nNewState, enumCallStates a_nOldState, enumCallStateFlags a_nNewFlags, enumCallStateFlags a_nOldFlags, enumCallChange a_nCallChange, enumCallNumbers a_nChangedNumbers, enumCallInfo a_nChangedInfos)
        {
            try
            {
                // Read once so that the debug text below is built only when DEBUGHIGH logging is
                // on.
                bool wantLogDebug = Log.Module.IsLogEnabled(ATLogLevel.DEBUGHIGH);
                // The popup runs only when not shutting down, when enabled in config, and when
                // impersonating the line owner succeeded. The finally block reverts the identity
                // even if the popup throws.
                if (!IsShuttingDown && ConfigServices.HandleShowCallerPopup && Services.ImpersonateUser(a_call.Line.VirtualLine.Parent))
                {
                    try
                    {
                        lock (a_call)
                        {
                            HandleShowCallerPopup(a_call, false);
                        }
                    }
                    finally
                    {
                        ATAuthenticationServices.RevertUser();
                    }
                }
                if (!IsShuttingDown)
                {
                    HandleMobilePushNotification(a_call);
                }

                lock (a_call)
                {
                    bool writeJournal = true;
                    // The CTI conference bookkeeping runs only when SetCtiConference is on. The
                    // durations stored here are read later by the idle journal handler.
                    if (ConfigServices.SetCtiConference)
                    {
                        string debugCtiConfText = DateTime.UtcNow.ToString() + " ";

                        // XOR leaves exactly the flags that differ between the old and new state,
                        // so each branch below reacts only to a flag being gained or lost.
                        var flagChange = a_nNewFlags ^ a_nOldFlags;
                        if ((flagChange & enumCallStateFlags.MasterCall) != 0)
                        {
                            // Gaining MasterCall stamps the conference start. Losing it fixes the
                            // span from that start to now.
                            if ((a_nNewFlags & enumCallStateFlags.MasterCall) != 0)
                            {
                                if (wantLogDebug) debugCtiConfText += "Neu: MasterCall ";

                                CallTag callTag = CallTag.Lookup(a_call);
                                callTag.CtiConferenceTimeStarted = DateTime.UtcNow;
                                if (wantLogDebug) debugCtiConfText += "CtiConferenceTimeStarted: " + callTag.CtiConferenceTimeStarted + " ";
                            }
                            else
                            {
                                var callTag = CallTag.Lookup(a_call);
                                if (callTag.CtiConferenceTimeStarted.HasValue)
                                    callTag.CtiConferenceTimeSpan = DateTime.UtcNow - callTag.CtiConferenceTimeStarted.Value;
                                if (wantLogDebug) debugCtiConfText += "Neu: Kein MasterCall CtiConferenceTimeSpan: " + callTag.CtiConferenceTimeSpan + " ";
                            }
                        }

                        if ((flagChange & enumCallStateFlags.ChildCall) != 0)
                        {
                            // Gaining ChildCall adds a record with the current time and this call
                            // to each master call on the line. It also stamps the child's own
                            // start. The journal write for this event is then suppressed.
                            if ((a_nNewFlags & enumCallStateFlags.ChildCall) != 0)
                            {
                                if (wantLogDebug) debugCtiConfText += "Neu: ChildCall ";
                                
                                ATTCallList calls = a_call.Line.Calls(enumSortMode.TimeStarted, true);
                                foreach (IATTCall call in calls)
                                {
                                    if ((call.Flags & enumCallStateFlags.MasterCall) != 0)
                                    {
                                        var callTag = CallTag.Lookup(call);
                                        if (callTag.CtiConferenceCalls == null)
                                        {
                                            callTag.CtiConferenceCalls = new List<CallTag.CtiConferenceStruct>();
                                        }
                                        var confCall = new CallTag.CtiConferenceStruct();
                                        confCall.TimeStarted = DateTime.UtcNow;

                                        CallTag callTagChild = CallTag.Lookup(a_call);
                                        callTagChild.CtiConferenceTimeStarted = DateTime.UtcNow;

                                        confCall.Call = a_call;
                                        callTag.CtiConferenceCalls.Add(confCall);
                                        // Set only when a master call exists on the line; with no
                                        // master, the child event is journaled as usual.
                                        writeJournal = false;
                                    }
                                }
                            }
                            else if ((a_nNewFlags & enumCallStateFlags.ChildCall) == 0)
                            {
                                if (wantLogDebug) debugCtiConfText += "Neu: Kein ChildCall ";

                                // Losing ChildCall closes this call's record in each master call's
                                // list by storing the time elapsed since it was added.
                                ATTCallList calls = a_call.Line.Calls(enumSortMode.TimeStarted, true);
                                foreach (IATTCall call in calls)
                                {
                                    if ((call.Flags & enumCallStateFlags.MasterCall) != 0)
                                    {
                                        CallTag callTag = CallTag.Lookup(call);
                                        if (callTag.CtiConferenceCalls != null)
                                        {
                                            DateTime? foundTimeStarted = null;
                                            CallTag.CtiConferenceStruct foundMasterCall = default(CallTag.CtiConferenceStruct);
                                            foreach (var callTmp in callTag.CtiConferenceCalls)
                                            {
                                                // Matching is by call Guid, and only the first
                                                // record for this call in each master's list is
                                                // taken.
                                                if (callTmp.Call != null && callTmp.Call.Guid == a_call.Guid)
                                                {
                                                    foundTimeStarted = callTmp.TimeStarted;
                                                    foundMasterCall = callTmp;
                                                    break;
                                                }
                                            }
                                            if (foundTimeStarted.HasValue)
                                            {
                                                // The struct is a copy, so it is stored back in
                                                // its place in the list.
                                                int foundIndex = callTag.CtiConferenceCalls.IndexOf(foundMasterCall);
                                                foundMasterCall.TimeSpan = DateTime.UtcNow - foundTimeStarted.Value;
                                                callTag.CtiConferenceCalls[foundIndex] = foundMasterCall;
                                                if (wantLogDebug) debugCtiConfText += "Mastercall TimeSpan (Wechsel Child): " + foundMasterCall.TimeSpan + " ";
                                            }
                                        }
                                    }
                                    // This runs inside the loop over the line's calls, so the
                                    // child span is recomputed once per call on the line.
                                    CallTag callTagChild = CallTag.Lookup(a_call);
                                    if (callTagChild.CtiConferenceTimeStarted.HasValue)
                                        callTagChild.CtiConferenceTimeSpan = DateTime.UtcNow - callTagChild.CtiConferenceTimeStarted.Value;
                                }
                            }
                        }

                        // While the MasterCall flag stays set, every event extends the span to the
                        // current time. The span therefore reaches up to the last event seen
                        // before the flag is dropped.
                        if ((a_nNewFlags & enumCallStateFlags.MasterCall) != 0)
                        {
                            if (wantLogDebug) debugCtiConfText += "(MasterCall in NewFlags)";
                            CallTag callTag = CallTag.Lookup(a_call);
                            if (callTag.CtiConferenceTimeStarted.HasValue)
                                callTag.CtiConferenceTimeSpan = DateTime.UtcNow - callTag.CtiConferenceTimeStarted.Value;

                            if (wantLogDebug) debugCtiConfText += "MasterCall Flag is set Change CtiConferenceTimeSpan: " + callTag.CtiConferenceTimeSpan + " ";
                        }
                        // Same running update for a call that keeps the ChildCall flag.
                        if ((a_nNewFlags & enumCallStateFlags.ChildCall) != 0)
                        {
                            if (wantLogDebug) debugCtiConfText += "(ChildCall in NewFlags)";
                            CallTag callTag = CallTag.Lookup(a_call);
                            if (callTag.CtiConferenceTimeStarted.HasValue)
                                callTag.CtiConferenceTimeSpan = DateTime.UtcNow - callTag.CtiConferenceTimeStarted.Value;
                        }
                        if (wantLogDebug)
                        {
                            // The debug history is keyed by call Guid, with new calls inserted at
                            // the front. Once it holds more than 300000 calls, the last (oldest)
                            // entry is removed before the insert.
                            if (!m_stateChanges.Contains(a_call.Guid))
                            {
                                if (m_stateChanges.Count > 300000)
                                {
                                    m_stateChanges.RemoveAt(m_stateChanges.Count - 1);
                                }
                                List<Tuple<string, string, enumCallStateFlags, enumCallStateFlags, IATTCall>> newValue = new List<Tuple<string, string, enumCallStateFlags, enumCallStateFlags, IATTCall>>();
                                m_stateChanges.Insert(0, a_call.Guid, newValue);
                            }
                            debugCtiConfText += " " + a_call.CallNumber(enumCallNumbers.Partner).DisplayNumber;
                            ((List<Tuple<string, string, enumCallStateFlags, enumCallStateFlags, IATTCall>>)m_stateChanges[a_call.Guid]).Add(new Tuple<string, string, enumCallStateFlags, enumCallStateFlags, IATTCall>(a_call.Line.Address, debugCtiConfText, a_nOldFlags, a_nNewFlags, a_call));
                            string debugCtiStates = String.Empty;
                            debugCtiStates += "--------------" + Environment.NewLine;
                            debugCtiStates += "CallGuid: " + a_call.Guid.ToString() + Environment.NewLine;
                            foreach (Tuple<string, string, enumCallStateFlags, enumCallStateFlags, IATTCall> change in ((List<Tuple<string, string, enumCallStateFlags, enumCallStateFlags, IATTCall>>)m_stateChanges[a_call.Guid]))
                            {
                                debugCtiStates += "CallNumber: " + change.Item1 + " PartnerNumber: " + change.Item2 + " OldFlags: " + change.Item3.ToString() + " NewFlags: " + change.Item4.ToString() + Environment.NewLine;

                            }
                            Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.EvtOnCallChange", "{0}", debugCtiStates);
                        }
                    }
                    // False only after a ChildCall gain with a master call on the line; every
                    // other event goes to the journal handler.
                    if (writeJournal)
                    {
                        HandleWriteJournalEntry(a_call, a_nNewState, a_nNewFlags);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Module.LOG_ERROR(ATLogEventType.Module, "CALBEREL.Atlas.TelephonyJournal.Telephony.EvtOnCallChange", "[{0}] Exception with line {1}: {2}", System.Threading.Thread.CurrentThread.ManagedThreadId, a_call.Line.Address, exc);
            }
            finally
            {
                // Unsubscribes once the call is idle, even after a failure above, so an idle call
                // gets no further events from this handler.
                if (a_call.State == enumCallStates.Idle)
                {
                    a_call.OnCallChange -= EvtOnCallChange;
                }
            }
        }


        /// <summary>
        /// Returns true to exclude a virtual line. Only dynamic lines are excluded, and only when
        /// JournalDynamicLines is off.
        /// </summary>
        bool FilterJournalEntry(IATTVirtualLine a_vline)
        {
            if (a_vline.Type == enumVirtualLineType.DynamicLine && !ConfigServices.JournalDynamicLines)
                return true;
            return false;
        }

        /// <summary>
        /// Reports whether another line of the user holds the same call. Returning true stops the
        /// caller from journaling this line. Failures on a single line are ignored and the scan
        /// moves to the next line. An outer failure is reported through Fail and gives false.
        /// </summary>
        bool FindOwnerGroupCalls(ATGuid a_guidUser, IATTCall a_call)
        {
            try
            {
                var data = a_call.CallData;
                // With a group call key, only lines listed in the call data's GroupCallLines are
                // searched. The call's own line, conference lines and filtered virtual lines are
                // skipped.
                if (data != null && data.GroupCallKey != null)
                {
                    var vlines = m_connection.Query(a_guidUser, enumVirtualLineType.ANY);
                    foreach (IATTVirtualLine vline in vlines)
                    {
                        if (FilterJournalEntry(vline))
                            continue;

                        for (int i = 0; i < vline.Count; ++i)
                        {
                            try
                            {
                                IATTLine line = vline[i];
                                if (line == null || line.IsConfernceLine() || a_call.Line == line)
                                    continue;

                                if (data.GroupCallLines.Contains(line.Guid))
                                {
                                    foreach (var call in line.Calls(enumSortMode.TimeStarted, true))
                                    {
                                        var callData = call.CallData;

                                        // same group call key
                                        if (callData != null && callData.GroupCallKey != null && callData.GroupCallKey == data.GroupCallKey)
                                            return true;

                                        // no group call uses the same call id
                                        if ((callData == null || callData.GroupCallKey == null) && a_call.CallID == call.CallID)
                                            return true;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                else if (ConfigServices.AutoFindOwnerGroupCalls && ((a_call.Flags & enumCallStateFlags.Incoming) != 0) && ((a_call.StateHistory & enumCallStates.Connected) == 0))
                {
                    var vlines = m_connection.Query(a_guidUser, enumVirtualLineType.ANY);
                    foreach (IATTVirtualLine vline in vlines)
                    {
                        if (FilterJournalEntry(vline))
                            continue;

                        for (int i = 0; i < vline.Count; ++i)
                        {
                            try
                            {
                                IATTLine line = vline[i];
                                if (line == null || line.IsConfernceLine() || a_call.Line == line)
                                    continue;


                                foreach (var call in line.Calls(enumSortMode.TimeStarted, true))
                                {
                                    if ((call.Flags & enumCallStateFlags.Incoming) != 0)
                                    {
                                        // Uses the absolute start-time difference. For example,
                                        // starts at 10:00:00.5 and 10:00:02.0 differ by 1.5 s,
                                        // which is within the 2 s window. The partner numbers must
                                        // also be equal.
                                        double timeDiff = call.TimeStarted.Subtract(a_call.TimeStarted).TotalSeconds;
                                        if (timeDiff < 0)
                                            timeDiff = -timeDiff;

                                        if (timeDiff <= 2.0 && call.CallNumber(enumCallNumbers.Partner).Equals(a_call.CallNumber(enumCallNumbers.Partner)))
                                            return true;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Module.Fail("CALBEREL.Atlas.TelephonyJournal.Telephony.FindOwnerGroupCalls", exc);
            }
            return false;
        }

        #endregion
    }
}
