// Stand-in for the host's journal (CALBEREL.Atlas.Journal, CALBEREL.Atlas.EfDataModel): journal
// entries held in memory with insert, modify, get and the time-window and state queries the module
// makes; an entry derives its fields from the call serial it is given; directory hits become the
// entry's partner contact.
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Journal;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.VDir.Extensions;
using CALBEREL.Atlas.VDir.Mapping;

namespace CALBEREL.Atlas.Journal
{
    public enum ATComStateEnum
    {
        Unknown = 0,
        CallAnswered = 1,
        GoneDead = 2,
        COMSTATE_MISSED = GoneDead,
        CallFinished = 3,
        CallNotReached = 4,
        COMSTATE_REJECTED = 5,
        COMSTATE_REJECTEDBUSY = 6,
        COMSTATE_DISCONNECTED = 7,
        COMSTATE_DISCOCONF = 8,
        COMSTATE_DISCO_MISSEDCONF = 9,
        OtherTeamMemberPickup = 11,
        Alerting = 14,
        PickupAlertingTimeout = 16,
        CallFinishedPartial = 17,
        CallNotReachedPartial = 18,
        OutgoingNotConnect = 20,
        OutgoingConnected = 21,
        AllPartnersDisconnected = 22,
        RedirectionBusy = 25,
        COMSTATE_DIVERTED = RedirectionBusy,
        OtherTeamOrBusyConnected = 26,
        Cms_Looping = 30,
        Cms_MissedGroupCall = 31,
        Cms_OutgoingGroupCallFailed = 32,
        Cms_OutgoingGroupCallFailedBusy = 33,
        Cms_OutgoingGroupCallFailedNotBusy = 34,
        Cms_OutgoingGroupCallSuccess = 35,
        Cms_OutgoingGroupCallUnreachable = 36,
        Cms_CallCenterSuccess = 40,
        Cms_CallCenterOtherAgent = 41,
        Cms_CallCenterMissed = 42,
        NoConnectionWithAlerting = 84,
        COMSTATE_DISCO_MISSED = NoConnectionWithAlerting,
        ConferenceConnected = 160,
        ConferenceDisconnected = 161,
        ConferenceOnHold = 162,
    }

    public enum EJEPartnerOrigin
    {
        Unknown = 0,
        LocalNetwork = 1,
    }

    public enum JournalContactSourceEnum
    {
        ContactSourceNone = 0,
        ContactDB = 1,
        XPhoneUserContact = 2,
        JOURNALCONTACTSOURCE_CONTACTCACHE = 3,
        JOURNALCONTACTSOURCE_DEFAULT = 4,
    }

    public enum JournalContactDbSourceEnum
    {
        None = 0,
        JrnContactDb = 1,
        UserContactDb = 2,
    }

    public enum ATComType
    {
        Call = 1,
    }

    public static class JournalModuleConfigData
    {
        /// <summary>Bits of the UpdateRecentCalls setting.</summary>
        public static class UpdateRecentCallsFlags
        {
            public const int OnIncomingCall = 0x01;
            public const int OnOutgoingCall = 0x02;
            public const int WithMissed = 0x04;
            public const int WithSuccess = 0x08;
            public const int WithCallCenterCalls = 0x10;
            public const int WithCallCenterEntries = 0x20;
            public const int WithNonCallCenterEntries = 0x40;
            public const int WithCallCenterAgents = 0x80;
        }
    }

    public interface IJournalManager
    {
        Tuple<VDRecord, EfJournalContact> FindJournalContactSelection(Guid a_owner, Tuple<ATComType, DateTime, ATUri, Guid, int> a_key);
        void Insert(EfJournalEntry a_entry);
        void Modify(EfJournalEntry a_entry, JournalContactSourceEnum a_source);
        EfJournalEntry Get(Guid a_guid);
        IReadOnlyList<EfJournalEntry> Entries { get; }
    }

    /// <summary>The journal database: entries by guid, in the order they were written first.</summary>
    public class JournalManager : IJournalManager
    {
        readonly List<EfJournalEntry> m_entries = new List<EfJournalEntry>();
        readonly Dictionary<Tuple<Guid, Guid>, Tuple<VDRecord, EfJournalContact>> m_selections = new Dictionary<Tuple<Guid, Guid>, Tuple<VDRecord, EfJournalContact>>();

        public IReadOnlyList<EfJournalEntry> Entries
        {
            get
            {
                lock (m_entries)
                    return m_entries.Select(x => x.Copy()).ToList();
            }
        }

        /// <summary>The user chose this contact for the call by hand.</summary>
        public void SelectContact(Guid a_owner, Guid a_call, VDRecord a_contact)
        {
            lock (m_selections)
                m_selections[Tuple.Create(a_owner, a_call)] = Tuple.Create(a_contact, (EfJournalContact)null);
        }

        public Tuple<VDRecord, EfJournalContact> FindJournalContactSelection(Guid a_owner, Tuple<ATComType, DateTime, ATUri, Guid, int> a_key)
        {
            lock (m_selections)
                return m_selections.TryGetValue(Tuple.Create(a_owner, a_key.Item4), out var selection) ? selection : null;
        }

        /// <summary>Adds a copy of the entry; an entry with the same guid is replaced in its place.</summary>
        public void Insert(EfJournalEntry a_entry)
        {
            lock (m_entries)
            {
                a_entry.DtModified = DateTime.UtcNow;
                a_entry.ResolvePartnerUser();
                int index = m_entries.FindIndex(x => x.ObjectGuid == a_entry.ObjectGuid);
                if (index < 0)
                    m_entries.Add(a_entry.Copy());
                else
                    m_entries[index] = a_entry.Copy();
            }
        }

        public void Modify(EfJournalEntry a_entry, JournalContactSourceEnum a_source)
        {
            lock (m_entries)
            {
                int index = m_entries.FindIndex(x => x.ObjectGuid == a_entry.ObjectGuid);
                if (index < 0)
                    throw new InvalidOperationException($"journal entry {a_entry.ObjectGuid} not found");
                a_entry.DtModified = DateTime.UtcNow;
                a_entry.ModifyCount = m_entries[index].ModifyCount + 1;
                a_entry.ResolvePartnerUser();
                m_entries[index] = a_entry.Copy();
            }
        }

        public EfJournalEntry Get(Guid a_guid)
        {
            lock (m_entries)
                return m_entries.FirstOrDefault(x => x.ObjectGuid == a_guid)?.Copy();
        }
    }

    public class JRNAdapter
    {
        readonly IJournalManager m_manager;

        public JRNAdapter(IJournalManager a_manager) { m_manager = a_manager; }

        public void InsertJournalEntry(EfJournalEntry a_entry) => m_manager.Insert(a_entry);

        public void ModifyJournalEntry(EfJournalEntry a_entry, JournalContactSourceEnum a_source) => m_manager.Modify(a_entry, a_source);

        public void ModifyJournalEntry(EfJournalEntry a_entry, JournalContactSourceEnum a_source, bool a_onlyState) => m_manager.Modify(a_entry, a_source);

        public EfJournalEntry GetJournalEntry(Guid a_guid) => m_manager.Get(a_guid);

        static bool Within(EfJournalEntry a_entry, DateTime a_from, DateTime a_to) => a_entry.TimeStarted >= a_from && a_entry.TimeStarted <= a_to;

        /// <summary>Entries of the call id that started in the window and are in one of the states.</summary>
        public List<EfJournalEntry> GetGroupCalls(string a_callId, DateTime a_from, DateTime a_to, IReadOnlyList<ATComStateEnum> a_states)
        {
            return m_manager.Entries.Where(x => x.CallSerial?.CallID == a_callId && Within(x, a_from, a_to) && a_states.Contains((ATComStateEnum)x.ComState)).ToList();
        }

        /// <summary>The owner's call entries that started in the window, newest first.</summary>
        public List<EfJournalEntry> GetTransferedCalls(Guid a_owner, DateTime a_from, DateTime a_to)
        {
            return m_manager.Entries.Where(x => x.FkUserProxyGuid == a_owner && x.CallSerial != null && Within(x, a_from, a_to)).OrderByDescending(x => x.TimeStarted).ToList();
        }

        /// <summary>The owner's entries with this partner in one of the states, newest first.</summary>
        public List<EfJournalEntry> GetRecentCalls(Guid a_owner, string a_partnerComId, IReadOnlyList<ATComStateEnum> a_states, Func<EfJournalEntry, bool> a_exclude)
        {
            return m_manager.Entries.Where(x => x.FkUserProxyGuid == a_owner && x.PartnerComId == a_partnerComId && a_states.Contains((ATComStateEnum)x.ComState) && !a_exclude(x)).OrderByDescending(x => x.TimeStarted).ToList();
        }

        /// <summary>The owner's latest call entry on the line, or null.</summary>
        public EfJournalEntry GetLastCall(Guid a_owner, string a_lineAddress)
        {
            return m_manager.Entries.Where(x => x.FkUserProxyGuid == a_owner && x.CallSerial?.LineAddress == a_lineAddress).OrderByDescending(x => x.TimeStarted).FirstOrDefault();
        }
    }

    /// <summary>Turns directory hits into an entry's partner contact.</summary>
    public static class SetVDirResult
    {
        public static Tuple<bool, EfJournalContact> SetJournalEntryByVDirResult(List<VDRecord> a_records, EfJournalEntry a_entry, EfJournalContact a_contact = null)
        {
            if (a_records == null || a_records.Count == 0 || a_records[0] == null)
                return Tuple.Create(false, (EfJournalContact)null);

            var record = a_records[0];
            if (Guid.TryParse(record["intuserguid"].GetFirstStringValue(), out var user))
            {
                a_entry.FkPartnerUserContact = user;
                a_entry.PartnerContactDbSource = (int)JournalContactSourceEnum.XPhoneUserContact;
                return Tuple.Create(true, (EfJournalContact)null);
            }

            var contact = a_contact ?? new EfJournalContact(Guid.NewGuid());
            contact.DisplayName = FormatAddressbookHitEx(a_records, out _, false);
            contact.FirstName = record["givenName"].GetFirstStringValue();
            contact.Name = record["sn"].GetFirstStringValue();
            contact.EMail1 = record["mail"].GetFirstStringValue();
            contact.EMail2 = record["mail2"].GetFirstStringValue();
            contact.EMail3 = record["mail3"].GetFirstStringValue();
            contact.FkUserProxyGuid = a_entry.FkUserProxyGuid;
            a_entry.AddJournalContact(contact);
            a_entry.FkPartnerJournalContact = contact.ObjectGuid;
            a_entry.PartnerContactDbSource = (int)JournalContactSourceEnum.ContactDB;
            a_entry.PartnerOrigin = (int)EfJournalEntryPartnerOriginEnum.LDAP;
            return Tuple.Create(true, contact);
        }

        public static string GetDisplayName(string a_firstName, string a_lastName, string a_objectName)
        {
            if (!string.IsNullOrEmpty(a_lastName) && !string.IsNullOrEmpty(a_firstName))
                return a_lastName + ", " + a_firstName;
            if (!string.IsNullOrEmpty(a_lastName))
                return a_lastName;
            return string.IsNullOrEmpty(a_firstName) ? a_objectName : a_firstName;
        }

        public static string GetDisplayNameFromVDirResult(List<VDRecord> a_records) => a_records == null || a_records.Count == 0 ? null : FormatAddressbookHitEx(a_records, out _, false);

        /// <summary>"sn, givenName", with company and department when forced or nameless.</summary>
        public static string FormatAddressbookHitEx(List<VDRecord> a_records, out VDRecord a_record, bool a_forceCompany)
        {
            var record = a_record = a_records?.FirstOrDefault();
            if (record == null)
                return null;
            var parts = new List<string>();
            var name = GetDisplayName(record["givenName"].GetFirstStringValue(), record["sn"].GetFirstStringValue(), null);
            if (!string.IsNullOrEmpty(name))
                parts.Add(name);
            if (parts.Count == 0 || a_forceCompany)
                parts.AddRange(new[] { "company", "company2", "department" }.Select(x => record[x].GetFirstStringValue()).Where(x => x.Length > 0));
            return string.Join(", ", parts);
        }
    }
}

namespace CALBEREL.Atlas.EfDataModel
{
    public enum EfComTypeEnum
    {
        Call = 1,
        PhoneCall = Call,
        JournalEntryComTypeCall = Call,
        Outgoing = 2,
        Conference = 3,
        CtiConference = 4,
    }

    [Flags]
    public enum EfMemberRoles
    {
        Moderator = 0x1,
        Host = 0x2,
        Auditor = 0x4,
    }

    public enum EfJournaleComStateEnum
    {
        IncomingCallAnswered = ATComStateEnum.CallAnswered,
        OutgoingCallAnswered = ATComStateEnum.CallFinished,
        OutgoingCallNotAnswered = ATComStateEnum.CallNotReached,
    }

    public enum EfJournalEntryPartnerOriginEnum
    {
        LDAP = 2,
        ContactDB = 3,
        PluginDB = 4,
    }

    public class EfJournalContact
    {
        public EfJournalContact(Guid a_guid) { ObjectGuid = a_guid; }

        public Guid ObjectGuid { get; }
        public Guid FkUserProxyGuid { get; set; }
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string Name { get; set; }
        public string XmppAddress { get; set; }
        public string SipAddress { get; set; }
        public string EMail1 { get; set; }
        public string EMail2 { get; set; }
        public string EMail3 { get; set; }

        internal EfJournalContact Copy() => (EfJournalContact)MemberwiseClone();
    }

    public class EfUserContact
    {
        public EfUserContact(Guid a_guid, string a_displayName)
        {
            ObjectGuid = a_guid;
            DisplayName = a_displayName;
        }

        public Guid ObjectGuid { get; }
        public string DisplayName { get; }
    }

    public class EfJournalEntry
    {
        List<EfJournalContact> m_contacts = new List<EfJournalContact>();

        public EfJournalEntry(Guid a_guid, EfComTypeEnum a_comType)
        {
            ObjectGuid = a_guid;
            ComType = a_comType;
        }

        public Guid ObjectGuid { get; }
        public EfComTypeEnum ComType { get; }
        public Guid FkUserProxyGuid { get; set; }
        public ATTCallSerial CallSerial { get; set; }
        public int ComState { get; set; }
        public bool? IncomingCall { get; set; }
        public bool IsNew { get; set; }
        public bool IsRead { get; set; }
        public bool IsCallCenterCall { get; set; }
        public bool ManuallyChanged { get; set; }
        public DateTime TimeStarted { get; set; }
        public DateTime? DtConnected { get; set; }
        public DateTime DtModified { get; set; }
        public int ModifyCount { get; set; }
        public int? SecondsConnected { get; private set; }
        public int? Duration { get; set; }
        public int ResponceTimeInSeconds { get; set; }
        public string UserComId { get; set; }
        public string PartnerComId { get; set; }
        public ATTCallNumber PartnerCallNumber { get; set; }
        public string DisplayName { get; set; }
        public string Subject { get; set; }
        public string SessionId { get; set; }
        public Guid? ConferenceDbGuid { get; set; }
        public EfMemberRoles MemberRoles { get; set; }
        public int PartnerOrigin { get; set; }
        public int PartnerContactDbSource { get; set; }
        public Guid? FkPartnerJournalContact { get; set; }
        public Guid? FkPartnerUserContact { get; set; }
        public EfUserContact PartnerUserContact { get; private set; }
        public List<EfJournalEntry> ChildrenJournalEntries { get; set; }
        public EfJournalContact PartnerJournalContact => m_contacts.FirstOrDefault(x => x.ObjectGuid == FkPartnerJournalContact);

        /// <summary>A copy as the database keeps it, with copies of its children, contacts and call serial.</summary>
        internal EfJournalEntry Copy()
        {
            var copy = (EfJournalEntry)MemberwiseClone();
            copy.m_contacts = m_contacts.Select(x => x.Copy()).ToList();
            copy.CallSerial = CallSerial?.Clone();
            copy.ChildrenJournalEntries = ChildrenJournalEntries?.Select(x => x.Copy()).ToList();
            return copy;
        }

        public void AddJournalContact(EfJournalContact a_contact)
        {
            if (!m_contacts.Contains(a_contact))
                m_contacts.Add(a_contact);
        }

        /// <summary>Connected seconds are kept when there was talk time or the caller says connected.</summary>
        public void SetSecondsConnected(TimeSpan a_span, bool a_connected)
        {
            SecondsConnected = a_span > TimeSpan.Zero || a_connected ? (int)Math.Max(0, Math.Round(a_span.TotalSeconds)) : (int?)null;
        }

        /// <summary>Direction, times, partner and the journal state as the call serial shows them.</summary>
        public void SetValuesFromCallSerial(ATTCallSerial a_serial)
        {
            if (a_serial == null)
                return;
            bool incoming = (a_serial.Flags & enumCallStateFlags.Incoming) != 0;
            bool connected = (a_serial.StateHistory & enumCallStates.Connected) != 0 || (a_serial.Flags & enumCallStateFlags.Connected) != 0;
            IncomingCall = incoming;
            if (a_serial.TimeStarted != DateTime.MinValue)
                TimeStarted = a_serial.TimeStarted;
            DtConnected = a_serial.TimeConnected != DateTime.MinValue ? a_serial.TimeConnected : (DateTime?)null;
            SetSecondsConnected(a_serial.TimeSpanConnected, connected);
            PartnerCallNumber = a_serial.PartnerParty.Number;
            if (PartnerOrigin == 0 && !PartnerCallNumber.IsEmpty && !PartnerCallNumber.IsExternal)
                PartnerOrigin = (int)EJEPartnerOrigin.LocalNetwork;

            ATComStateEnum state;
            if (!incoming)
                state = connected ? ATComStateEnum.CallFinished : ATComStateEnum.CallNotReached;
            else if ((a_serial.Flags & enumCallStateFlags.PickedUpByOther) != 0)
                state = ATComStateEnum.OtherTeamMemberPickup;
            else if (connected)
                state = ATComStateEnum.CallAnswered;
            else if ((a_serial.Flags & enumCallStateFlags.Redirect) != 0)
                state = ATComStateEnum.RedirectionBusy;
            else if (a_serial.CallData?.GroupCallKey != null || a_serial.CallData?.GroupCallLines?.Count > 0)
                state = ATComStateEnum.Cms_MissedGroupCall;
            else
                state = ATComStateEnum.COMSTATE_MISSED;
            ComState = (int)state;
        }

        /// <summary>The journal joins the partner's user contact where the entry or a child links one.</summary>
        internal void ResolvePartnerUser()
        {
            ChildrenJournalEntries?.ForEach(x => x.ResolvePartnerUser());
            if (FkPartnerUserContact.HasValue && PartnerUserContact?.ObjectGuid != FkPartnerUserContact)
            {
                var users = Loader.ATLoaderServices.GetObject(Loader.ATLoaderServices.ModuleIdAtlas, Loader.ATLoaderServices.ObjectNameUserManager) as User.IATUserManager;
                var name = users?.UserGetDisplayName(FkPartnerUserContact.Value, User.ATUserIncludeFlag.User, true);
                PartnerUserContact = new EfUserContact(FkPartnerUserContact.Value, name);
            }
        }
    }
}
