/*
 * Handles telephony events for a journal service: it reopens lines after they close, queues mobile
 * push notifications for FMC calls, shows caller popups on the owner's MXP lines, acts on the
 * buttons pressed in those popups, and writes journal entries for redirected or group calls. State
 * is kept per call in CallTag and per line in LineTag. The popup and its response are tied
 * together by a tag string and a fresh guid stored on the receiving line's LineTag, so a response
 * is only acted on while that guid still matches. Delayed popups and delayed journal writes take
 * an event from TakeNeverSignaledEvent and register a one-shot thread pool wait on it with a
 * timeout. The callback then unregisters that wait, hands the event back, and re-enters the normal
 * handler with its delayed or queued flag set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using CALBEREL.Atlas.CallCenter;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.PushNotifications.Client;
using CALBEREL.Atlas.PushNotifications.Client.Wcf.Contracts;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.Config;
using CALBEREL.Atlas.Telephony.Fmc;
using CALBEREL.Atlas.VDir;
using CALBEREL.Atlas.VDir.Extensions;
using CALBEREL.Atlas.VDir.Mapping;
using IntTelephony = CALBEREL.Atlas.Telephony.Telephony;





/****************************************************************************************/
namespace CALBEREL.Atlas.TelephonyJournal
{
    /****************************************************************************************/
    public partial class Telephony : IntTelephony, IATAsyncLowPrioEventCallback, ICCInfoCallbackContract
    {
        #region Event Handlers

        /************************************************************************************/
        private void EvtOnLineClose(IATTLine a_line, enumTelErrors a_nError, string a_sText, enumServiceChangeReason a_nServiceChangeReason)
        {
            // VirtualLine is read with a null-conditional because a line can close after it has
            // been detached from its virtual line.
            Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.Telephony.EvtOnLineClose", "line closed, name={0}", a_line.VirtualLine?.Name);

            // The line is closed first. It is reopened below only if its virtual line still
            // exists, is initialized and still contains it, so a line that was removed from its
            // virtual line stays closed.
            CloseLine(a_line, true);

            IATTVirtualLine virtualline = a_line.VirtualLine;
            if (virtualline != null && virtualline.IsInitialized)
            {
                try
                {
                    if (virtualline.Contains(a_line))
                    {
                        OpenLine(a_line);
                    }
                }
                catch (Exception e)
                {
                    // A failed reopen is traced and not rethrown, so one bad line cannot break
                    // event dispatch.
                    Log.Module.TRACE(() => string.Format("OpenLine {0} for user {1}/{2} failed: {3}", virtualline.Name, Services.GetUserName(virtualline.Parent), virtualline.Parent, e));
                }
            }
        }

        /************************************************************************************/
        private void HandleMobilePushNotification(IATTCall a_call)
        {
            try
            {
                // A call gets through only on an FMC line whose state has the Connected or Onhold
                // bit set; an empty partner number also stops it below.
                if ((a_call == null) || !a_call.Line.IsFmcLine() || (0 == (a_call.State & (enumCallStates.Connected | enumCallStates.Onhold))))
                    return;

                var number = a_call.CallNumber(enumCallNumbers.Partner);
                if (number.IsEmpty)
                    return;

                // MobilePushNotificationDone is set before the device, feature and server checks.
                // Each call is therefore examined at most once even when a later check returns.
                // For example, a call that goes from Connected to Onhold stops here on the second
                // event.
                var tag = CallTag.Lookup(a_call);
                if (tag.MobilePushNotificationDone)
                    return;
                tag.MobilePushNotificationDone = true;

                // Only a virtual line whose FMC device is of type MOBILE gets a notification.
                if (a_call.Line.VirtualLine.FmcDeviceConfig.GetDevice().Item1 != ATTFmcDeviceTypes.MOBILE)
                    return;

                var fmc = a_call.Line.GetFeatureFmc();
                if (fmc == null)
                    return;

                // If no push server is resolved, nothing is queued.
                var pnServer = ATObjectFactory.Instance.Resolve<IPNManagerServerContract>(false);
                if (pnServer == null)
                    return;

                // The ISDN flag selects ISDN, and any other call counts as ATA. A JabberCall flag
                // then ORs in CPaaS, so an ISDN Jabber call is sent as ISDN | CPaaS.
                PNCallTypes callType;
                if (0 != (a_call.Flags & enumCallStateFlags.Isdn))
                    callType = PNCallTypes.ISDN;
                else
                    callType = PNCallTypes.ATA;

                if (0 != (a_call.Flags & enumCallStateFlags.JabberCall))
                    callType |= PNCallTypes.CPaaS;

                Log.Module.TRACE(() => string.Format("Queuing push-notification for user '{0}' and call {1} with partner-number {2} and type {3}", Services.GetUserName(a_call.Line.VirtualLine.Parent), a_call, number, callType));
                // The notification goes to the virtual line's owner and carries the partner number
                // and the FMC device's partner numbers as a list.
                pnServer.Interface.QueueNotificationCall(a_call.Line.VirtualLine.Parent, number, callType, fmc.DevicePartnerNumbers.ToList(), null, PNMessageTypes.DeviceInCall);
            }
            catch (Exception e)
            {
                // Exceptions are traced and swallowed so that the calling event handler continues.
                Log.Module.TRACE(e);
            }
        }

        /************************************************************************************/
        private void HandleFMCRedirect(IATTLine a_line, enumFeatures a_nChangedFeatures)
        {
            try
            {
                // Only a change of the UserAction feature carries a popup response.
                if (0 == (a_nChangedFeatures & enumFeatures.UserAction))
                    return;

                string data;
                var state = a_line.GetFeatureData(enumFeatures.UserAction, out data);

                // The Tag option is the string written by HandleShowCallerPopup:
                // "popup|guid|callguid" or "pickup|guid|virtuallineguid|lineguid|callguid".
                var tag = ATTCltRoot.GetOptionString(data, "Tag");
                if (string.IsNullOrEmpty(tag))
                    return;

                var parts = tag.Split('|');
                if (parts.Length < 2)
                    return;

                var linetag = LineTag.Lookup(a_line);
                // parts[1] must equal the guid last stored for this line. This drops responses
                // from popups that a newer popup has already replaced.
                if (linetag.CallerPopupGuid != new ATGuid(parts[1]))
                    return;

                // The line's guid is only cleared once the state is Accepted, so other states
                // leave the popup open and still matchable.
                if (state != enumFeatureStates.Accepted)
                    return;

                var btn = ATTCltRoot.GetOptionInt(data, "Btn");

                // The guid is cleared before acting, so a repeated Accepted event for the same
                // popup fails the check above.
                linetag.CallerPopupGuid = ATGuid.EmptyGuid();

                // popup caller contact
                if (parts[0] == "popup")
                {
                    // A "popup" tag needs the call guid in parts[2]; that call is looked up on
                    // this same line.
                    if (parts.Length < 3)
                        return;

                    var call = a_line.Find(new ATGuid(parts[2]));
                    if (call == null)
                        return;

                    var calltag = CallTag.Lookup(call);
                    // The line must still be listed as showing a popup for the call. It is removed
                    // before CloseActiveCallerPopups runs, so it is not part of the set that is
                    // then closed.
                    if (!calltag.ActiveCallerPopups.Contains(a_line))
                        return;
                    calltag.ActiveCallerPopups.Remove(a_line);
                    calltag.CloseActiveCallerPopups();

                    // Btn 1 is the Answer button set when the popup was built, so the call is
                    // picked up on this line. Any other button only closes the popups.
                    if (btn == 1)
                        call.Pickup();
                }
                // pickup caller
                else if (parts[0] == "pickup")
                {
                    // A "pickup" tag is resolved in three steps: the virtual line in parts[2] via
                    // m_connection, the line in parts[3] on it, and the call in parts[4] on that
                    // line.
                    if (parts.Length < 5)
                        return;

                    var owner = m_connection.Find(new ATGuid(parts[2]));
                    if (owner == null)
                        return;
                    var line = owner.Find(new ATGuid(parts[3]));
                    if (line == null)
                        return;

                    var call = line.Find(new ATGuid(parts[4]));
                    if (call == null)
                        return;

                    var calltag = CallTag.Lookup(call);
                    if (!calltag.ActiveCallerPopups.Contains(a_line))
                        return;
                    calltag.ActiveCallerPopups.Remove(a_line);
                    calltag.CloseActiveCallerPopups();

                    // Btn 1 is the Pickup button, so the ringing call is redirected to this line's
                    // address.
                    if (btn == 1)
                    {
                        call.TransferRedirect(new ATTCallNumber(a_line.Address), null);

                        // data is reset so that a fresh option string is built for the
                        // confirmation popup, rather than appending to the response just read.
                        data = null;
                        ATTCltRoot.AddOptionString(ref data, "Header", FormatCallerPopupHeader(ResX.Ids_PopupPickupHeader2, a_line));
                        ATTCltRoot.AddOptionString(ref data, "Text", ResX.Ids_PopupPickupText2);
                        ATTCltRoot.AddOptionString(ref data, "Btn1", ResX.Ids_PopupClose);
                        ATTCltRoot.AddOptionInt(ref data, "AutoClose", 3);
                        a_line.SetFeatureData(enumFeatures.UserAction, enumFeatureStates.On, data);
                    }
                }
            }
            catch
            {
            }
        }

        /************************************************************************************/
        private void HandleDelayedShowCallerPopup(Object a_state, bool timedOut)
        {
            // The authentication call context is cleared on this thread pool thread before any
            // user is impersonated.
            AuthenticationCallContext.DeleteContext();
            try
            {
                // Only the timeout path shows the popup; a signaled wake returns at once.
                if (!timedOut)
                    return;

                // The state array is { wait handle, call, event }, as built in
                // HandleShowCallerPopup.
                var state = (Object[])a_state;

                try
                {
                    var wait = (RegisteredWaitHandle)state[0];
                    var e = (ManualResetEvent)state[2];
                    // The one-shot wait is unregistered and the event is handed back. A failure
                    // here is ignored so that the popup is still shown.
                    wait.Unregister(e);
                    ReturnNeverSignaledEvent(e);
                }
                catch
                {
                }

                var call = (IATTCall)state[1];
                // The popup is built as the owner of the call's virtual line. If impersonation
                // fails, nothing is shown; RevertUser runs in the finally block.
                if (Services.ImpersonateUser(call.Line.VirtualLine.Parent))
                {
                    try
                    {
                        // Locking the call serializes this with other code that locks the same
                        // call object, such as the delayed journal callback.
                        lock (call)
                        {
                            // a_delayed is true, so the delay branch does not queue the same line
                            // a second time.
                            HandleShowCallerPopup(call, true);
                        }
                    }
                    finally
                    {
                        ATAuthenticationServices.RevertUser();
                    }
                }
            }
            catch
            {
            }
        }
        /************************************************************************************/
        private int FindMXPCnoType(ATTCallNumber a_cno, VDRecord a_result)
        {
            try
            {
                // A result of 0 means no type; it is also returned on null input, when no column
                // matches, or on any exception such as a missing column.
                if ((a_cno == null) || (a_result == null))
                    return 0;

                // NOTE:it is luckily unlikely that a number is part of more than one columns
                for (int i = 0; i < m_cnoColumns.Length; i++)
                {
                    // m_cnoColumns and m_cnoTypes are parallel arrays. The first column whose
                    // first value matches the number decides the type; a match in column 2, for
                    // example, returns m_cnoTypes[2].
                    var columnValue = a_result[m_cnoColumns[i]].GetFirstStringValue();
                    if (a_cno.Compare(columnValue, false, null))
                        return m_cnoTypes[i];
                }
            }
            catch
            {
            }

            return 0;
        }

        /************************************************************************************/
        private void HandleShowCallerPopup(IATTCall a_call, bool a_delayed)
        {
            try
            {
                var tag = CallTag.Lookup(a_call);

                // Once the call leaves Alerting (answered, ended or otherwise), its open popups
                // are closed and nothing new is shown.
                if (a_call.State != enumCallStates.Alerting)
                {
                    tag.CloseActiveCallerPopups();
                    return;
                }
                // ShowCallerPopupDone is only set when there is nothing left to show for this
                // call.
                if (tag.ShowCallerPopupDone)
                    return;

                if (!ConfigServices.HandleShowCallerPopup)
                {
                    tag.ShowCallerPopupDone = true;
                    return;
                }

                var partner = a_call.CallParty(enumCallNumbers.Partner);

                List<IATTLine> lines = new List<IATTLine>();
                // If the owner has no matching MXP lines, the call is marked done.
                if (0 == FindOwnerMXPLines(a_call.Line.VirtualLine.Parent, lines, true, true, enumFeatures.UserAction))
                {
                    tag.ShowCallerPopupDone = true;
                    return;
                }

                // Lines that were already handled for this call are removed. Intersect is
                // materialized first because lines is changed inside the loop.
                foreach (var line in tag.HandledCallerPopups.Intersect(lines).ToArray())
                {
                    lines.Remove(line);
                }
                if (lines.Count == 0)
                {
                    tag.ShowCallerPopupDone = true;
                    return;
                }

                // text is the caller's display name and header holds the secondary lines. question
                // is the contact section sent as "Ctc". ok becomes false when no contact or name
                // is known, which suppresses the popup on the called line.
                string text = null;
                string header = null;
                string question = null;
                var ok = true;

                try
                {
                    var search = new VDQueryCallNumber(partner.Number, false, a_call.Line.VirtualLine.Parent, VDConfigSchema.GetAllDefaultVoiceNumberColumns(), s_queryCallNumberReturnFields);

                    List<VDRecord> result;
                    // The directory is only queried for a non-empty partner number, and a return
                    // value of 0 means the query succeeded.
                    if (!partner.Number.IsEmpty && VDServices.QueryCallNumber(search, out result) == 0)
                    {
                        VDRecord record;
                        text = FormatAddressbookHitEx(result, out record, false);

                        var company = record["company"].GetFirstStringValue();
                        var department = record["department"].GetFirstStringValue();

                        // The header lists company and department, each only when non-empty and
                        // each on its own line, then the formatted number. Company "X" without a
                        // department gives "X\n" followed by the number.
                        header = "";
                        if (!string.IsNullOrEmpty(company))
                        {
                            header += company + "\n";
                        }
                        if (!string.IsNullOrEmpty(department))
                        {
                            header += department + "\n";
                        }

                        header += partner.Number.GetCallNumber(ATTLocalize.DefaultCallNumberFormat);

                        ATTCltRoot.AddOptionString(ref question, "LN", record["sn"].GetFirstStringValue());
                        ATTCltRoot.AddOptionString(ref question, "FN", record["givenName"].GetFirstStringValue());
                        ATTCltRoot.AddOptionString(ref question, "DN", text);
                        ATTCltRoot.AddOptionString(ref question, "ID", record["entryID"].GetFirstStringValue());

                        // If the record has no title, its salutation is used instead.
                        var title = record["title"].GetFirstStringValue();
                        if (string.IsNullOrEmpty(title))
                        {
                            title = record["salutation"].GetFirstStringValue();
                        }

                        ATTCltRoot.AddOptionString(ref question, "Title", title);
                        ATTCltRoot.AddOptionString(ref question, "Com", record["company"].GetFirstStringValue());
                        ATTCltRoot.AddOptionString(ref question, "Dep", record["department"].GetFirstStringValue());

                        ATTCltRoot.AddOptionString(ref question, "CN0", partner.Number.GetCallNumber(ATTLocalize.DefaultCallNumberFormat));

                        // CNT0 is only added when the number matched one of the typed columns.
                        var cnot = FindMXPCnoType(partner.Number, record);
                        if (cnot > 0)
                        {
                            ATTCltRoot.AddOptionInt(ref question, "CNT0", cnot);
                        }
                    }
                }
                catch
                {
                }

                // An empty text here can mean three things: the directory had no hit, the query
                // failed, or the number was empty.
                if (string.IsNullOrEmpty(text))
                {
                    // No contact and no number given
                    if (partner.Number.IsEmpty)
                    {
                        text = ResX.Ids_PopupNoNumber;
                        header = ResX.Ids_PopupNoContactText;
                        ok = false;
                    }
                    // No contact or name but number
                    else if (string.IsNullOrEmpty(partner.Name))
                    {
                        text = partner.Number.GetCallNumber(ATTLocalize.DefaultCallNumberFormat);
                        header = ResX.Ids_PopupNoContactText;
                        ok = false;
                    }
                    // No contact but name
                    else
                    {
                        // With only a name known, ok stays true and question is rebuilt from
                        // scratch, holding just the name and the number.
                        text = partner.Name;
                        header = partner.Number.GetCallNumber(ATTLocalize.DefaultCallNumberFormat);
                        question = null;
                        ATTCltRoot.AddOptionString(ref question, "LN", text);
                        ATTCltRoot.AddOptionString(ref question, "DN", text);
                        ATTCltRoot.AddOptionString(ref question, "CN0", partner.Number.GetCallNumber(ATTLocalize.DefaultCallNumberFormat));
                    }
                }

                foreach (var line in lines)
                {
                    string data = null;
                    // Each line gets a new guid. It is stored on the line's LineTag below and is
                    // later matched against parts[1] by HandleFMCRedirect.
                    var guid = ATGuid.NewGuid();
                    TimeSpan delay;
                    var popupMode = GetPopupMode(line, out delay);

                    // The line is marked handled before its filters run, so a line that the
                    // filters reject is not reconsidered on later events for this call.
                    tag.HandledCallerPopups.Add(line);

                    // show ui
                    if (line.Guid == a_call.Line.Guid)
                    {
                        // The called line gets an Answer popup when its mode has ToUser and a
                        // contact or name is known. If ToUserWithNameOnly is set, the partner name
                        // must also be empty. Here the Header option carries text and the Text
                        // option carries header.
                        if ((0 != (popupMode & ATTMXPPopupMode.ToUser)) && ok && ((0 == (popupMode & ATTMXPPopupMode.ToUserWithNameOnly)) || string.IsNullOrEmpty(partner.Name)))
                        {
                            ATTCltRoot.AddOptionString(ref data, "Header", FormatCallerPopupHeader(text, line));
                            ATTCltRoot.AddOptionString(ref data, "Text", header);
                            ATTCltRoot.AddOptionString(ref data, "Btn1", ResX.Ids_PopupAnswer);
                            ATTCltRoot.AddOptionString(ref data, "Btn2", ResX.Ids_PopupClose);
                            ATTCltRoot.AddOptionInt(ref data, "AutoClose", 1);

                            var tagdata = string.Format("popup|{0}|{1}", guid, a_call.Guid);
                            ATTCltRoot.AddOptionString(ref data, "Tag", tagdata);

                            ATTCltRoot.AddOptionSection(ref data, "Ctc", question);
                        }
                    }
                    else
                    {
                        // Other lines of the owner only get a pickup popup when the call allows
                        // redirect.
                        if (0 != (a_call.TransferModes & enumTransferModes.Redirect))
                        {
                            if ((0 != (popupMode & ATTMXPPopupMode.ToOthers)) && ((0 == (popupMode & ATTMXPPopupMode.ToOthersOnlyKnownCaller)) || ok))
                            {
                                // An internal partner number needs the ToOthersOnlyInternal bit,
                                // and an external or empty one needs ToOthersOnlyExternal. For
                                // example, a mode of ToOthers | ToOthersOnlyExternal skips
                                // internal callers.
                                if (!partner.Number.IsEmpty && !partner.Number.IsExternal)
                                {
                                    if (0 == (popupMode & ATTMXPPopupMode.ToOthersOnlyInternal))
                                        continue;
                                }
                                else
                                {
                                    if (0 == (popupMode & ATTMXPPopupMode.ToOthersOnlyExternal))
                                        continue;
                                }

                                // On the first pass, a line with a nonzero delay is taken out of
                                // the handled set and scheduled instead.
                                // HandleDelayedShowCallerPopup then re-enters with a_delayed true
                                // after delay milliseconds. Nothing is scheduled during shutdown.
                                if (!a_delayed && delay != TimeSpan.Zero && !IsShuttingDown)
                                {
                                    tag.HandledCallerPopups.Remove(line);
                                    var e = TakeNeverSignaledEvent();
                                    var state = new Object[] { null, a_call, e };
                                    // state[0] can only be filled once registration has returned
                                    // the handle, which the callback needs to unregister.
                                    state[0] = ThreadPool.UnsafeRegisterWaitForSingleObject(e, HandleDelayedShowCallerPopup, state, Convert.ToInt32(delay.TotalMilliseconds), true);

                                    continue; // handle late
                                }

                                ATTCltRoot.AddOptionString(ref data, "Header", FormatCallerPopupHeader(ResX.Ids_PopupPickupHeader1, line));
                                // The pickup text joins the name and the header lines with a
                                // newline, for example "name\nnumber" when only a name is known.
                                var pickupText = text;
                                if (!string.IsNullOrEmpty(header))
                                    pickupText += "\n" + header;
                                ATTCltRoot.AddOptionString(ref data, "Text", pickupText);
                                ATTCltRoot.AddOptionString(ref data, "Btn1", ResX.Ids_PopupPickup);
                                ATTCltRoot.AddOptionString(ref data, "Btn2", ResX.Ids_PopupClose);
                                ATTCltRoot.AddOptionInt(ref data, "Sound", 256);
                                ATTCltRoot.AddOptionInt(ref data, "SoundDuration", 30);
                                ATTCltRoot.AddOptionInt(ref data, "AutoClose", 3);

                                // The pickup tag carries the virtual line, line and call guids, so
                                // the pressing line can find a call that sits on a different line.
                                var tagdata = string.Format("pickup|{0}|{1}|{2}|{3}", guid, a_call.Line.VirtualLine.Guid, a_call.Line.Guid, a_call.Guid);
                                ATTCltRoot.AddOptionString(ref data, "Tag", tagdata);

                                ATTCltRoot.AddOptionSection(ref data, "Ctc", question);
                            }
                        }
                    }

                    // data is null when the line's filters produced no popup. Otherwise the line
                    // is recorded as showing one, its guid is stored, and the popup is sent.
                    if (data != null)
                    {
                        tag.ActiveCallerPopups.Add(line);

                        var lt = LineTag.Lookup(line);
                        lt.CallerPopupGuid = guid;

                        line.SetFeatureData(enumFeatures.UserAction, enumFeatureStates.On, data);
                    }
                }
            }
            catch
            {
            }
        }

        /*************************************************************************************/
        private string FormatCallerPopupHeader(string a_text, IATTLine a_line)
        {
            try
            {
                string data;
                a_line.GetFeatureData(enumFeatures.SrvInfo, out data);
                // If bit 1 of ServiceFlags in the line's SrvInfo data is set, the text is wrapped
                // in big bold markup. If it is clear or reading fails, the plain text is returned.
                var flags = ATTCltRoot.GetOptionInt(data, "ServiceFlags");
                if (0 != (flags & 1))
                {
                    return "<big><b>" + a_text + "</b></big>";
                }
            }
            catch
            {
            }
            return a_text;
        }

        /************************************************************************************/
        public TimeSpan CurrentEventDelay
        {
            get
            {
                // m_eventDelay is read under the lock on m_cseventDelay, so callers on any thread
                // see a consistent value.
                lock (m_cseventDelay)
                {
                    return m_eventDelay;
                }
            }
        }

        /************************************************************************************/
        private void HandleWriteJournalEntry(IATTCall a_call, enumCallStates a_nNewState, enumCallStateFlags a_nNewFlags)
        {

            // Journal entries are only considered while the server state is Started; in any other
            // state they are only logged.
            if (m_serverState == ATServerState.Started)
            {
                var callDataExtension = a_call.CallData;
                // Calls marked as predictive make calls never get a journal entry.
                if (callDataExtension != null && callDataExtension.IsPredictiveMakeCall)
                {
                    Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry", "[{0}] filtered journalentry for predictive call", Thread.CurrentThread.ManagedThreadId);
                    return;
                }

                // Handle entry on Idle
                if (a_nNewState == enumCallStates.Idle)
                {
                    // Idle goes to the idle handler. Alerting goes to the other-journals handler
                    // with a_queued false. Every other state is ignored here.
                    HandleWriteJournalEntry_Idle(a_call, a_nNewState, a_nNewFlags);
                    return;
                }

                // Handle redirect only on OnDelivered
                if (a_nNewState == enumCallStates.Alerting)
                {
                    HandleWriteJournalEntry_Other(a_call, a_nNewState, a_nNewFlags, false);
                    return;
                }
            }
            else
            {
                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry", "Server not in State 'Started', Journal entry will not be considered. Server state: {0} ", m_serverState);
            }

        }

        /************************************************************************************/
        private void HandleDelayedWriteJournalEntry_Other(Object a_state, bool timedOut)
        {
            // The authentication call context is cleared on this thread pool thread first.
            AuthenticationCallContext.DeleteContext();

            try
            {
                var state = (Object[])a_state;

                try
                {
                    // The state array is { wait handle, call, event }. Unregister failures are
                    // ignored so that the journal write still runs.
                    var wait = (RegisteredWaitHandle)state[0];
                    var e = (ManualResetEvent)state[2];
                    wait.Unregister(e);
                    ReturnNeverSignaledEvent(e);
                }
                catch
                {
                }

                if (IsShuttingDown)
                    return;

                var call = (IATTCall)state[1];
                lock (call)
                {
                    // The call's current state and flags are passed, not those from the time it
                    // was queued, and a_queued is true so the call is not queued again.
                    HandleWriteJournalEntry_Other(call, call.State, call.Flags, true);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed so that the thread pool callback never
                // throws.
                Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.HandleDelayedWriteJournalEntry_Other", "[{0}] Exception: {1}", Thread.CurrentThread.ManagedThreadId, e);
            }
        }

        /************************************************************************************/
        private void HandleWriteJournalEntry_Other(IATTCall a_call, enumCallStates a_nNewState, enumCallStateFlags a_nNewFlags, bool a_queued)
        {
            var tag = CallTag.Lookup(a_call);

            // bIdle comes from the call's current state, not from a_nNewState.
            var bIdle = a_call.State == enumCallStates.Idle;

            if (!bIdle)
            {
                // For a call that is not idle, nothing happens if updates are deferred to idle by
                // configuration or the service is shutting down.
                if (ConfigServices.UpdateOtherJournalsOnIdle || IsShuttingDown)
                    return;

                if (!a_queued)
                {
                    var e = TakeNeverSignaledEvent();
                    var state = new Object[] { null, a_call, e };
                    // The first pass only schedules a wait of DelayUpdateOnConnected milliseconds
                    // and returns. The real work runs when HandleDelayedWriteJournalEntry_Other
                    // calls back with a_queued true.
                    state[0] = ThreadPool.UnsafeRegisterWaitForSingleObject(e, HandleDelayedWriteJournalEntry_Other, state, ConfigServices.DelayUpdateOnConnected, true);

                    Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry_Other", "[{1}] Queued entry for call {2} from line {0}, IDLE={3}, UpdateOtherJournalsDone={4}", a_call.Line.Address, Thread.CurrentThread.ManagedThreadId, a_call.TimeStarted, bIdle, tag.UpdateOtherJournalsDone);

                    return;
                }
            }

            Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.HandleWriteJournalEntry_Other", "[{1}] Requesting entry for call {2} from line {0}, IDLE={3}, UpdateOtherJournalsDone={4}", a_call.Line.Address, Thread.CurrentThread.ManagedThreadId, a_call.TimeStarted, bIdle, tag.UpdateOtherJournalsDone);

            if (!tag.UpdateOtherJournalsDone)
            {
                // The flag is set before the entries are gathered, so the other journals get their
                // entries at most once per call.
                tag.UpdateOtherJournalsDone = true;

                var calls = new ArrayList();

                // Group calls are only looked up when no redirection entries were found.
                if (FindRedirectionEntries(a_call, calls) == 0)
                {
                    FindGroupCalls(a_call, calls);
                }

                for (int i = 0; i < calls.Count; i++)
                {
                    var entry = (QueryInfo)calls[i];

                    // Each gathered entry is written in SearchPending mode and then gets a number
                    // search. If the call is still active, the entry is kept on the tag so it can
                    // be updated once the call is idle.
                    WriteJournalEntry(entry, Telephony.JournalEntryWriteMode.SearchPending); // write for all
                    StartSearchNumbers(entry);

                    if (!bIdle)
                    {
                        tag.AddUpdateIdleCall(entry);
                    }
                }
            }
            else
            {
                // On a later pass that sees the call Idle, each kept entry that has a record gets
                // the final connected time and is written again.
                if (bIdle && tag.UpdateIdleCalls != null)
                {
                    foreach (QueryInfo entry in tag.UpdateIdleCalls)
                    {
                        if (entry.Entry != null)
                        {
                            var record = entry.Entry;
                            // The FirstOnhold bit from the call's state history is passed along
                            // with the connected time.
                            record.SetSecondsConnected(a_call.TimeSpanConnected, 0 != (a_call.StateHistory & enumCallStateFlags.FirstOnhold));
                            record.CallSerial.TimeSpanConnected = a_call.TimeSpanConnected;
                            WriteJournalEntry(entry);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
