/*
 * Holds per-object state that the telephony journal attaches to calls, lines and conference rooms
 * through their Tag property. It also holds QueryInfo, which carries one journal entry from
 * creation to storage. Each tag class has a static Lookup that returns the existing tag or creates
 * and stores a new one, so state persists across events for the same object. CallTag tracks caller
 * popups, one-shot flags and queued idle-call updates, and ConferenceRoomTag hands out stable
 * journal guids per owner and member pair. QueryInfo fills derived fields of the entry in its
 * constructor and inserts or modifies it in Write.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.CallCenter;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Journal;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Telephony;

using CALBEREL.Atlas.Telephony.Conference;
using CALBEREL.Atlas.VDir;
using CALBEREL.Atlas.VDir.Mapping;

namespace CALBEREL.Atlas.TelephonyJournal
{
    #region CallTag
    internal class CallTag
    {
        List<IATTLine> m_activeCallerPopups;
        List<IATTLine> m_handledCallerPopups;

        #region Base
        /// <summary>
        /// Any Tag value that is not a CallTag is overwritten. The new tag stays on the call, so
        /// later lookups for the same call return this same instance.
        /// </summary>
        public static CallTag Lookup(IATTCall a_call)
        {
            CallTag tag = a_call.Tag as CallTag;
            if (tag != null)
            {
                return tag;
            }

            tag = new CallTag();
            a_call.Tag = tag;
            return tag;
        }

        public CallTag()
        {
            ShowCallerPopupDone = false;
            UpdateOtherJournalsDone = false;
        }

        /// <summary>
        /// False both before ActiveCallerPopups is first read and after CloseActiveCallerPopups has
        /// emptied the list.
        /// </summary>
        public bool HasActiveCallerPopups => m_activeCallerPopups != null && m_activeCallerPopups.Count > 0;
        public void CloseActiveCallerPopups()
        {
            if (m_activeCallerPopups == null)
            {
                return;
            }
            // Each popup line is sent a CallerPopup deactivate. A failure on one line is
            // swallowed, so the remaining lines are still deactivated.
            foreach (IATTLine activePopup in m_activeCallerPopups)
            {
                try
                {
                    activePopup.SetFeature(enumFeatures.CallerPopup, enumFeatureStates.eFeatureStateDeactivate);
                }
                catch
                {
                }
            }
            // The list is cleared whether or not the deactivations succeeded, so
            // HasActiveCallerPopups becomes false.
            m_activeCallerPopups.Clear();
        }

        /// <summary>
        /// Created on first read, so this getter and HandledCallerPopups never return null, unlike
        /// UpdateIdleCalls.
        /// </summary>
        public List<IATTLine> ActiveCallerPopups
        {
            get
            {
                if (m_activeCallerPopups == null)
                {
                    m_activeCallerPopups = new List<IATTLine>();
                }
                return m_activeCallerPopups;
            }
        }

        public List<IATTLine> HandledCallerPopups
        {
            get
            {
                if (m_handledCallerPopups == null)
                {
                    m_handledCallerPopups = new List<IATTLine>();
                }
                return m_handledCallerPopups;
            }
        }

        public bool ShowCallerPopupDone { get; set; }

        public bool UpdateOtherJournalsDone { get; set; }

        /// <summary>
        /// Created by the first AddUpdateIdleCall. Until then UpdateIdleCalls returns null, so
        /// readers must check for null before iterating.
        /// </summary>
        List<QueryInfo> m_updateIdleCalls;

        public void AddUpdateIdleCall(QueryInfo a_info)
        {
            if (m_updateIdleCalls == null)
            {
                m_updateIdleCalls = new List<QueryInfo>();
            }
            m_updateIdleCalls.Add(a_info);
        }

        public List<QueryInfo> UpdateIdleCalls => m_updateIdleCalls;

        public bool MobilePushNotificationDone { get; set; }
        #endregion

        #region Conferences

        /// <summary>
        /// Record of one call taking part in a CTI conference. The constructor does not create
        /// CtiConferenceCalls, so that list stays null until it is assigned.
        /// </summary>
        public struct CtiConferenceStruct
        {
            public DateTime TimeStarted;
            public IATTCall Call;
            public TimeSpan TimeSpan;
        }

        public DateTime? CtiConferenceTimeStarted { get; set; }

        public TimeSpan CtiConferenceTimeSpan { get; set; }

        public List<CtiConferenceStruct> CtiConferenceCalls { get; set; }

        #endregion
    }
    #endregion

    #region LineTag
    internal class LineTag
    {
        /// <summary>
        /// Same get-or-create pattern as CallTag.Lookup; any value in a_line.Tag that is not a
        /// LineTag is replaced.
        /// </summary>
        public static LineTag Lookup(IATTLine a_line)
        {
            LineTag tag = a_line.Tag as LineTag;
            if (tag != null)
            {
                return tag;
            }

            tag = new LineTag();
            a_line.Tag = tag;
            return tag;
        }

        public LineTag()
        {
        }

        //----- CallerPopupState -----
        public ATGuid CallerPopupGuid { get; set; }
    }
    #endregion

    #region ConferenceRoomTag
    internal class ConferenceRoomTag
    {
        /// <summary>
        /// The new tag keeps a reference to its room, which GetOrCreateMemberJournalGuid uses to
        /// check that both members belong to it.
        /// </summary>
        public static ConferenceRoomTag Lookup(ATTConferenceRoom a_conferenceRoom)
        {
            ConferenceRoomTag tag = a_conferenceRoom.Tag as ConferenceRoomTag;
            if (tag != null)
            {
                return tag;
            }

            tag = new ConferenceRoomTag(a_conferenceRoom);
            a_conferenceRoom.Tag = tag;
            return tag;
        }

        public ConferenceRoomTag(ATTConferenceRoom a_conferenceRoom)
        {
            Room = a_conferenceRoom;
            // DeletedMembers is created once here and the property has no setter, so it is never
            // null.
            DeletedMembers = new ATThreadSafeList<ATTConferenceMember>();
        }

        public ATThreadSafeList<ATTConferenceMember> DeletedMembers { get; }

        public ATTConferenceRoom Room { get;}

        /// <summary>
        /// Keyed by (owner guid, member guid) in that order, so the pair (A, B) and the pair (B, A)
        /// map to different journal guids.
        /// </summary>
        readonly ConcurrentDictionary<Tuple<ATGuid, ATGuid>, Guid> m_memberJournalGuids = new ConcurrentDictionary<Tuple<ATGuid, ATGuid>, Guid>();

        public Guid GetOrCreateMemberJournalGuid(ATTConferenceMember a_owner, ATTConferenceMember a_member)
        {
            if (a_owner == null)
            {
                throw new ArgumentNullException(nameof(a_owner));
            }

            if (a_member == null)
            {
                throw new ArgumentNullException(nameof(a_member));
            }

            // Reference comparison: a member belonging to any other room object is rejected, and
            // the exception names which argument failed.
            if (!ReferenceEquals(a_owner.Room, Room))
            {
                throw new ArgumentOutOfRangeException(nameof(a_owner));
            }

            if (!ReferenceEquals(a_member.Room, Room))
            {
                throw new ArgumentOutOfRangeException(nameof(a_member));
            }

            // GetOrAdd returns the stored guid for a known pair, so repeated calls for the same
            // owner and member yield the same journal guid. If two threads race on a new pair, the
            // factory may run twice, but only one value is kept and returned to both.
            return m_memberJournalGuids.GetOrAdd(Tuple.Create(a_owner.Guid, a_member.Guid), g => Guid.NewGuid());
        }
    }
    #endregion

    #region QueryInfo
    internal class QueryInfo
    {
        public EfJournalEntry Entry { get; private set; }
        public ATGuid Owner { get; private set; }
        public ATTCallSerial Call { get; private set; }
        public ATTCallNumber Number { get; private set; }
        public bool NewEntry { get; private set; }
        public bool Search { get; private set; }
        public ATGuid PartnerSearchGuid { get; set; }
        public ATGuid RedirectionSearchGuid { get; set; }
        public ATGuid RedirectingSearchGuid { get; set; }
        public ATGuid LineSearchGuid { get; set; }
        public List<(ATGuid QueryGuid, Guid EntryGuid)> ConferenceSearchGuids { get; set; }

        public bool Found { get; set; }

        public bool MissedCallAlertDone { get; set; }

        public JRNCallEntriesFilter Filter { get; set; }

        public List<VDRecord> SearchResult { get; set; }

        /// <summary>
        /// Shorthand for a new entry that still needs a search: NewEntry and Search are true, so
        /// Found and MissedCallAlertDone start false.
        /// </summary>
        public QueryInfo(EfJournalEntry a_entry, ATGuid a_owner, ATTCallSerial a_call) : this(a_entry, a_owner, a_call, true, true)
        {
        }

        public QueryInfo(EfJournalEntry a_entry, ATGuid a_owner, ATTCallSerial a_call, bool a_newEntry, bool a_search)
        {
            Call = a_call;
            Entry = a_entry;
            Owner = a_owner;
            NewEntry = a_newEntry;
            Search = a_search;
            // An entry that is not new starts with Found and MissedCallAlertDone already set,
            // which marks both steps as done.
            Found = !a_newEntry;
            MissedCallAlertDone = !a_newEntry;
            Filter = 0;
            // Without a call, the entry is left untouched and Number stays null.
            if (a_call == null)
            {
                return;
            }
            Number = a_call.PartnerParty.Number;
            if (Entry != null)
            {
                try
                {
                    // Both com ids are stored as URI strings built from the line number and the
                    // partner number. The partner id keeps its previous value when the partner has
                    // no number.
                    Entry.UserComId = ATTCallNumber.ToUri(a_call.LineAddressNumber).ToString();

                    if (Number != null)
                    {
                        Entry.PartnerComId = ATTCallNumber.ToUri(Number).ToString();
                    }

                    // Response time is -1 when the call never started and 0 when it started but
                    // never connected. Otherwise it is the whole seconds from start to connect:
                    // starting at 10:00:00 and connecting at 10:00:07.9 gives 7, because the cast
                    // truncates. Duration() keeps the value positive even if the timestamps are
                    // out of order.
                    if (a_call.TimeStarted == DateTime.MinValue)
                    {
                        Entry.ResponceTimeInSeconds = -1;
                    }
                    else if (a_call.TimeConnected == DateTime.MinValue)
                    {
                        Entry.ResponceTimeInSeconds = 0;
                    }
                    else
                    {
                        Entry.ResponceTimeInSeconds = (int)(a_call.TimeConnected - a_call.TimeStarted).Duration().TotalSeconds;
                    }

                    // This runs after the response time is computed, so the -1 above is kept. The
                    // missing start time is then patched on the call object itself, using the
                    // finish time or, failing that, the current UTC time.
                    if (a_call.TimeStarted == DateTime.MinValue)
                    {
                        if (a_call.TimeFinished != DateTime.MinValue)
                        {
                            a_call.TimeStarted = a_call.TimeFinished;
                        }
                        else
                        {
                            a_call.TimeStarted = DateTime.UtcNow;
                        }
                        Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.TelephonyJournal.Telephony.QueryInfo", "Call TimeStarted has MinValue, new Value for TimeStarted: {0}, Call ID: {1}", a_call.TimeStarted, a_call.CallID);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure here is logged and the constructor still completes, so the entry
                    // keeps whichever fields were already set.
                    Log.Module.LOG_ERROR(ATLogEventType.Error, "CALBEREL.Atlas.TelephonyJournal.Telephony.QueryInfo", "Constructor QueryInfo, Error by CallHistory, ThirdParty data, Responce Time...: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Wrapped in try because Entry may be null or the user name lookup may fail; the fallback
        /// text keeps logging from throwing.
        /// </summary>
        public override string ToString()
        {
            try
            {
                return $"QueryInfo(EntryGuid={Entry.ObjectGuid}, NewEntry={NewEntry}, Search={Search}, Found={Found}, Owner={Services.GetUserName(Owner)}, Filter={Filter}, Subject={Entry.CallSerial.FormatCallHistory()}, MissedCallAlertDone={MissedCallAlertDone})";
            }
            catch
            {
                return "QueryInfo(Exception)";
            }
        }

        /// <summary>
        /// Does nothing without a module, an owner or an entry. Otherwise it stamps the owner on
        /// the entry, then inserts the entry if it is new and modifies it if not. Errors are
        /// logged, not thrown.
        /// </summary>
        public void Write(TelephonyJournalModuleInfo a_root, bool a_bCacheOnly, bool a_vdirSearch)
        {
            if (a_root == null || Owner.IsEmptyGuid || Entry == null)
            {
                return;
            }
            try
            {
                Entry.FkUserProxyGuid = Owner.Guid;
                if (NewEntry)
                {
                    // Entries for missed, disconnected, diverted or rejected calls start as new
                    // and unread; every other state starts as read.
                    switch ((ATComStateEnum)Entry.ComState)
                    {
                        case ATComStateEnum.COMSTATE_MISSED:
                        case ATComStateEnum.COMSTATE_DISCONNECTED:
                        case ATComStateEnum.COMSTATE_DISCOCONF:
                        case ATComStateEnum.COMSTATE_DIVERTED:
                        case ATComStateEnum.COMSTATE_REJECTED:
                        case ATComStateEnum.COMSTATE_REJECTEDBUSY:
                        case ATComStateEnum.COMSTATE_DISCO_MISSED:
                        case ATComStateEnum.COMSTATE_DISCO_MISSEDCONF:
                            Entry.IsNew = true;
                            Entry.IsRead = false;
                            break;
                        default:
                            Entry.IsNew = false;
                            Entry.IsRead = true;
                            break;
                    }

                    a_root.JournalAdapter.InsertJournalEntry(Entry);
                    // Cleared only after a successful insert, so a second Write modifies the
                    // stored entry instead of inserting it again.
                    NewEntry = false;

                }
                else
                {
                    if (a_vdirSearch)            //kommt von einem VDirCallBack, kein erneuter VDirSearch
                    {
                        a_root.JournalAdapter.ModifyJournalEntry(Entry, JournalContactSourceEnum.JOURNALCONTACTSOURCE_CONTACTCACHE);
                    }
                    else
                    {
                        a_root.JournalAdapter.ModifyJournalEntry(Entry, JournalContactSourceEnum.JOURNALCONTACTSOURCE_DEFAULT);
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Module.LOG_ERROR(ATLogEventType.Error, "CALBEREL.Atlas.TelephonyJournal.Telephony.QueryInfo.Write", "add/update journalentry failed: {0}", ex);
            }
        }
    }
    #endregion
}
