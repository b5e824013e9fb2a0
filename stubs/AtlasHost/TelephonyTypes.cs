// Stand-in for the host's telephony client library (CALBEREL.Atlas.Telephony), part 1: the enums,
// delegates and value types of calls, lines and virtual lines, the call numbers and parties, and
// the call serial (the snapshot of a call that the journal stores). Numbers the module's comments
// state are kept; where the module uses two names for one thing both are members with one value.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CALBEREL.Atlas.EfDataModel;

namespace CALBEREL.Atlas.Telephony
{
    [Flags]
    public enum enumCallStates
    {
        Idle = 0x1,
        Offered = 0x2,
        Alerting = 0x4,
        Ringback = 0x8,
        Connected = 0x10,
        CS_CONNECTED = Connected,
        Busy = 0x20,
        Onhold = 0x40,
        CS_CONFERENCED = 0x80,
        CS_TRANSFERRED = 0x100,
        Arrived = 0x200,
        Other = 0x400,
    }

    [Flags]
    public enum enumCallStateFlags
    {
        Incoming = 0x1,
        Inbound = Incoming,
        CSA_INCOMING = Incoming,
        Outgoing = 0x2,
        MasterCall = 0x4,
        CSA_CONF_MASTER = MasterCall,
        ChildCall = 0x8,
        Forwarded = 0x10,
        CSA_FORWARDED = Forwarded,
        CSA_FORWARDED_TO_EXTERNAL = 0x20,
        Redirect = 0x40,
        CSA_REDIRECTING = Redirect,
        CSA_REDIRECTING_TO_EXTERNAL = 0x80,
        Redirected = 0x100,
        CallCenter = 0x200,
        Isdn = 0x400,
        JabberCall = 0x800,

        // call mode: one value of the mode field
        ModeMask = 0xF000,
        TransferConsult = 0x1000,
        ModeRedirect = TransferConsult,
        ConferenceConsult = 0x2000,
        BridgeConsult = 0x3000,

        FirstOnhold = 0x10000,

        // first reason field: one value of the field, 0 = unknown
        CallStateReasonMask = 0xE0000,
        CSF_REASON1_UNKNOWN = 0,
        CSF_REASON1_BUSY = 0x20000,
        CSF_REASON1_TIMEOUT_NOANSWER = 0x40000,
        CSF_REASON1_LOCAL_HANGUP = 0x60000,
        CSF_REASON1_PARTNER_HANGUP = 0x80000,

        // second reason field (group/transfer outcome): bits, 0 = unknown
        CallStateReason2Mask = 0xFF00000,
        GroupMask = CallStateReason2Mask,
        CST_REASON2_UNKNOWN = 0,
        CST_REASON2_BUSY = 0x100000,
        CST_REASON2_TIMEOUT_NOANSWER = 0x200000,
        CST_REASON2_LOCAL_HANGUP = 0x400000,
        CST_REASON2_PARTNER_HANGUP = 0x800000,
        Connected = 0x1000000,
        Unscreened = 0x2000000,
        Intrusion = 0x4000000,
        PickedUpByOther = 0x8000000,

        ReasonMask = CallStateReasonMask | CallStateReason2Mask,
    }

    /// <summary>Redirect reasons, kept in a party's reason flags.</summary>
    public static class enumCallPartyRedirectReason
    {
        public const enumCallStateFlags Forwarded2 = (enumCallStateFlags)0x10000000;
    }

    [Flags]
    public enum enumCallNumbers
    {
        Partner = 0x1,
        CSA_PARTNER_NUMBER = Partner,
        SecondParty = Partner,
        CallerParty = Partner,
        UserAddress = 0x2,
        CSA_REDIRECTING_NUMBER = 0x4,
        CSA_REDIRECTION_NUMBER = 0x8,
        CallerLine = 0x10,
        MainParty = CallerLine,
        CalledParty = 0x20,
        ConnectedParty = 0x40,
        IncomingCaller = 0x80,
    }

    public static class Constants
    {
        public const int ATT_CALL_NUMBER_ALL_VALUE = 0xFF;
    }

    [Flags]
    public enum enumCallNumberFormat
    {
        IncludeNatPrefix = 0x1,
        NumberFormatLongLD = 0x2,
        NumberFormatTelchp = 0x4,
    }

    [Flags]
    public enum enumFeatures
    {
        None = 0,
        CSA_GROUP_FORWARD = 0x1,
        CSA_DIVERT_IMMEDIATE = 0x2,
        CSA_DIVERT_ON_BUSY = 0x4,
        CSA_FORWARD_ON_NO_ANSWER = 0x8,
        UserAction = 0x10,
        CallerPopup = UserAction,
        FMC_REDIRECT = 0x20,
        SrvInfo = 0x40,
    }

    public enum enumFeatureStates
    {
        eFeatureStateDeactivate = 0,
        On = 1,
        Accepted = 2,
    }

    [Flags]
    public enum ATTLineStates
    {
        Idle = 0x1,
        Reserved = 0x2,
        InUse = 0x4,
    }

    [Flags] public enum enumLineStates { }
    [Flags] public enum enumLineChange { }
    [Flags] public enum enumCallChange { }
    [Flags] public enum enumCallInfo { }
    public enum enumServiceChangeReason { }
    public enum enumTelErrors { }

    [Flags]
    public enum enumEventFilter
    {
        EF_LINE_STATE = 0x1,
        EF_CALL_STATE = 0x2,
        EF_CALL = 0x4,
    }

    [Flags]
    public enum enumTransferModes
    {
        Redirect = 0x1,
    }

    public enum enumSortMode
    {
        TimeStarted,
    }

    public enum enumVirtualLineType
    {
        ANY = 0,
        Line = 1,
        Call = 2,
        DynamicLine = 3,
        VLTYPE_FORWARDED_CALL = DynamicLine,
        VLTYPE_CONFERENCE = 4,
        SYSTEM = 5,
    }

    [Flags]
    public enum enumVirtualLineFlags
    {
        VLFLAGS_CONFERENCE = 0x1,
    }

    /// <summary>State bits kept in a virtual line's flags.</summary>
    public static class ATTVirtualLineStateFlags
    {
        public const enumVirtualLineFlags NoRequest = (enumVirtualLineFlags)0x100;
        public const enumVirtualLineFlags Offline = (enumVirtualLineFlags)0x200;
        public const enumVirtualLineFlags GotConfiguration = (enumVirtualLineFlags)0x400;
    }

    [Flags]
    public enum enumVirtualLineChange
    {
        NUMBER = 0x1,
        MSN = 0x2,
        PASSWORD = 0x4,
    }

    public enum ATTInternalNumberType
    {
        ATTIN_UNKNOWN = 0,
        None = ATTIN_UNKNOWN,
        ATTIN_VOICEMAIL = 1,
        VoiceMail = ATTIN_VOICEMAIL,
        Voicemail = ATTIN_VOICEMAIL,
        ATTIN_CONFERENCE = 2,
        ATTIN_ALLDEVICES = 3,
        ATTIN_CALLCENTER = 4,
        Phone = 5,
    }

    [Flags]
    public enum JRNCallEntriesFilter
    {
        Off = 0,
        Insert = 0x1,
        Updated = 0x2,
        Found = 0x4,
        Pending = 0x8,
        OutgoingCallBackNumberMatch = 0x10,
        CallFilterOutbound = 0x20,
    }

    public delegate void JRNOnCallEntriesChangeEventHandler(ATGuid a_guidUser, EfJournalEntry a_entry, DateTime a_minLastUpdate);
    public delegate System.Threading.Tasks.Task<bool> ATTCallNumberFilter(ATTCallNumber a_number);

    public delegate void ATTOnConnectEventHandler(IATTConnection a_connection);
    public delegate void ATTOnDisconnectEventHandler(IATTConnection a_connection, enumServiceChangeReason a_reason);
    public delegate void ATTOnVirtualLineAddEventHandler(IATTConnection a_connection, IATTVirtualLine a_virtualLine, enumServiceChangeReason a_reason);
    public delegate void ATTOnVirtualLineRemoveEventHandler(IATTConnection a_connection, IATTVirtualLine a_virtualLine, enumServiceChangeReason a_reason);
    public delegate void ATTOnVirtualLineChangeEventHandler(IATTVirtualLine a_virtualLine, enumVirtualLineChange a_change);
    public delegate void ATTOnVirtualLineDeinitEventHandler(IATTVirtualLine a_virtualLine, enumServiceChangeReason a_reason);
    public delegate void ATTOnCallNewEventHandler(IATTLine a_line, IATTCall a_call);
    public delegate void ATTOnLineCloseEventHandler(IATTLine a_line, enumTelErrors a_error, string a_text, enumServiceChangeReason a_reason);
    public delegate void ATTOnLineChangeEventHandler(IATTLine a_line, enumLineStates a_newState, enumLineStates a_oldState, enumLineChange a_change, enumFeatures a_changedFeatures);
    public delegate void ATTOnCallChangeEventHandler(IATTCall a_call, enumCallStates a_newState, enumCallStates a_oldState, enumCallStateFlags a_newFlags, enumCallStateFlags a_oldFlags, enumCallChange a_change, enumCallNumbers a_changedNumbers, enumCallInfo a_changedInfos);

    /// <summary>The states and flags a call has had so far.</summary>
    public struct ATTCallHistory
    {
        public ATTCallHistory(enumCallStates a_states, enumCallStateFlags a_flags)
        {
            States = a_states;
            Flags = a_flags;
        }

        public enumCallStates States { get; }
        public enumCallStateFlags Flags { get; }

        public static enumCallStates operator &(ATTCallHistory a_history, enumCallStates a_states) => a_history.States & a_states;
        public static enumCallStateFlags operator &(ATTCallHistory a_history, enumCallStateFlags a_flags) => a_history.Flags & a_flags;
    }

    /// <summary>Location rules for numbers of a service; numbers of one service compare as equals.</summary>
    public class CnoServiceClass
    {
    }

    public static class ATTLocalize
    {
        public static enumCallNumberFormat DefaultCallNumberFormat => enumCallNumberFormat.IncludeNatPrefix;
    }

    /// <summary>A phone number, kept as its digits with an optional leading '+'.</summary>
    public class ATTCallNumber
    {
        public static readonly ATTCallNumber Empty = new ATTCallNumber("");

        readonly string m_digits;

        public ATTCallNumber(string a_number) : this(a_number, null) { }

        public ATTCallNumber(string a_number, CnoServiceClass a_cnoService)
        {
            var text = (a_number ?? "").Trim();
            var digits = new StringBuilder();
            foreach (var c in text)
            {
                if (char.IsDigit(c) || (c == '+' && digits.Length == 0) || c == '*' || c == '#')
                    digits.Append(c);
            }
            m_digits = digits.ToString();
        }

        public bool IsEmpty => m_digits.Length == 0;

        /// <summary>Numbers with a '+' or a leading 0 go out to the public network.</summary>
        public bool IsExternal => m_digits.StartsWith("+") || m_digits.StartsWith("0");

        public string DisplayNumber => m_digits;

        public string GetCallNumber() => m_digits;

        public string GetCallNumber(enumCallNumberFormat a_format) => m_digits;

        /// <summary>Exact compares all digits; otherwise a leading '+' and zeros are ignored.</summary>
        public bool Compare(string a_number, bool a_exact, CnoServiceClass a_cnoService = null)
        {
            var other = new ATTCallNumber(a_number);
            if (IsEmpty || other.IsEmpty)
                return false;
            return a_exact ? m_digits == other.m_digits : Significant(m_digits) == Significant(other.m_digits);
        }

        static string Significant(string a_digits) => a_digits.TrimStart('+').TrimStart('0');

        public static bool IsNullOrEmpty(ATTCallNumber a_number) => ReferenceEquals(a_number, null) || a_number.IsEmpty;

        public static ATUri ToUri(ATTCallNumber a_number) => ToUri(a_number, false, false);

        public static ATUri ToUri(ATTCallNumber a_number, bool a_includeEmpty, bool a_normalize) => IsNullOrEmpty(a_number) && !a_includeEmpty ? ATUri.Empty : new ATUri(ATUri.UriKind.TelUri, a_number?.m_digits ?? "");

        public override bool Equals(object a_obj) => a_obj is ATTCallNumber other && other.m_digits == m_digits;
        public override int GetHashCode() => m_digits.GetHashCode();
        public static bool operator ==(ATTCallNumber a, ATTCallNumber b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ATTCallNumber a, ATTCallNumber b) => !(a == b);
        public override string ToString() => m_digits;
    }

    public class ATTCallParty
    {
        public ATTCallParty(enumCallNumbers a_type, ATTCallNumber a_number, string a_name, enumCallStateFlags a_reason)
        {
            PartyType = a_type;
            Number = a_number ?? ATTCallNumber.Empty;
            Name = a_name;
            Reason = a_reason;
        }

        public enumCallNumbers PartyType { get; }
        public ATTCallNumber Number { get; }
        public string Name { get; }
        public enumCallStateFlags Reason { get; }

        /// <summary>The name found for the number in the directory.</summary>
        public string ExternalName { get; set; }

        internal ATTCallParty As(enumCallNumbers a_type) => new ATTCallParty(a_type, Number, Name, Reason) { ExternalName = ExternalName };

        public override string ToString() => string.IsNullOrEmpty(Name) ? Number.DisplayNumber : $"{Name} ({Number.DisplayNumber})";
    }

    public class ATTCallData
    {
        public bool IsPredictiveMakeCall { get; set; }
        public string GroupCallKey { get; set; }
        public ATGuidCollection GroupCallLines { get; set; } = new ATGuidCollection();
        public ATGuidCollection RedirectingLines { get; set; } = new ATGuidCollection();
        public ATGuidCollection RedirectionLines { get; set; } = new ATGuidCollection();
        public ATGuidCollection LineLines { get; set; } = new ATGuidCollection();

        public ATTCallData Clone() => new ATTCallData
        {
            IsPredictiveMakeCall = IsPredictiveMakeCall,
            GroupCallKey = GroupCallKey,
            GroupCallLines = GroupCallLines?.Clone(),
            RedirectingLines = RedirectingLines?.Clone(),
            RedirectionLines = RedirectionLines?.Clone(),
            LineLines = LineLines?.Clone(),
        };
    }

    public class ATTAgentInfo
    {
        public ATTAgentInfo(ATGuid a_agent, ATGuid a_journalGuid)
        {
            AgentGuid = a_agent;
            JournalGuid = a_journalGuid;
        }

        public ATGuid AgentGuid { get; }
        public ATGuid? JournalGuid { get; }

        public override string ToString() => $"agent {AgentGuid}";
    }

    public class ATTAgentInfoList : List<ATTAgentInfo>
    {
        public ATTAgentInfoList(IEnumerable<ATTAgentInfo> a_agents) : base(a_agents) { }
    }

    /// <summary>A later call that answered an earlier one, recorded on the earlier call.</summary>
    public class ATTCallFollowUp
    {
        public ATTCallFollowUp(ATGuid a_callGuid, DateTime a_timeStarted, TimeSpan a_timeSpanConnected, (ATGuid User, string Name)? a_user, ATGuid a_journalGuid, enumCallStateFlags a_flags, string a_callHistory)
        {
            CallGuid = a_callGuid;
            TimeStarted = a_timeStarted;
            TimeSpanConnected = a_timeSpanConnected;
            User = a_user;
            CallHistory = a_callHistory;
        }

        public ATGuid CallGuid { get; }
        public DateTime TimeStarted { get; }
        public TimeSpan TimeSpanConnected { get; }
        public (ATGuid User, string Name)? User { get; }
        public string CallHistory { get; }

        public override string ToString() => $"follow-up {CallHistory} {TimeStarted:HH:mm:ss} {(int)TimeSpanConnected.TotalSeconds}s" + (User.HasValue ? $" by {User.Value.Name}" : "");
    }

    /// <summary>Serial flags of a call serial that the configuration knows.</summary>
    public static class ATTConfigEnums
    {
        public static class ATTCallSerialFlags
        {
            public const enumCallStateFlags CallSerialFlagsClientMultiMediaLine = (enumCallStateFlags)0x20000000;
        }
    }

    /// <summary>A call as it stood when it was taken: the record the journal keeps.</summary>
    public class ATTCallSerial
    {
        Dictionary<enumCallNumbers, List<ATTCallParty>> m_parties = new Dictionary<enumCallNumbers, List<ATTCallParty>>();
        List<ATTCallFollowUp> m_followUps = new List<ATTCallFollowUp>();

        public ATTCallSerial(enumCallNumberFormat a_format) { }

        public ATGuid Guid { get; set; }
        public string CallID { get; set; }
        public enumCallStates State { get; set; }
        public enumCallStates StateHistory { get; set; }
        public enumCallStateFlags Flags { get; set; }
        public enumCallStateFlags FlagsHistory { get; set; }
        public DateTime TimeStarted { get; set; }
        public DateTime TimeConnected { get; set; }
        public DateTime TimeFinished { get; set; }
        public TimeSpan TimeSpanConnected { get; set; }
        public string LineAddress { get; set; }
        public ATTCallNumber LineAddressNumber { get; set; } = ATTCallNumber.Empty;
        public string LineName { get; set; }
        public string ProviderInfo { get; set; }
        public ATTCallData CallData { get; set; } = new ATTCallData();
        public ATTAgentInfoList Agents { get; set; }
        public IReadOnlyList<ATTCallFollowUp> FollowUp => m_followUps;

        internal bool FmcLine { get; set; }

        public bool IsFmcLine() => FmcLine;

        public ATTCallParty PartnerParty => Last(enumCallNumbers.Partner);
        public ATTCallParty RedirectingParty => Last(enumCallNumbers.CSA_REDIRECTING_NUMBER);
        public ATTCallParty RedirectionParty => Last(enumCallNumbers.CSA_REDIRECTION_NUMBER);
        public ATTCallParty LineParty => Last(enumCallNumbers.CallerLine);

        /// <summary>The latest party of a type, or an empty party when there is none.</summary>
        ATTCallParty Last(enumCallNumbers a_type) => GetCallParty(a_type, true) ?? new ATTCallParty(a_type, ATTCallNumber.Empty, null, 0);

        public ATTCallParty GetCallParty(enumCallNumbers a_type, bool a_exact)
        {
            return m_parties.TryGetValue(a_type, out var list) && list.Count > 0 ? list[list.Count - 1] : null;
        }

        /// <summary>Replaces the parties of the type with this one.</summary>
        public void SetCallParty(ATTCallParty a_party, enumCallNumbers? a_type = null)
        {
            var type = a_type ?? a_party.PartyType;
            m_parties[type] = new List<ATTCallParty> { a_party.PartyType == type ? a_party : a_party.As(type) };
        }

        public void SetCallParty(ATTCallNumber a_number, enumCallNumbers a_type) => SetCallParty(new ATTCallParty(a_type, a_number, null, 0));

        /// <summary>Adds a further hop, e.g. a second forwarding, keeping the earlier ones.</summary>
        internal void AddCallParty(ATTCallParty a_party)
        {
            if (!m_parties.TryGetValue(a_party.PartyType, out var list))
                m_parties[a_party.PartyType] = list = new List<ATTCallParty>();
            list.Add(a_party);
        }

        public int RemoveCallParty(enumCallNumbers a_type) => RemoveCallParty(a_type, x => true);

        public int RemoveCallParty(enumCallNumbers a_type, Func<ATTCallParty, bool> a_match)
        {
            return m_parties.TryGetValue(a_type, out var list) ? list.RemoveAll(x => a_match(x)) : 0;
        }

        /// <summary>Adds a follow-up; with a_unique a second one for the same call is refused.</summary>
        public bool AddFollowUp(ATTCallFollowUp a_followUp, bool a_unique)
        {
            if (a_unique && m_followUps.Any(x => x.CallGuid == a_followUp.CallGuid))
                return false;
            m_followUps.Add(a_followUp);
            return true;
        }

        /// <summary>A short text of who called whom and where the call went.</summary>
        public string FormatCallHistory()
        {
            var text = new StringBuilder();
            text.Append((Flags & enumCallStateFlags.Incoming) != 0 ? "from " : "to ");
            text.Append(PartnerParty);
            if (!RedirectingParty.Number.IsEmpty)
                text.Append(", forwarded by ").Append(RedirectingParty);
            if (!RedirectionParty.Number.IsEmpty)
                text.Append(", redirected to ").Append(RedirectionParty);
            return text.ToString();
        }

        public ATTCallSerial Clone()
        {
            var copy = (ATTCallSerial)MemberwiseClone();
            copy.m_parties = m_parties.ToDictionary(x => x.Key, x => x.Value.ToList());
            copy.m_followUps = m_followUps.ToList();
            copy.CallData = CallData?.Clone();
            return copy;
        }

        public override string ToString() => $"call {CallID} on {LineAddress} {State} {Flags} {FormatCallHistory()}";
    }
}
