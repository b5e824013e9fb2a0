// Stand-in for the host's conference telephony (CALBEREL.Atlas.Telephony.Conference): the SYSTEM
// conference line with its rooms and members, and their events; plus the conference database and
// conversation manager contracts (CALBEREL.Atlas.Conference) with small in-memory servers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALBEREL.Atlas.Telephony.Conference;

namespace CALBEREL.Atlas.Telephony.Conference
{
    public enum enumConferenceRoomStates
    {
        CONFERENCE_ROOM_FINISHED = 1,
    }

    public enum enumConferenceMemberStates
    {
        Connected = 0,
        Removed = 1,
    }

    [Flags]
    public enum enumConferenceMemberStateFlags
    {
        Moderator = 0x1,
        Admin = 0x2,
        XPhoneMCU = 0x4,
        Hidden = 0x8,
    }

    [Flags]
    public enum ATTConferenceMemberStates
    {
        Connected = 0x1,
        Call_Lost = 0x2,
        Removed = 0x4,
    }

    public class ATTConferenceRoomEventArgs : EventArgs
    {
        public ATTConferenceRoomEventArgs(ATTConferenceRoom a_room, enumConferenceRoomStates a_new)
        {
            Room = a_room;
            NewState = a_new;
        }

        public ATTConferenceRoom Room { get; }
        public enumConferenceRoomStates NewState { get; }
    }

    public class ATTConferenceMemberEventArgs : EventArgs
    {
        public ATTConferenceMemberEventArgs(ATTConferenceMember a_member, enumConferenceMemberStates a_oldState, enumConferenceMemberStates a_newState, enumConferenceMemberStateFlags a_oldFlags, enumConferenceMemberStateFlags a_newFlags)
        {
            Member = a_member;
            OldState = a_oldState;
            NewState = a_newState;
            OldStateFlags = a_oldFlags;
            NewStateFlags = a_newFlags;
        }

        public ATTConferenceMember Member { get; }
        public enumConferenceMemberStates OldState { get; }
        public enumConferenceMemberStates NewState { get; }
        public enumConferenceMemberStateFlags OldStateFlags { get; }
        public enumConferenceMemberStateFlags NewStateFlags { get; }
        public enumConferenceMemberStateFlags ChangedStateFlags => OldStateFlags ^ NewStateFlags;
    }

    /// <summary>A conference line: the SYSTEM one holds the rooms, users see it under the same guid.</summary>
    public class ATTConferenceLine : IATTLineInfo
    {
        readonly List<ATTConferenceRoom> m_rooms = new List<ATTConferenceRoom>();

        internal ATTConferenceLine(ATGuid a_guid, string a_name, IATTVirtualLine a_vline)
        {
            Guid = a_guid;
            Name = a_name;
            VirtualLine = a_vline;
        }

        public ATGuid Guid { get; }
        public string Name { get; }
        public string ProviderInfo => "conference";
        public IATTVirtualLine VirtualLine { get; }
        public bool IsOpen { get; private set; }

        public event EventHandler<ATEventArg<ATTConferenceRoom>> OnRoomAdd;
        public event EventHandler<ATEventArg<enumServiceChangeReason>> OnLineClose;

        public Task OpenAsync(object a_context)
        {
            IsOpen = true;
            return Task.FromResult(0);
        }

        public Task CloseAsync(object a_context)
        {
            IsOpen = false;
            OnLineClose?.Invoke(this, new ATEventArg<enumServiceChangeReason>(default(enumServiceChangeReason)));
            return Task.FromResult(0);
        }

        internal void Reset()
        {
            IsOpen = false;
            OnRoomAdd = null;
            OnLineClose = null;
        }

        public ATTConferenceRoom AddRoom(string a_subject, ATGuid a_dbGuid)
        {
            var room = new ATTConferenceRoom(this, a_subject, a_dbGuid);
            lock (m_rooms)
                m_rooms.Add(room);
            if (IsOpen)
                OnRoomAdd?.Invoke(this, new ATEventArg<ATTConferenceRoom>(room));
            return room;
        }

        public override string ToString() => $"{Name} ({VirtualLine})";
    }

    public class ATTConferenceRoom
    {
        internal ATTConferenceRoom(ATTConferenceLine a_line, string a_subject, ATGuid a_dbGuid)
        {
            Line = a_line;
            Guid = ATGuid.NewGuid();
            DBGuid = a_dbGuid;
            Subject = a_subject;
            MemberPin = (Math.Abs(Guid.GetHashCode()) % 1000000).ToString("D6");
            TimeStarted = DateTime.UtcNow;
            TimeFinished = DateTime.MinValue;
        }

        public ATTConferenceLine Line { get; }
        public ATGuid Guid { get; }
        public ATGuid DBGuid { get; }
        public string Subject { get; }
        public string MemberPin { get; }
        public DateTime TimeStarted { get; }
        public DateTime TimeFinished { get; private set; }
        public List<ATTConferenceMember> Members { get; } = new List<ATTConferenceMember>();
        public object Tag { get; set; }

        public event EventHandler<ATTConferenceRoomEventArgs> OnRoomChange;
        public event EventHandler<ATEventArg<ATTConferenceMember>> OnMemberAdd;

        public ATTConferenceMember AddMember(ATTConferenceMember a_member)
        {
            a_member.Join(this);
            lock (Members)
                Members.Add(a_member);
            OnMemberAdd?.Invoke(this, new ATEventArg<ATTConferenceMember>(a_member));
            return a_member;
        }

        /// <summary>The room closes: remaining members are removed, then the room is finished.</summary>
        public void Finish()
        {
            TimeFinished = DateTime.UtcNow;
            foreach (var member in Members.ToList().Where(x => !x.IsIdle))
                member.Change(enumConferenceMemberStates.Removed, 0, 0);
            OnRoomChange?.Invoke(this, new ATTConferenceRoomEventArgs(this, enumConferenceRoomStates.CONFERENCE_ROOM_FINISHED));
        }

        internal void Remove(ATTConferenceMember a_member)
        {
            lock (Members)
                Members.Remove(a_member);
        }
    }

    public class ATTConferenceMember
    {
        DateTime? m_connected;
        TimeSpan m_period;

        public ATTConferenceMember(string a_name, ATTCallNumber a_number, ATGuid? a_userId)
        {
            Guid = ATGuid.NewGuid();
            Name = a_name;
            CallerFromNumber = a_number;
            UserId = a_userId;
            UserXmpp = ATUri.Empty;
        }

        public ATGuid Guid { get; }
        public ATGuid DBGuid { get; set; }
        public ATGuid? UserId { get; }
        public bool IsXPhoneUserGuid => UserId.HasValue;
        public string Name { get; }
        public ATTCallNumber CallerFromNumber { get; }
        public ATUri UserXmpp { get; set; }
        public string DnReference { get; set; }
        public bool IsOrganizer { get; set; }
        public ATTConferenceRoom Room { get; private set; }
        public enumConferenceMemberStates State { get; private set; }
        public enumConferenceMemberStateFlags StateFlags { get; private set; }
        public ATTConferenceMemberStates StateHistory { get; private set; }
        public DateTime TimeStarted { get; private set; }
        public bool IsIdle => State == enumConferenceMemberStates.Removed;
        public bool IsHidden => (StateFlags & enumConferenceMemberStateFlags.Hidden) != 0;

        /// <summary>The time the member was connected to the room so far.</summary>
        public TimeSpan ParticipationPeriod => m_period + (m_connected.HasValue ? DateTime.UtcNow - m_connected.Value : TimeSpan.Zero);

        public event EventHandler<ATTConferenceMemberEventArgs> OnMemberChange;

        internal void Join(ATTConferenceRoom a_room)
        {
            Room = a_room;
            TimeStarted = DateTime.UtcNow;
            m_connected = TimeStarted;
            State = enumConferenceMemberStates.Connected;
            StateHistory |= ATTConferenceMemberStates.Connected;
        }

        /// <summary>Moves the member to a state and sets or clears flags, raising one change event.</summary>
        public void Change(enumConferenceMemberStates a_state, enumConferenceMemberStateFlags a_set, enumConferenceMemberStateFlags a_clear, bool a_callLost = false)
        {
            var oldState = State;
            var oldFlags = StateFlags;
            if (a_state == enumConferenceMemberStates.Removed && m_connected.HasValue)
            {
                m_period += DateTime.UtcNow - m_connected.Value;
                m_connected = null;
                StateHistory |= ATTConferenceMemberStates.Removed | (a_callLost ? ATTConferenceMemberStates.Call_Lost : 0);
            }
            State = a_state;
            StateFlags = (StateFlags & ~a_clear) | a_set;
            OnMemberChange?.Invoke(this, new ATTConferenceMemberEventArgs(this, oldState, State, oldFlags, StateFlags));
            if (a_state == enumConferenceMemberStates.Removed)
                Room.Remove(this);
        }

        public override string ToString() => Name;
    }

    /// <summary>A member as set up for a stored conference.</summary>
    public class ATTSetupConferenceMember
    {
        public ATGuid DBGuid { get; set; }
        public string DisplayName { get; set; }
        public string XpXmppAddress { get; set; }
        public List<ATUri> EmailAddresses { get; set; } = new List<ATUri>();
    }
}

namespace CALBEREL.Atlas.Conference
{
    public interface IConferenceContract
    {
        Task<Tuple<bool, List<ATTSetupConferenceMember>>> TryGetConferenceAsync(ATGuid a_dbGuid, bool a_withRecurrences, bool fillDnReference);
    }

    /// <summary>The conference database: stored conferences and their set-up members.</summary>
    public class ATConferenceDatabase : IConferenceContract
    {
        readonly Dictionary<ATGuid, List<ATTSetupConferenceMember>> m_conferences = new Dictionary<ATGuid, List<ATTSetupConferenceMember>>();

        public void AddMember(ATGuid a_dbGuid, ATTSetupConferenceMember a_member)
        {
            lock (m_conferences)
            {
                if (!m_conferences.TryGetValue(a_dbGuid, out var members))
                    m_conferences[a_dbGuid] = members = new List<ATTSetupConferenceMember>();
                members.Add(a_member);
            }
        }

        public Task<Tuple<bool, List<ATTSetupConferenceMember>>> TryGetConferenceAsync(ATGuid a_dbGuid, bool a_withRecurrences, bool fillDnReference)
        {
            lock (m_conferences)
            {
                var found = m_conferences.TryGetValue(a_dbGuid, out var members);
                return Task.FromResult(Tuple.Create(found, found ? members.ToList() : null));
            }
        }
    }

    public class ATConversationId
    {
        public ATConversationId(string a_chatId) { ChatId = a_chatId; }
        public string ChatId { get; }
    }

    public interface IConversationManagerContract
    {
        ATConversationId FindConversationIdByRoom(ATGuid a_room);
    }

    /// <summary>The conversation manager: the chat that belongs to each conference room.</summary>
    public class ATConversationManager : IConversationManagerContract
    {
        readonly Dictionary<ATGuid, string> m_chats = new Dictionary<ATGuid, string>();

        public void SetChat(ATGuid a_room, string a_chatId)
        {
            lock (m_chats)
                m_chats[a_room] = a_chatId;
        }

        public ATConversationId FindConversationIdByRoom(ATGuid a_room)
        {
            lock (m_chats)
                return m_chats.TryGetValue(a_room, out var chat) ? new ATConversationId(chat) : null;
        }
    }
}
