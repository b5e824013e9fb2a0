/*
 * Writes conference call history and keeps telephony lines open as the connection and its virtual
 * lines change. When a member's entry is generated, it builds one parent journal entry for that
 * member. It then adds one child entry for every other current or departed participant, filling in
 * partner contact data from user records, directory lookups and stored conference data, and stores
 * the tree in a single insert. Connection, virtual-line and line events mostly post open, add or
 * remove jobs to the shared job queue. When called off the job thread, each public Job_ method
 * re-posts itself and returns; it does the real work only when it runs on the job thread.
 */
using System;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Security.Principal;
using System.Threading;
using System.Collections.Generic;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Config;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Query;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.MessageStore;
using CALBEREL.Atlas.Journal;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.Conference;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Conference;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.CallCenter;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.VDir;
using System.Linq;
using System.Collections.Concurrent;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.VDir.Mapping;
using IntTelephony = CALBEREL.Atlas.Telephony.Telephony;


namespace CALBEREL.Atlas.TelephonyJournal
{
    /// <summary>
    /// Class that provides methods and properties to access the XPhone Telephony
    /// functionality.
    /// </summary>
    public partial class Telephony : IntTelephony,
                             IATAsyncLowPrioEventCallback,
                             CallCenter.ICCInfoCallbackContract
    {
        /// <summary>
        /// Generates a journal entry of a conference in HTML format
        /// </summary>
        private void GenerateConferenceJournalEntry(ATTConferenceMember a_member)
        {
            
            // only xphone users
            if (!a_member.IsXPhoneUserGuid || !a_member.UserId.HasValue)
                return;

            // Members whose user id fails IsNormalUser return here, before any entry is built and
            // before the conference service or directory is queried.
            if (!Services.IsNormalUser(a_member.UserId.Value))
                return;

            // room initiator
            ATGuid journalGuid = a_member.Guid.Guid;
            // The parent entry takes the member's own guid as its journal guid, while each child
            // entry gets its guid from the room tag further down.
            var jeConference = new EfJournalEntry(journalGuid, EfComTypeEnum.Conference)
            {
                TimeStarted = a_member.Room.TimeStarted
            };
            // Duration is set only for an idle member whose room finish time is not earlier than
            // its start time; otherwise it stays unset. Example: a room that started at 10:00:00
            // and finished at 10:12:30 gives 750 seconds.
            if (a_member.IsIdle && a_member.Room.TimeFinished >= a_member.Room.TimeStarted)
            {
                // The cast drops the fraction, so a span of 750.9 seconds is stored as 750.
                jeConference.Duration = (int)(a_member.Room.TimeFinished - a_member.Room.TimeStarted).TotalSeconds;
            }
            // The lost-call flag is read from the StateHistory bitmask, so a call lost at any
            // earlier point counts, not only one lost in the current state.
            jeConference.SetSecondsConnected(a_member.ParticipationPeriod, (a_member.StateHistory & ATTConferenceMemberStates.Call_Lost) != 0);

            // The answered or not-answered state depends only on whether SetSecondsConnected left
            // SecondsConnected with a value.
            if (jeConference.SecondsConnected.HasValue)
            {
                jeConference.ComState = (int)EfJournaleComStateEnum.OutgoingCallAnswered;
            }
            else
            {
                jeConference.ComState = (int)EfJournaleComStateEnum.OutgoingCallNotAnswered;
            }
            // Both the parent and every child belong to the same user proxy: the member the entry
            // is generated for.
            jeConference.FkUserProxyGuid = a_member.UserId.Value.Guid;

            // Without a caller number the owner's UserComId stays unset; the same test guards the
            // children's UserComId below.
            if (a_member.CallerFromNumber != null)
            {
                jeConference.UserComId = ATTCallNumber.ToUri(a_member.CallerFromNumber, true, true).ToString();
            }

            // The entry is stored as already read and not new.
            jeConference.IsNew = false;
            jeConference.IsRead = true;
            jeConference.Subject = a_member.Room.Subject;
            // An empty room database guid leaves ConferenceDbGuid unset rather than storing the
            // empty value.
            if (!a_member.Room.DBGuid.IsEmptyGuid)
                jeConference.ConferenceDbGuid = a_member.Room.DBGuid.Guid;

            jeConference.IncomingCall = false;
            jeConference.MemberRoles = EvaluateRoles(a_member);
            // The room tag holds the members who already left the room and hands out the child
            // journal guids; merging its deleted members into a HashSet collapses any member that
            // appears in both lists into one child.
            var tag = ConferenceRoomTag.Lookup(a_member.Room);
            var members = new HashSet<ATTConferenceMember>(a_member.Room.Members);
            tag.DeletedMembers.ForEach(m => members.Add(m));
            // The stored conference, with its members, is waited for at most AsyncTimeout. On
            // timeout or a null result, dbMembers stays null, and every step below that reads
            // dbMember is skipped.
            var conferenceTask = Services.ConferenceService.TryGetConferenceAsync(a_member.Room.DBGuid, false, fillDnReference: true);
            List<ATTSetupConferenceMember> dbMembers = null;
            if (conferenceTask.Wait(AsyncTimeout))
                dbMembers = conferenceTask.Result?.Item2;
            // Each participant except the owner produces exactly one child entry; the owner's own
            // record is skipped by comparing member guids.
            foreach (var conferenceMember in members)
            {
                // preventing that it generates journal entry for the same person
                if (conferenceMember.Guid == a_member.Guid)
                    continue;

                // The stored member is matched by DBGuid; it is null when there is no match or
                // when no stored data arrived.
                ATTSetupConferenceMember dbMember = dbMembers?.FirstOrDefault(m => m.DBGuid == conferenceMember.DBGuid);
                // all roominitiator and all participants independent if they are xxphone user or not
                var memberGuid = tag.GetOrCreateMemberJournalGuid(a_member, conferenceMember);

                // generates a conference entry for each room participant

                var j = new EfJournalEntry(memberGuid, EfComTypeEnum.Conference);

                // Child timing comes from the partner's own start time and participation period,
                // so each child shows that partner's time in the room rather than the room's.
                j.TimeStarted = conferenceMember.TimeStarted;
                j.SetSecondsConnected(conferenceMember.ParticipationPeriod, (conferenceMember.StateHistory & ATTConferenceMemberStates.Call_Lost) != 0);
                // The child keeps the owner's number as UserComId and puts the partner's number
                // into PartnerCallNumber and PartnerComId.
                j.FkUserProxyGuid = a_member.UserId.Value.Guid;
                if (a_member.CallerFromNumber != null)
                    j.UserComId = ATTCallNumber.ToUri(a_member.CallerFromNumber, true, true).ToString();
                if (conferenceMember.CallerFromNumber != null)
                {
                    j.PartnerCallNumber = conferenceMember.CallerFromNumber;
                    j.PartnerComId = ATTCallNumber.ToUri(conferenceMember.CallerFromNumber, true, true).ToString();
                }
                // Every child is marked IncomingCallAnswered whether or not the partner connected,
                // while IncomingCall stays false.
                j.ComState = (int)EfJournaleComStateEnum.IncomingCallAnswered;
                j.IncomingCall = false;
                // member roles
                j.MemberRoles = EvaluateRoles(conferenceMember);

                //Partner identification

                //If the call partner is a xxphone user
                if (conferenceMember.UserId.HasValue && Services.IsNormalUser(conferenceMember.UserId.Value))
                {
                    // search the contact of type xxphone user in contacts database
                    j.FkPartnerUserContact = conferenceMember.UserId.Value.Guid;
                    // A normal-user partner is linked by user guid alone; no journal contact is
                    // created or changed for them.
                    j.PartnerContactDbSource = (int)JournalContactSourceEnum.XPhoneUserContact;
                    j.PartnerOrigin = (int)EfJournalEntryPartnerOriginEnum.PluginDB;
                }
                else
                {
                    //If the call partner is not a xxphone user
                    Tuple<bool, EfJournalContact> result = Tuple.Create(false, (EfJournalContact)null);
                    // Set once an XMPP address has been written to a found contact from the user
                    // object, so that the member's own XMPP address does not overwrite it further
                    // down.
                    var updateSipAddressFlag = false;
                    // Try to locate contact or create new one from VDir/LDAP query
                    if (!string.IsNullOrWhiteSpace(conferenceMember.DnReference))
                    {
                        // The directory lookup returns a pair: Item1 says whether a contact was
                        // found, and Item2 is the contact that the steps below may enrich.
                        List<VDRecord> lstRecords = QueryVDir(conferenceMember.DnReference);
                        result = Journal.SetVDirResult.SetJournalEntryByVDirResult(lstRecords, j);
                    }
                    // A blank stored display name becomes null, so the ?? fallbacks below use the
                    // user name or member name instead.
                    string dbDisplayName = dbMember?.DisplayName;
                    if (string.IsNullOrWhiteSpace(dbDisplayName))
                        dbDisplayName = null;

                    // A partner with a user id that failed IsNormalUser still has its user object
                    // consulted here.
                    if (conferenceMember.UserId != null)
                    {
                        //If no contact from VdirQueery fill values using data from user object
                        ATUserSerial partnerSerial = Services.GetUser(conferenceMember.UserId.Value, ATUserIncludeFlag.BaseRights);
                        if (partnerSerial != null)
                        {
                            // With no directory contact, a new contact is built from the user
                            // object. Its display name comes from the stored name first, then from
                            // the first name, last name and object name.
                            if (!result.Item1)
                            {
                                // Creat new contact from user object if no contact found by querying VDir
                                var contact = new EfJournalContact(Guid.NewGuid());
                                result = Tuple.Create(true, contact);
                                contact.FirstName = partnerSerial.FirstName;
                                contact.Name = partnerSerial.LastName;
                                contact.DisplayName = dbDisplayName ?? Journal.SetVDirResult.GetDisplayName(partnerSerial.FirstName,
                                                                                                      partnerSerial.LastName,
                                                                                                      partnerSerial.ObjectName);
                                contact.FkUserProxyGuid = j.FkUserProxyGuid;

                                contact.XmppAddress = partnerSerial.XmppAddress;
                                contact.EMail1 = partnerSerial.Email;
                                // The contact is attached to the child, and the child's foreign
                                // key points at it, so both are stored with the parent insert.
                                j.AddJournalContact(contact);
                                j.FkPartnerJournalContact = contact.ObjectGuid;
                                j.PartnerContactDbSource = (int) JournalContactSourceEnum.ContactDB;
                            }
                            else if (result.Item2 != null)
                            {
                                // A directory contact keeps its own data, but it takes the XMPP
                                // address from the user object.
                                result.Item2.XmppAddress = partnerSerial.XmppAddress;
                                updateSipAddressFlag = true;
                            }
                        }
                    }
                    // This runs only when neither the directory nor the user object produced a
                    // contact. If the member name is also blank, the child keeps no partner
                    // contact at all.
                    if (!result.Item1 && !string.IsNullOrWhiteSpace(conferenceMember.Name))
                    {
                        // Quickfix for FK error if conference participant is not a xPhone user and is not stored in VDir
                        // This occures if participant calls own PBX number / pilotnumber which is not assigned to an existing user
                        var contact = new EfJournalContact(Guid.NewGuid());
                        result = Tuple.Create(true, contact);
                        contact.DisplayName = dbDisplayName ?? conferenceMember.Name;
                        contact.FkUserProxyGuid = j.FkUserProxyGuid;
                        if (conferenceMember.UserXmpp.IsUriValidAndNotEmpty(ATUri.UriKind.XmppUri))
                            contact.XmppAddress = conferenceMember.UserXmpp.Value;

                        j.AddJournalContact(contact);
                        j.FkPartnerJournalContact = contact.ObjectGuid;
                        j.PartnerContactDbSource = (int)JournalContactSourceEnum.ContactDB;
                    }
                    else if (!updateSipAddressFlag && result.Item2 != null && conferenceMember.UserXmpp.IsUriValidAndNotEmpty(ATUri.UriKind.XmppUri))
                    {
                        // Reached only when a contact exists, no user-object XMPP address was
                        // written, and the member's XMPP URI is valid and not empty.
                        result.Item2.XmppAddress = conferenceMember.UserXmpp.Value;
                        updateSipAddressFlag = true;
                    }
                    // Every partner that is not a normal user gets LDAP as origin, even when no
                    // directory lookup ran or the contact came from the member name.
                    j.PartnerOrigin = (int)EfJournalEntryPartnerOriginEnum.LDAP;
                    // Stored conference data enriches any contact found or created above; without
                    // a stored match or a contact, this block is skipped.
                    if (dbMember != null && result.Item2 != null)
                    {
                        if (!String.IsNullOrEmpty(dbMember.XpXmppAddress))
                        {
                            // The stored XMPP address becomes the SIP address only when
                            // IsXPhoneUserConstXmpp rejects it.
                            if (!ATUserCltServices.IsXPhoneUserConstXmpp(dbMember.XpXmppAddress))
                            {
                                result.Item2.SipAddress = dbMember.XpXmppAddress;
                            }
                        }
                        // Stored e-mail addresses are used only when the contact has no first
                        // e-mail. They fill the three slots in order, each guarded by the count;
                        // with two stored addresses, EMail1 and EMail2 are filled and EMail3 is
                        // left unchanged.
                        if (String.IsNullOrEmpty(result.Item2.EMail1))
                        {
                            if (dbMember.EmailAddresses?.Count > 0)
                                result.Item2.EMail1 = dbMember.EmailAddresses[0]?.Value;
                            if (dbMember.EmailAddresses?.Count > 1)
                                result.Item2.EMail2 = dbMember.EmailAddresses[1]?.Value;
                            if (dbMember.EmailAddresses?.Count > 2)
                                result.Item2.EMail3 = dbMember.EmailAddresses[2]?.Value;
                        }
                    }
                }
                // The child list is created lazily, so a room with no other participants leaves it
                // null, and the parent origin then falls back to PluginDB.
                if (jeConference.ChildrenJournalEntries == null)
                    jeConference.ChildrenJournalEntries = new List<EfJournalEntry>();
                // Organizers are inserted at index 0 so they come first; with several organizers,
                // the last one processed ends up first. Others are appended in the order the set
                // yields them.
                if (conferenceMember.IsOrganizer)
                    jeConference.ChildrenJournalEntries.Insert(0, j);
                else
                    jeConference.ChildrenJournalEntries.Add(j);
            }

            // The parent's origin is derived from the children after all of them exist and before
            // the insert.
            SetPartnerOriginInConference(jeConference);

            // A failure to find the conversation is only logged; the entry is still inserted, with
            // SessionId unset.
            try
            {
                // get the SessionId of the conversation to be used as RMT root
                if (a_member.IsIdle)
                {
                    // The conversation is looked up only for an idle member. Its chat id, or null,
                    // becomes the SessionId.
                    var convId = m_conversationManager.Interface.FindConversationIdByRoom(a_member.Room.Guid);
                    jeConference.SessionId = convId?.ChatId;
                }
            }
            catch (Exception e)
            {
                Log.Module.ERROR(e);
            }
            // One insert stores the parent together with its attached children and contacts.
            m_root.JournalAdapter.InsertJournalEntry(jeConference);
        }

        /// <summary>
        /// Set the PartnerOrigin of the conference entry
        /// </summary>
        /// <param name="journalEntryConference">JournalEntry entry of type conference</param>

        private static void SetPartnerOriginInConference(EfJournalEntry journalEntryConference)
        {
            // A null entry is ignored.
            if (journalEntryConference == null)
                return;

            // The first child with LDAP or ContactDB origin decides and ends the loop. Example:
            // children with origins PluginDB then LDAP give LDAP, and LDAP then ContactDB also
            // give LDAP.
            if (journalEntryConference.ChildrenJournalEntries != null && journalEntryConference.ChildrenJournalEntries.Any())
            {
                foreach (var childJournalEntry in journalEntryConference.ChildrenJournalEntries)
                {
                    //one from VDir
                    if (childJournalEntry.PartnerOrigin == (int)EfJournalEntryPartnerOriginEnum.LDAP)
                    {
                        journalEntryConference.PartnerOrigin = (int)EfJournalEntryPartnerOriginEnum.LDAP;
                        break;
                    }
                    // one from local contactdb
                    if (childJournalEntry.PartnerOrigin == (int)EfJournalEntryPartnerOriginEnum.ContactDB)
                    {
                        journalEntryConference.PartnerOrigin = (int)EfJournalEntryPartnerOriginEnum.ContactDB;
                        break;
                    }

                    //one from conferencedb
                    if (childJournalEntry.PartnerOrigin == (int)EfJournalEntryPartnerOriginEnum.PluginDB)
                    {
                        // PluginDB is recorded without breaking, so a later LDAP or ContactDB
                        // child still overrides it.
                        journalEntryConference.PartnerOrigin = (int)EfJournalEntryPartnerOriginEnum.PluginDB;
                    }
                }
                // When no child has one of the three origins, the parent keeps the origin it
                // already had.
                return;
            }
            //parnet without child
            journalEntryConference.PartnerOrigin = (int)EfJournalEntryPartnerOriginEnum.PluginDB;
        }

        /// <summary>
        /// Queries vdir for a given Dn and returns a list of VDrecords
        /// </summary>
        ///<param name="a_dn">search parameter</param>
        private List<VDRecord> QueryVDir(string a_dn)
        {
            // Null or empty input returns null without querying, which is the same result as a
            // failed query.
            if (String.IsNullOrEmpty(a_dn))
                return null;
            try
            {
                // The query searches from the root for the record whose entryID equals the given
                // DN, and asks for all default columns except the photo.
                ATQuery atQuery = new ATQuery();
                atQuery.SetBaseDN2Root();
                atQuery.Filter = new ATQueryElementEqual("entryID", a_dn);
                atQuery.Attributes = VDConfigSchema.GetAllDefaultColumnsExceptPhoto();
                // The search modifier is passed as given to the directory service.
                atQuery.SearchModifiers = new string[] { "BestPrio1" };
                List<VDRecord> lstVDirRecords;
                VDServices.Query(atQuery, out lstVDirRecords);
                return lstVDirRecords;
            }
            catch (Exception exc)
            {
                // Errors are logged and swallowed, so callers receive null instead of an
                // exception.
                Log.Module.LOG_ERROR("TelephonyJournal.Telephony.QueryVDir", exc);
            }
            return null;
        }

        /// <summary>
        /// Only the finished state matters: both room handlers are detached so the finished room no
        /// longer calls into this object. Other states and null arguments are ignored.
        /// </summary>
        void EvtOnConferenceRoomChange(object sender, ATTConferenceRoomEventArgs e)
        {
            // removes eventhander for EvtOnConferenceMemberAdd at state CONFERENCE_ROOM_FINISHED
            if (e != null && e.NewState == enumConferenceRoomStates.CONFERENCE_ROOM_FINISHED)
            {
                e.Room.OnRoomChange -= EvtOnConferenceRoomChange;
                e.Room.OnMemberAdd -= EvtOnConferenceMemberAdd;
            }
        }

        /// <summary>
        /// Returns the log string of a conference member event
        /// </summary>
        /// <param name="conferenceMember">conferenceMember</param>
        /// <param name="conferenceMemberEventArgs">conferenceMemberEventArgs</param>
        private string GetConferenceLogData(ATTConferenceMember conferenceMember, ATTConferenceMemberEventArgs conferenceMemberEventArgs)
        {
            // Builds multi-line diagnostic text for a member event. Any exception ends the build
            // silently and returns what was gathered so far.
            string conferenceMemberData = String.Empty;

            try
            {
               
                conferenceMemberData += "ATTConferenceMemberEventArgs:" + Environment.NewLine;
                    
                conferenceMemberData += "MeetingGuid: " + conferenceMember.Room.DBGuid.ToString() + Environment.NewLine;
                
                conferenceMemberData += "MeetingID: " + conferenceMember.Room.MemberPin + Environment.NewLine;

                //EventArgs
                conferenceMemberData += "OldState: " + conferenceMemberEventArgs.OldState.ToString() +
                                           " NewState:" + conferenceMemberEventArgs.NewState.ToString() + Environment.NewLine;

                conferenceMemberData += "OldState Flags: " + conferenceMemberEventArgs.OldStateFlags.ToString() +
                                           " NewState Flags:" + conferenceMemberEventArgs.NewStateFlags.ToString() + Environment.NewLine;

                conferenceMemberData += "ChangedStateFlags Flags: " + conferenceMemberEventArgs.ChangedStateFlags.ToString() + Environment.NewLine;

                //member
                conferenceMemberData += "ATTConferenceMember:" + Environment.NewLine;
               
                conferenceMemberData += "ATTConferenceMember Guid: " + conferenceMember.Guid.ToString() + Environment.NewLine;
                conferenceMemberData += "IsHidden: " + conferenceMember.IsHidden.ToString() + Environment.NewLine;
                conferenceMemberData += "TimeStarted: " + conferenceMember.TimeStarted.ToString() + Environment.NewLine;
                conferenceMemberData += "ParticipationPeriode (SecondsConnected): " + conferenceMember.ParticipationPeriod.TotalSeconds.ToString() + Environment.NewLine;

                
                if (conferenceMember.UserId == null)
                    conferenceMemberData += "UserId == null " + Environment.NewLine;
                else
                    conferenceMemberData += "UserId: " + conferenceMember.UserId.ToString() + Environment.NewLine;

                conferenceMemberData += "dnReference: " + conferenceMember.DnReference + Environment.NewLine;

                conferenceMemberData += "State: " + conferenceMember.State.ToString() + Environment.NewLine;
                conferenceMemberData += "StateHistory: " + conferenceMember.StateHistory.ToString() + Environment.NewLine;
               
                // A missing room or member list stops the text early, with a marker line in place
                // of the room details.
                if (conferenceMember.Room == null)
                {
                    conferenceMemberData += "Room == null " + Environment.NewLine;
                    return conferenceMemberData;
                }
                
                conferenceMemberData += "Room Guid: " + conferenceMember.Room.Guid.ToString() + Environment.NewLine;
                conferenceMemberData += "Room TimeStarted: " + conferenceMember.Room.TimeStarted.ToString() + Environment.NewLine;

                if (conferenceMember.Room.Members == null)
                {
                    conferenceMemberData += "Room Members == null " + Environment.NewLine;
                    return conferenceMemberData;
                }

                conferenceMemberData += "Room Members Count: " + conferenceMember.Room.Members.Count.ToString() + Environment.NewLine;
                // Each room member adds one line, holding its guid and user id or a null marker.
                foreach (ATTConferenceMember member in conferenceMember.Room.Members)
                {
                    conferenceMemberData += "Room Member Guid: " + member.Guid.ToString();
                    if (member.UserId == null) conferenceMemberData += " UserId == null" + Environment.NewLine;
                    else conferenceMemberData += " UserId " + member.UserId.ToString() + Environment.NewLine;
                }

            }
            catch { /* dont care about exceptions */ }
            // An empty string comes back only if the first append fails.
            return conferenceMemberData;
        }
        
        /// <summary>
        /// Connect all lines of a virtual line (typically called at start).
        /// </summary>
        /// <param name="a_virtualLine">virtual line object</param>
        private void ConnectLine(IATTVirtualLine a_virtualLine)
        {
            // A null virtual line is ignored.
            if (a_virtualLine == null)
                return;

            try
            {
                // If initialization fails, no line is opened and the virtual line is not
                // deinitialized here.
                if (!InitVirtualLine(a_virtualLine))
                {
                    return;
                }
                int nNumOpenLines = 0;
                for (int i = 0; i < a_virtualLine.Count; i++)
                {
                    // Each line has its own try, so one failing line is logged and the remaining
                    // lines are still opened.
                    try
                    {
                        if (OpenLine(a_virtualLine.GetAt(i)))
                        {
                            nNumOpenLines++;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Module.WARNING(() => string.Format("OpenLine {0} for user {1}/{2} failed: {3}", a_virtualLine.Name,
                            Services.GetUserName(a_virtualLine.Parent), a_virtualLine.Parent, e));
                    }
                }
            }
            catch (Exception e)
            {
                // Errors outside the per-line loop are logged as warnings, and the virtual line is
                // deinitialized with false as the second argument, unlike the remove job, which
                // passes true.
                Log.Module.WARNING(() => string.Format("ConnectLine {0} for user {1}/{2} failed: {3}", a_virtualLine.Name,
                    Services.GetUserName(a_virtualLine.Parent), a_virtualLine.Parent, e));
                DeinitVirtualLine(a_virtualLine, false);
            }
        }


        /// <summary>
        /// Registers a virtual line open job within the local job queue
        /// </summary>
        /// <param name="a_guid">guid of the virtual line to be opened</param> 
        private bool DoJobVirtualLineOpen(ATGuid a_guid)
        {
            // The guid is wrapped in an open job and posted to the shared job queue; the open
            // happens later, when the queue runs it.
            Job job = new Job_VirtualLineOpen(a_guid);
            JobQueue.OneInstance.AddJob(job);
            return true;
        }


        /// <summary>
        /// Opens all lines of a virtual line, with lower priority.
        /// </summary>
        /// <param name="a_guid">guid of the virtual line to be opened</param>
        public void Job_VirtualLineOpen(ATGuid a_guid)
        {
            //CR_67874 The result of posting on the job queue must be checked.
            if (!JobQueue.OneInstance.IsJobThread())
            {
                // Off the job thread, this call only posts itself as a job and returns; the work
                // below runs when the queue calls it back on the job thread.
                if (!DoJobVirtualLineOpen(a_guid))
                {
                    Log.Module.Fail("CALBEREL.Atlas.TelephonyJournal.Telephony.Job_VirtualLineOpen", "opening virtual line failed");
                }
                return;
            }
            // The virtual line is resolved by guid on the current connection, so nothing happens
            // while disconnected.
            if (m_connection == null || !m_connection.IsConnected)
                return;

            // Find virtual line in connection object
            IATTVirtualLine virtualLine = m_connection.Find(a_guid);
            if (virtualLine == null)
            {
                //CR_67874 The result would be undefined if the virtual line is not found here.
                Log.Module.Fail("CALBEREL.Atlas.TelephonyJournal.Telephony.Job_VirtualLineOpen", "virtual line not found");
                return;
            }

            // The lines are opened the same way as in ConnectLine, but failures are traced at a
            // lower log level, and a failed initialization is not followed by deinitialization.
            if (InitVirtualLine(virtualLine))
            {
                int nNumOpenLines = 0;
                for (int i = 0; i < virtualLine.Count; i++)
                {
                    try
                    {
                        if (OpenLine(virtualLine.GetAt(i)))
                            nNumOpenLines++;
                    }
                    catch (Exception e)
                    {
                        Log.Module.TRACE(() => string.Format("OpenLine {0} for user {1}/{2} failed: {3}", virtualLine.Name,
                            Services.GetUserName(virtualLine.Parent), virtualLine.Parent, e));
                    }
                }
            }
        }

        /// <summary>
        /// Registers a virtual line add job within the local job queue
        /// </summary>
        /// <param name="a_guid">guid of the virtual line to be added</param>
        private bool DoJobVirtualLineAdd(ATGuid a_guid)
        {
            // Posts an add job for the guid to the shared job queue, which runs it later.
            Job job = new Job_VirtualLineAdd(a_guid);
            JobQueue.OneInstance.AddJob(job);
            return true;
        }

        /// <summary>
        /// Adds a virtual line, with a lower priority
        /// </summary>
        /// <param name="a_guid">guid of the virtual line to be added</param>
        public void Job_VirtualLineAdd(ATGuid a_guid)
        {
            //CR_67874 The result of posting on the job queue must be checked.
            if (!JobQueue.OneInstance.IsJobThread())
            {
                // Off the job thread, this only posts the add job; on the job thread it checks the
                // connection and finds the line, as the open job does.
                if (!DoJobVirtualLineAdd(a_guid))
                {
                    Log.Module.Fail("CALBEREL.Atlas.TelephonyJournal.Telephony.Job_VirtualLineAdd", "adding virtual line failed");
                }
                return;
            }

            if (m_connection == null || !m_connection.IsConnected)
                return;

            // Find virtual line in connection object
            IATTVirtualLine virtualLine = m_connection.Find(a_guid);
            // Unlike the open job, adding delegates to ConnectLine, which also deinitializes the
            // virtual line if initialization throws.
            if (virtualLine == null)
            {
                //CR_67874 The result would be undefined if the virtual line is not found here.
                Log.Module.Fail("CALBEREL.Atlas.TelephonyJournal.Telephony.Job_VirtualLineAdd", "virtual line not found");
                return;
            }

            // Open all telephony lines of the virtual line
            ConnectLine(virtualLine);
        }

        /// <summary>
        /// Registers a virtual line remove job within the local job queue
        /// </summary>
        /// <param name="a_virtualLine">virtual line to be removed</param>
        private bool DoJobVirtualLineRemove(IATTVirtualLine a_virtualLine)
        {
            // The job carries the virtual line object itself, not a guid, so removal does not
            // depend on the connection still knowing the line.
            Job job = new Job_VirtualLineRemove(a_virtualLine);
            JobQueue.OneInstance.AddJob(job);
            return true;
        }

        /// <summary>
        /// Removes an existing virtual line, with a lower priority.
        /// </summary>
        /// <param name="a_virtualLine">virtual line object</param>
        public void Job_VirtualLineRemove(IATTVirtualLine a_virtualLine)
        {
            //CR_67874 The result of posting on the job queue must be checked.
            if (!JobQueue.OneInstance.IsJobThread())
            {
                if (!DoJobVirtualLineRemove(a_virtualLine))
                {
                    Log.Module.Fail("CALBEREL.Atlas.TelephonyJournal.Telephony.Job_VirtualLineRemove", "removing virtual line failed");
                }
                return;
            }

            // On the job thread, a null line is ignored; no connection check is needed, because
            // the object is passed in directly.
            if (a_virtualLine == null)
                return;

            // close all local telephony lines
            DeinitVirtualLine(a_virtualLine, true);
        }

        void EvtOnDisconnect(IATTConnection a_connection, enumServiceChangeReason a_nServiceChangeReason)
        {
            Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.Telephony.EvtOnDisconnect", "disconnected: reason={0}", a_nServiceChangeReason);
        }
       

        void EvtOnConnect(IATTConnection a_connection)
        {
            Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.Telephony.EvtOnConnect", "reconnected");
            // After a reconnect, open jobs are posted only when the configuration asks for all
            // lines to be opened.
            if (ConfigServices.OpenAllLines)
            {
                for (int i = 0; i < a_connection.Count; i++)
                {
                    try
                    {
                        // An exception while posting for one virtual line is swallowed, so the
                        // remaining lines are still posted.
                        DoJobVirtualLineOpen(a_connection[i].Guid);
                    }
                    catch { /* we dont care about exceptions here */ }
                }
            }
        }

        void EvtOnVirtualLineAdd(IATTConnection a_connection, IATTVirtualLine a_virtualLine, enumServiceChangeReason a_nServiceChangeReason)
        {
            Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.Telephony.EvtOnVirtualLineAdd", "new virtual line, name={0}", a_virtualLine.Name);

            // An add job is always posted; with OpenAllLines set, an open job for the same guid is
            // posted right after it.
            DoJobVirtualLineAdd(a_virtualLine.Guid);
            if (ConfigServices.OpenAllLines)
            {
                DoJobVirtualLineOpen(a_virtualLine.Guid);
            }
        }

        void EvtOnVirtualLineRemove(IATTConnection a_connection, IATTVirtualLine a_virtualLine, enumServiceChangeReason a_nServiceChangeReason)
        {
            Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.Telephony.EvtOnVirtualLineRemove", "removed virtual line, name={0}", a_virtualLine.Name);

            // Removal is queued rather than done inside the event handler.
            DoJobVirtualLineRemove(a_virtualLine);
        }

        void EvtOnVirtualLineChange(IATTVirtualLine a_virtualLine, enumVirtualLineChange a_nVirtualLineChange)
        {
            Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.Telephony.EvtOnVirtualLineChange", "virtual line changed, name={0}", a_virtualLine.Name);

            // Only number, MSN or password changes rebuild the virtual line, by posting a remove
            // job followed by an add job; any other change is only logged.
            if ((a_nVirtualLineChange & (enumVirtualLineChange.NUMBER | enumVirtualLineChange.MSN | enumVirtualLineChange.PASSWORD)) != 0)
            {
                // a parameter changed that is relevant to connection, re-create virtual line
                DoJobVirtualLineRemove(a_virtualLine);
                DoJobVirtualLineAdd(a_virtualLine.Guid);
                return;
            }
        }

        void EvtOnLineAdd(object sender, ATEventArg<IATTLineInfo> e)
        {
            Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.Telephony.EvtOnLineAdd", "line added, name={0}", e.Data.Name);

            // The sender must be the owning virtual line; any other sender is ignored.
            IATTVirtualLine virtualLine = sender as IATTVirtualLine;
            if (virtualLine == null)
                return;
            // An initialized virtual line opens just the new line at once. An uninitialized one is
            // removed and re-added through the job queue so it starts from scratch.
            if (virtualLine.IsInitialized)
            {
                // if virtual line is already initialized and up, open a new line
                try
                {
                    OpenLine(e.Data);
                }
                catch (Exception exc)
                {
                    Log.Module.WARNING(() => string.Format("OpenLine {0} for user {1}/{2} failed: {3}", virtualLine.Name,
                        Services.GetUserName(virtualLine.Parent), virtualLine.Parent, exc));
                }
            }
            else
            {
                // if not, de-initialize (may open obsolete virtual lines)
                DoJobVirtualLineRemove(virtualLine);

                // start virtual line from beginning
                DoJobVirtualLineAdd(virtualLine.Guid);
            }
        }

        void EvtOnLineRemove(object sender, ATEventArg<IATTLineInfo> e)
        {
            Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.Telephony.EvtOnLineRemove", "line removed, name={0}", e.Data.Name);

            // Removing the line used for conference monitoring resets monitoring before the line
            // is closed.
            if (e.Data != null && m_systemConferenceLine == e.Data)
            {
                //remove conference monitoring system line 
                ResetConferenceMonitoring();
            }

            // if virtual line is already initialized and up, close open line
            CloseLine(e.Data, true);
        }

        void EvtOnVirtualLineDeinit(IATTVirtualLine a_virtualLine, enumServiceChangeReason a_nServiceChangeReason)
        {
            Log.Module.WriteLine("CALBEREL.Atlas.TelephonyJournal.Telephony.EvtOnVirtualLineDeinit", "virtual line deinit, name={0}", a_virtualLine.Name);

            // Deinitializing the system virtual line resets conference monitoring before the
            // remove job is posted.
            if (a_virtualLine != null && m_systemLine == a_virtualLine)
            {
                //remove conference monitoring system line 
                ResetConferenceMonitoring();
            }

            // de-initialize
            DoJobVirtualLineRemove(a_virtualLine);
        }

        void EvtOnCallNew(IATTLine a_line, IATTCall a_call)
        {
            try
            {
                lock (m_cseventDelay)
                {
                    // The delay is the time from call start to now in UTC, guarded by the lock;
                    // for example, a call that started 2 seconds ago records 2 seconds. If this
                    // step throws, the previous delay is kept.
                    m_eventDelay = DateTime.UtcNow - a_call.TimeStarted;
                }
            }
            catch { /* we dont care about exceptions here */ }
            Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.EvtOnCallNew",
                "[{2}] new call {3} on line {0}/{1}, delay={4}",
                a_line.VirtualLine.Name, a_line.Address, Thread.CurrentThread.ManagedThreadId, a_call.TimeStarted, CurrentEventDelay);

            // Each new call gets the change handler, so later state changes of that call reach
            // this object.
            a_call.OnCallChange += EvtOnCallChange;
        }

        /// <summary>
        /// Acts only when the FMC_REDIRECT bit is among the changed features and impersonating the
        /// line's owning user succeeds.
        /// </summary>
        void EvtOnLineChange(IATTLine a_line,
                             enumLineStates a_nNewState, enumLineStates a_nOldState, enumLineChange a_nLineChange,
                             enumFeatures a_nChangedFeatures)
        {
            // FMC_REDIRECT in caller of the a_line / a_line.VirtualLine.Parent
            if ((a_nChangedFeatures & enumFeatures.FMC_REDIRECT) != 0
                && Services.ImpersonateUser(a_line.VirtualLine.Parent))
            {
                try
                {
                    // The redirect is handled while running as the line's owner.
                    HandleFMCRedirect(a_line, a_nChangedFeatures);
                }
                finally
                {
                    // The revert runs in finally, so impersonation ends even if the redirect
                    // handling throws.
                    ATAuthenticationServices.RevertUser();
                }
            }
        }
    }
}
