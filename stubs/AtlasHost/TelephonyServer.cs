// Stand-in for the host's telephony server and its client library (CALBEREL.Atlas.Telephony),
// part 2: the connection with its virtual lines, lines and calls, held in memory by ATTServer and
// changed by the host's example, which raises the events a real server raises (new call, then
// call changes with old and new state and flags); number types, option strings and the abstract
// Telephony object a module hands out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Telephony.Conference;
using CALBEREL.Atlas.Telephony.Fmc;

namespace CALBEREL.Atlas.Telephony
{
    /// <summary>The object a telephony module hands to clients for journal change events.</summary>
    public abstract class Telephony
    {
        public abstract void RegisterEvent(JRNCallEntriesFilter a_filter, JRNOnCallEntriesChangeEventHandler a_delegate);
        public abstract void UnregisterEvent(JRNOnCallEntriesChangeEventHandler a_delegate);
        public abstract void KeepAlive();
    }

    public class ATTLicense
    {
        public ATTLicense(string a_name, string a_function, string a_file, int a_line) { }
    }

    public class ATTEventFilter
    {
        public int AgentChangeFilter { get; set; }
        public int PhoneChangeFilter { get; set; }
        public enumLineChange LineChangeFilter { get; set; }
        public enumFeatures FeatureFilter { get; set; }
        public enumEventFilter EventFilter { get; set; }
        public enumCallChange CallChangeFilter { get; set; }
        public enumCallNumbers CallNumberFilter { get; set; }
        public enumCallInfo CallInfoFilter { get; set; }
    }

    public class ATTCallList : List<IATTCall>
    {
        public ATTCallList(IEnumerable<IATTCall> a_calls) : base(a_calls) { }
    }

    public interface IATTLineInfo
    {
        ATGuid Guid { get; }
        string Name { get; }
        string ProviderInfo { get; }
        IATTVirtualLine VirtualLine { get; }
    }

    public interface IATTLine : IATTLineInfo
    {
        string Address { get; }
        ATTCallNumber AddressNumber { get; }
        bool IsOpen { get; }
        bool IsInService { get; }
        ATTLineStates State { get; }
        enumFeatures Features { get; }
        int Count { get; }
        object Tag { get; set; }
        ATTCallList CallList { get; }
        event ATTOnCallNewEventHandler OnCallNew;
        event ATTOnLineCloseEventHandler OnLineClose;
        event ATTOnLineChangeEventHandler OnLineChange;
        void Open(ATTEventFilter a_filter, object a_context);
        void Close(object a_context);
        ATTCallList Calls(enumSortMode a_sortMode, bool a_ascending);
        IATTCall Find(ATGuid a_guid);
        enumFeatureStates GetFeatureData(enumFeatures a_feature, out string a_data);
        void SetFeatureData(enumFeatures a_feature, enumFeatureStates a_state, string a_data);
        void SetFeature(enumFeatures a_feature, enumFeatureStates a_state);
    }

    public interface IATTVirtualLine
    {
        ATGuid Guid { get; }
        string Name { get; }
        ATGuid Parent { get; }
        bool ParentUser { get; }
        enumVirtualLineType Type { get; }
        enumVirtualLineFlags Flags { get; }
        ATTFmcDeviceConfig FmcDeviceConfig { get; }
        bool IsInitialized { get; }
        int Count { get; }
        IATTLine this[int a_index] { get; }
        IATTLineInfo GetAt(int a_index);
        T GetAt<T>(int a_index) where T : class, IATTLineInfo;
        IATTLine Find(ATGuid a_guid);
        T Find<T>(ATGuid a_guid) where T : class, IATTLineInfo;
        bool Contains(IATTLine a_line);
        void Init(bool a_openLines, bool a_reportCalls, bool a_async, object a_context);
        void Deinit(object a_context);
        event ATTOnVirtualLineChangeEventHandler OnVirtualLineChange;
        event ATTOnVirtualLineDeinitEventHandler OnVirtualLineDeinit;
        event EventHandler<ATEventArg<IATTLineInfo>> OnLineAddEx;
        event EventHandler<ATEventArg<IATTLineInfo>> OnLineRemoveEx;
    }

    public interface IATTCall
    {
        ATGuid Guid { get; }
        string CallID { get; }
        IATTLine Line { get; }
        enumCallStates State { get; }
        ATTCallHistory StateHistory { get; }
        enumCallStateFlags Flags { get; }
        enumCallStateFlags FlagsHistory { get; }
        DateTime TimeStarted { get; }
        DateTime TimeConnected { get; }
        TimeSpan TimeSpanConnected { get; }
        enumTransferModes TransferModes { get; }
        ATTCallData CallData { get; }
        IEnumerable<ATTCallNumber> PartnerNumberHistory { get; }
        object Tag { get; set; }
        event ATTOnCallChangeEventHandler OnCallChange;
        ATTCallNumber CallNumber(enumCallNumbers a_type);
        ATTCallParty CallParty(enumCallNumbers a_type);
        ATTCallSerial SnapShot(enumCallNumberFormat a_format);
        Task<ATTCallNumber> GetValidPartnerNumberFromHistoryAsync(ATTCallNumberFilter a_filter);
        ATTCallParty GetPartnerPartyFromHistory(ATTCallNumber a_number);
        DateTime? GetConfernceStartTime();
        void Pickup();
        void TransferRedirect(ATTCallNumber a_destination, object a_context);
    }

    public interface IATTConnection
    {
        bool IsConnected { get; }
        int Count { get; }
        IATTVirtualLine this[int a_index] { get; }
        event ATTOnConnectEventHandler OnConnect;
        event ATTOnDisconnectEventHandler OnDisconnect;
        event ATTOnVirtualLineAddEventHandler OnVirtualLineAdd;
        event ATTOnVirtualLineRemoveEventHandler OnVirtualLineRemove;
        Task ConnectAsync(object a_context);
        void Disconnect(object a_context);
        IATTVirtualLine Find(ATGuid a_guid);
        ArrayList Query(ATGuid a_user, enumVirtualLineType a_type);
        ArrayList Query(bool a_includeInner, bool a_includePredefined, enumVirtualLineType a_type);
    }

    public static class ATTLineExtensions
    {
        public static bool IsConfernceLine(this IATTLineInfo a_line) => a_line is ATTConferenceLine;

        public static bool IsFmcLine(this IATTLine a_line) => (a_line as ATTLine)?.FmcDevicePartnerNumbers != null;

        /// <summary>The line's FMC feature, or null when the line has none.</summary>
        public static ATTFeatureFmc GetFeatureFmc(this IATTLine a_line)
        {
            var numbers = (a_line as ATTLine)?.FmcDevicePartnerNumbers;
            return numbers == null ? null : new ATTFeatureFmc(numbers);
        }
    }

    public static class ATTSrvRoot
    {
        public static IATTConnection NewConnection(ATServerObjects a_objects, ATTLicense a_license, Hashtable a_config, IATLog a_log)
        {
            var server = a_objects.Get<ATTServer>() ?? throw new InvalidOperationException("no telephony server");
            return new ATTConnection(server, a_config != null && "true".Equals(a_config["EnableSystemLine"] as string, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ATTAdmin
    {
        readonly ATServerObjects m_objects;

        public ATTAdmin(ATServerObjects a_objects) { m_objects = a_objects; }

        public ATTInternalNumberType GetNumberType(ATTCallNumber a_number)
        {
            var server = m_objects.Get<ATTServer>() ?? throw new InvalidOperationException("no telephony server");
            return server.GetNumberType(a_number);
        }
    }

    public class ATTService : IDisposable
    {
        public ATTService(ATServerObjects a_objects) { }

        public CnoServiceClass GetCnoService(ATGuid a_guid) => new CnoServiceClass();

        public void Dispose() { }
    }

    /// <summary>Client helpers: a millisecond tick count and option strings (Key=Value;...).</summary>
    public static class ATTCltRoot
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static long TickCount => s_clock.ElapsedMilliseconds;

        static string Escape(string a_value)
        {
            var text = new StringBuilder();
            foreach (var c in a_value ?? "")
            {
                switch (c)
                {
                    case '\\': text.Append("\\\\"); break;
                    case ';': text.Append("\\;"); break;
                    case '\n': text.Append("\\n"); break;
                    default: text.Append(c); break;
                }
            }
            return text.ToString();
        }

        /// <summary>Splits an option string into its keys and unescaped values.</summary>
        public static IEnumerable<KeyValuePair<string, string>> ParseOptions(string a_data)
        {
            var item = new StringBuilder();
            var data = a_data ?? "";
            for (int i = 0; i <= data.Length; i++)
            {
                if (i == data.Length || data[i] == ';')
                {
                    var text = item.ToString();
                    item.Clear();
                    int eq = text.IndexOf('=');
                    if (eq > 0)
                        yield return new KeyValuePair<string, string>(text.Substring(0, eq), text.Substring(eq + 1));
                }
                else if (data[i] == '\\' && i + 1 < data.Length)
                {
                    i++;
                    item.Append(data[i] == 'n' ? '\n' : data[i]);
                }
                else
                {
                    item.Append(data[i]);
                }
            }
        }

        public static string GetOptionString(string a_data, string a_key) => ParseOptions(a_data).Where(x => x.Key == a_key).Select(x => x.Value).FirstOrDefault();

        public static int GetOptionInt(string a_data, string a_key) => int.TryParse(GetOptionString(a_data, a_key), out var value) ? value : 0;

        public static void AddOptionString(ref string a_data, string a_key, string a_value) => a_data += a_key + "=" + Escape(a_value) + ";";

        public static void AddOptionInt(ref string a_data, string a_key, int a_value) => AddOptionString(ref a_data, a_key, a_value.ToString());

        /// <summary>Adds a whole option string as the value of one key.</summary>
        public static void AddOptionSection(ref string a_data, string a_key, string a_section) => AddOptionString(ref a_data, a_key, a_section);
    }

    /// <summary>
    /// The telephony server: users' virtual lines with their lines and calls, the SYSTEM conference
    /// line, the special numbers and the connections of the clients.
    /// </summary>
    public class ATTServer
    {
        public static readonly ATGuid SystemUser = new ATGuid("00000000-0000-0000-0000-000000000001");

        readonly List<ATTVirtualLine> m_virtualLines = new List<ATTVirtualLine>();
        readonly List<ATTConnection> m_connections = new List<ATTConnection>();
        readonly Dictionary<string, ATTInternalNumberType> m_numberTypes = new Dictionary<string, ATTInternalNumberType>();

        public ATTServer()
        {
            SystemLine = new ATTVirtualLine(this, SystemUser, "SYSTEM", enumVirtualLineType.VLTYPE_CONFERENCE, enumVirtualLineFlags.VLFLAGS_CONFERENCE, false);
            ConferenceLine = new ATTConferenceLine(ATGuid.NewGuid(), "Conference", SystemLine);
            SystemLine.AddLineInternal(ConferenceLine);
        }

        public ATTVirtualLine SystemLine { get; }
        public ATTConferenceLine ConferenceLine { get; }

        internal object Lock => m_virtualLines;

        public IReadOnlyList<ATTVirtualLine> VirtualLines
        {
            get
            {
                lock (Lock)
                    return m_virtualLines.ToList();
            }
        }

        internal ATTConnection[] Connections
        {
            get
            {
                lock (Lock)
                    return m_connections.ToArray();
            }
        }

        internal void Attach(ATTConnection a_connection)
        {
            lock (Lock)
                m_connections.Add(a_connection);
        }

        internal void Detach(ATTConnection a_connection)
        {
            lock (Lock)
                m_connections.Remove(a_connection);
        }

        public ATTVirtualLine AddVirtualLine(ATGuid a_user, string a_name, enumVirtualLineType a_type, enumVirtualLineFlags a_flags)
        {
            var vline = new ATTVirtualLine(this, a_user, a_name, a_type, a_flags, true);
            lock (Lock)
                m_virtualLines.Add(vline);
            foreach (var connection in Connections)
                connection.RaiseVirtualLineAdd(vline);
            return vline;
        }

        /// <summary>The virtual line goes away; afterwards its lines are closed and report nothing.</summary>
        public void RemoveVirtualLine(ATTVirtualLine a_vline)
        {
            lock (Lock)
                m_virtualLines.Remove(a_vline);
            foreach (var connection in Connections)
                connection.RaiseVirtualLineRemove(a_vline);
            a_vline.Reset();
        }

        /// <summary>The line with this address, if any user's virtual line holds one.</summary>
        public ATTLine FindLine(string a_address) => VirtualLines.SelectMany(x => x.Lines).OfType<ATTLine>().FirstOrDefault(x => x.Address == a_address);

        public void SetNumberType(string a_number, ATTInternalNumberType a_type)
        {
            lock (m_numberTypes)
                m_numberTypes[new ATTCallNumber(a_number).DisplayNumber] = a_type;
        }

        public ATTInternalNumberType GetNumberType(ATTCallNumber a_number)
        {
            if (ATTCallNumber.IsNullOrEmpty(a_number))
                return ATTInternalNumberType.ATTIN_UNKNOWN;
            lock (m_numberTypes)
                return m_numberTypes.TryGetValue(a_number.DisplayNumber, out var type) ? type : ATTInternalNumberType.ATTIN_UNKNOWN;
        }

        /// <summary>A call as the server sees it appear on a line; it may have started earlier elsewhere.</summary>
        public ATTCall NewCall(ATTLine a_line, bool a_incoming, ATTCallNumber a_partner, string a_partnerName, string a_callId = null, DateTime? a_started = null)
        {
            var call = new ATTCall(a_line, a_incoming, new ATTCallParty(enumCallNumbers.Partner, a_partner, a_partnerName, 0), a_callId, a_started);
            a_line.AddCall(call);
            return call;
        }
    }

    public class ATTConnection : IATTConnection
    {
        readonly ATTServer m_server;
        readonly bool m_systemLine;

        internal ATTConnection(ATTServer a_server, bool a_systemLine)
        {
            m_server = a_server;
            m_systemLine = a_systemLine;
        }

        public bool IsConnected { get; private set; }

        public event ATTOnConnectEventHandler OnConnect;
        public event ATTOnDisconnectEventHandler OnDisconnect;
        public event ATTOnVirtualLineAddEventHandler OnVirtualLineAdd;
        public event ATTOnVirtualLineRemoveEventHandler OnVirtualLineRemove;

        List<IATTVirtualLine> All
        {
            get
            {
                var all = m_server.VirtualLines.Cast<IATTVirtualLine>().ToList();
                if (m_systemLine)
                    all.Insert(0, m_server.SystemLine);
                return all;
            }
        }

        public int Count => All.Count;
        public IATTVirtualLine this[int a_index] => All[a_index];

        /// <summary>Connects on a thread of its own, as the client library does, then reports it.</summary>
        public Task ConnectAsync(object a_context)
        {
            var done = new TaskCompletionSource<bool>();
            new Thread(() =>
            {
                m_server.Attach(this);
                IsConnected = true;
                OnConnect?.Invoke(this);
                done.SetResult(true);
            }) { IsBackground = true }.Start();
            return done.Task;
        }

        /// <summary>Ends the session: the client's view of lines and calls is torn down.</summary>
        public void Disconnect(object a_context)
        {
            m_server.Detach(this);
            IsConnected = false;
            foreach (var vline in All.Cast<ATTVirtualLine>())
                vline.Reset();
            OnDisconnect?.Invoke(this, default(enumServiceChangeReason));
        }

        public IATTVirtualLine Find(ATGuid a_guid) => All.FirstOrDefault(x => x.Guid == a_guid);

        public ArrayList Query(ATGuid a_user, enumVirtualLineType a_type) => new ArrayList(All.Where(x => x.Parent == a_user && x.ParentUser && (a_type == enumVirtualLineType.ANY || x.Type == a_type)).ToList());

        /// <summary>Predefined (SYSTEM) lines come first, then the users' lines of the type.</summary>
        public ArrayList Query(bool a_includeInner, bool a_includePredefined, enumVirtualLineType a_type)
        {
            return new ArrayList(All.Where(x => (a_type == enumVirtualLineType.ANY || x.Type == a_type) && (x.ParentUser || a_includePredefined)).ToList());
        }

        internal void RaiseVirtualLineAdd(IATTVirtualLine a_vline)
        {
            if (IsConnected)
                OnVirtualLineAdd?.Invoke(this, a_vline, default(enumServiceChangeReason));
        }

        internal void RaiseVirtualLineRemove(IATTVirtualLine a_vline)
        {
            if (IsConnected)
                OnVirtualLineRemove?.Invoke(this, a_vline, default(enumServiceChangeReason));
        }
    }

    public class ATTVirtualLine : IATTVirtualLine
    {
        readonly ATTServer m_server;
        readonly List<IATTLineInfo> m_lines = new List<IATTLineInfo>();

        internal ATTVirtualLine(ATTServer a_server, ATGuid a_parent, string a_name, enumVirtualLineType a_type, enumVirtualLineFlags a_flags, bool a_parentUser)
        {
            m_server = a_server;
            Guid = ATGuid.NewGuid();
            Parent = a_parent;
            Name = a_name;
            Type = a_type;
            Flags = a_flags;
            ParentUser = a_parentUser;
            FmcDeviceConfig = new ATTFmcDeviceConfig();
        }

        internal ATTServer Server => m_server;
        public ATGuid Guid { get; }
        public string Name { get; set; }
        public ATGuid Parent { get; }
        public bool ParentUser { get; }
        public enumVirtualLineType Type { get; }
        public enumVirtualLineFlags Flags { get; set; }
        public ATTFmcDeviceConfig FmcDeviceConfig { get; }
        public bool IsInitialized { get; private set; }

        public event ATTOnVirtualLineChangeEventHandler OnVirtualLineChange;
        public event ATTOnVirtualLineDeinitEventHandler OnVirtualLineDeinit;
        public event EventHandler<ATEventArg<IATTLineInfo>> OnLineAddEx;
        public event EventHandler<ATEventArg<IATTLineInfo>> OnLineRemoveEx;

        internal IReadOnlyList<IATTLineInfo> Lines
        {
            get
            {
                lock (m_lines)
                    return m_lines.ToList();
            }
        }

        public int Count => Lines.Count;
        public IATTLine this[int a_index] => GetAt<IATTLine>(a_index);
        public IATTLineInfo GetAt(int a_index) => Lines[a_index];
        public T GetAt<T>(int a_index) where T : class, IATTLineInfo => Lines[a_index] as T;
        public IATTLine Find(ATGuid a_guid) => Find<IATTLine>(a_guid);
        public T Find<T>(ATGuid a_guid) where T : class, IATTLineInfo => Lines.OfType<T>().FirstOrDefault(x => x.Guid == a_guid);
        public bool Contains(IATTLine a_line) => Lines.Contains(a_line);

        public void Init(bool a_openLines, bool a_reportCalls, bool a_async, object a_context) => IsInitialized = true;

        public void Deinit(object a_context)
        {
            IsInitialized = false;
            OnVirtualLineDeinit?.Invoke(this, default(enumServiceChangeReason));
        }

        internal void AddLineInternal(IATTLineInfo a_line)
        {
            lock (m_lines)
                m_lines.Add(a_line);
        }

        public ATTLine AddLine(string a_address, string a_name)
        {
            var line = new ATTLine(this, a_address, a_name);
            AddLineInternal(line);
            OnLineAddEx?.Invoke(this, new ATEventArg<IATTLineInfo>(line));
            return line;
        }

        /// <summary>The user's view of the SYSTEM conference line.</summary>
        public ATTConferenceLine AddConferenceLine()
        {
            var line = new ATTConferenceLine(m_server.ConferenceLine.Guid, m_server.ConferenceLine.Name, this);
            AddLineInternal(line);
            OnLineAddEx?.Invoke(this, new ATEventArg<IATTLineInfo>(line));
            return line;
        }

        public void RemoveLine(IATTLineInfo a_line)
        {
            lock (m_lines)
                m_lines.Remove(a_line);
            OnLineRemoveEx?.Invoke(this, new ATEventArg<IATTLineInfo>(a_line));
        }

        public void Change(enumVirtualLineChange a_change) => OnVirtualLineChange?.Invoke(this, a_change);

        /// <summary>The server takes the virtual line down, e.g. when its device goes away.</summary>
        public void ServerDeinit()
        {
            IsInitialized = false;
            OnVirtualLineDeinit?.Invoke(this, default(enumServiceChangeReason));
        }

        internal void Reset()
        {
            IsInitialized = false;
            OnVirtualLineChange = null;
            OnVirtualLineDeinit = null;
            OnLineAddEx = null;
            OnLineRemoveEx = null;
            foreach (var line in Lines)
                (line as ATTLine)?.Reset();
            (Lines.OfType<ATTConferenceLine>().FirstOrDefault())?.Reset();
        }

        public override string ToString() => Name;
    }

    public class ATTLine : IATTLine
    {
        readonly List<ATTCall> m_calls = new List<ATTCall>();
        readonly Dictionary<enumFeatures, KeyValuePair<enumFeatureStates, string>> m_featureData = new Dictionary<enumFeatures, KeyValuePair<enumFeatureStates, string>>();

        internal ATTLine(ATTVirtualLine a_vline, string a_address, string a_name)
        {
            VirtualLine = a_vline;
            Guid = ATGuid.NewGuid();
            Address = a_address;
            AddressNumber = new ATTCallNumber(a_address);
            Name = a_name;
            ProviderInfo = "sim;" + a_address;
            IsInService = true;
        }

        public ATGuid Guid { get; }
        public string Name { get; }
        public string ProviderInfo { get; }
        public IATTVirtualLine VirtualLine { get; }
        public string Address { get; }
        public ATTCallNumber AddressNumber { get; }
        public bool IsOpen { get; private set; }
        public bool IsInService { get; set; }
        public enumFeatures Features { get; set; }
        public object Tag { get; set; }

        /// <summary>Partner numbers of the mobile device behind an FMC line; null for other lines.</summary>
        public List<ATTCallNumber> FmcDevicePartnerNumbers { get; set; }

        public event ATTOnCallNewEventHandler OnCallNew;
        public event ATTOnLineCloseEventHandler OnLineClose;
        public event ATTOnLineChangeEventHandler OnLineChange;

        List<ATTCall> Snapshot()
        {
            lock (m_calls)
                return m_calls.ToList();
        }

        public int Count => Snapshot().Count;
        public ATTCallList CallList => new ATTCallList(Snapshot());
        public ATTCallList Calls(enumSortMode a_sortMode, bool a_ascending) => new ATTCallList(a_ascending ? Snapshot().OrderBy(x => x.TimeStarted) : Snapshot().OrderByDescending(x => x.TimeStarted));
        public IATTCall Find(ATGuid a_guid) => Snapshot().FirstOrDefault(x => x.Guid == a_guid);

        /// <summary>Idle unless a call on it is talking, held or dialing; ringing leaves it idle.</summary>
        public ATTLineStates State => Snapshot().Any(x => (x.State & (enumCallStates.Connected | enumCallStates.Onhold | enumCallStates.Ringback | enumCallStates.Other)) != 0) ? ATTLineStates.InUse : ATTLineStates.Idle;

        public void Open(ATTEventFilter a_filter, object a_context) => IsOpen = true;

        public void Close(object a_context)
        {
            IsOpen = false;
            OnLineClose?.Invoke(this, default(enumTelErrors), "closed", default(enumServiceChangeReason));
        }

        /// <summary>The server closes the line, e.g. after losing its device.</summary>
        public void ServerClose()
        {
            IsOpen = false;
            OnLineClose?.Invoke(this, default(enumTelErrors), "closed by server", default(enumServiceChangeReason));
        }

        internal void Reset()
        {
            IsOpen = false;
            OnCallNew = null;
            OnLineClose = null;
            OnLineChange = null;
            foreach (var call in Snapshot())
                call.Reset();
        }

        public enumFeatureStates GetFeatureData(enumFeatures a_feature, out string a_data)
        {
            lock (m_featureData)
            {
                if (m_featureData.TryGetValue(a_feature, out var value))
                {
                    a_data = value.Value;
                    return value.Key;
                }
            }
            a_data = null;
            return enumFeatureStates.eFeatureStateDeactivate;
        }

        public void SetFeatureData(enumFeatures a_feature, enumFeatureStates a_state, string a_data)
        {
            lock (m_featureData)
                m_featureData[a_feature] = new KeyValuePair<enumFeatureStates, string>(a_state, a_data);
            FeatureLog.Add($"{a_feature} {a_state} {a_data}");
        }

        public void SetFeature(enumFeatures a_feature, enumFeatureStates a_state)
        {
            GetFeatureData(a_feature, out var data);
            SetFeatureData(a_feature, a_state, a_state == enumFeatureStates.eFeatureStateDeactivate ? null : data);
        }

        /// <summary>Every feature data change of the line, oldest first.</summary>
        public List<string> FeatureLog { get; } = new List<string>();

        /// <summary>The device's user pressed a button of the shown user action (popup).</summary>
        public void PressUserActionButton(int a_button)
        {
            GetFeatureData(enumFeatures.UserAction, out var data);
            var answer = (string)null;
            ATTCltRoot.AddOptionString(ref answer, "Tag", ATTCltRoot.GetOptionString(data, "Tag"));
            ATTCltRoot.AddOptionInt(ref answer, "Btn", a_button);
            lock (m_featureData)
                m_featureData[enumFeatures.UserAction] = new KeyValuePair<enumFeatureStates, string>(enumFeatureStates.Accepted, answer);
            OnLineChange?.Invoke(this, default(enumLineStates), default(enumLineStates), default(enumLineChange), enumFeatures.FMC_REDIRECT | enumFeatures.UserAction);
        }

        internal void AddCall(ATTCall a_call)
        {
            lock (m_calls)
                m_calls.Add(a_call);
            if (IsOpen)
                OnCallNew?.Invoke(this, a_call);
        }

        internal void RemoveCall(ATTCall a_call)
        {
            lock (m_calls)
                m_calls.Remove(a_call);
        }

        public override string ToString() => Address;
    }

    public class ATTCall : IATTCall
    {
        readonly object m_lock = new object();
        readonly List<ATTCallParty> m_partnerHistory = new List<ATTCallParty>();
        readonly List<ATTCallParty> m_redirecting = new List<ATTCallParty>();
        ATTCallParty m_redirection;
        enumCallStates m_statesSeen;
        DateTime? m_conferenceStart;

        internal ATTCall(ATTLine a_line, bool a_incoming, ATTCallParty a_partner, string a_callId, DateTime? a_started = null)
        {
            Line = a_line;
            Guid = ATGuid.NewGuid();
            CallID = a_callId ?? Guid.ToString();
            TimeStarted = a_started ?? DateTime.UtcNow;
            State = a_incoming ? enumCallStates.Offered : enumCallStates.Other;
            m_statesSeen = State;
            Flags = a_incoming ? enumCallStateFlags.Incoming : enumCallStateFlags.Outgoing;
            FlagsHistory = Flags;
            m_partnerHistory.Add(a_partner);
        }

        public ATGuid Guid { get; }
        public string CallID { get; }
        public IATTLine Line { get; }
        public enumCallStates State { get; private set; }
        public enumCallStateFlags Flags { get; private set; }
        public enumCallStateFlags FlagsHistory { get; private set; }
        public ATTCallHistory StateHistory => new ATTCallHistory(m_statesSeen, FlagsHistory);
        public DateTime TimeStarted { get; }
        public DateTime TimeConnected { get; private set; } = DateTime.MinValue;
        public DateTime TimeFinished { get; private set; } = DateTime.MinValue;
        public ATTCallData CallData { get; set; } = new ATTCallData();
        public object Tag { get; set; }

        /// <summary>From the first connect until the call ended, or until now.</summary>
        public TimeSpan TimeSpanConnected => TimeConnected == DateTime.MinValue ? TimeSpan.Zero : (TimeFinished != DateTime.MinValue ? TimeFinished : DateTime.UtcNow) - TimeConnected;

        /// <summary>A call can be redirected while it is offered or ringing.</summary>
        public enumTransferModes TransferModes => (State & (enumCallStates.Offered | enumCallStates.Alerting)) != 0 ? enumTransferModes.Redirect : 0;

        public IEnumerable<ATTCallNumber> PartnerNumberHistory
        {
            get
            {
                lock (m_lock)
                    return m_partnerHistory.Select(x => x.Number).ToList();
            }
        }

        public event ATTOnCallChangeEventHandler OnCallChange;

        ATTCallParty Partner
        {
            get
            {
                lock (m_lock)
                    return m_partnerHistory[m_partnerHistory.Count - 1];
            }
        }

        public ATTCallParty CallParty(enumCallNumbers a_type)
        {
            lock (m_lock)
            {
                switch (a_type)
                {
                    case enumCallNumbers.Partner: return Partner;
                    case enumCallNumbers.CallerLine: return new ATTCallParty(a_type, Line.AddressNumber, Line.Name, 0);
                    case enumCallNumbers.CSA_REDIRECTING_NUMBER: return m_redirecting.LastOrDefault() ?? new ATTCallParty(a_type, ATTCallNumber.Empty, null, 0);
                    case enumCallNumbers.CSA_REDIRECTION_NUMBER: return m_redirection ?? new ATTCallParty(a_type, ATTCallNumber.Empty, null, 0);
                    default: return new ATTCallParty(a_type, ATTCallNumber.Empty, null, 0);
                }
            }
        }

        public ATTCallNumber CallNumber(enumCallNumbers a_type) => CallParty(a_type).Number;

        /// <summary>The newest partner number the filter accepts, or null.</summary>
        public async Task<ATTCallNumber> GetValidPartnerNumberFromHistoryAsync(ATTCallNumberFilter a_filter)
        {
            foreach (var number in PartnerNumberHistory.Reverse().ToList())
            {
                if (await a_filter(number))
                    return number;
            }
            return null;
        }

        public ATTCallParty GetPartnerPartyFromHistory(ATTCallNumber a_number)
        {
            lock (m_lock)
                return m_partnerHistory.LastOrDefault(x => x.Number == a_number);
        }

        public DateTime? GetConfernceStartTime() => m_conferenceStart;

        public ATTCallSerial SnapShot(enumCallNumberFormat a_format)
        {
            lock (m_lock)
            {
                var line = (ATTLine)Line;
                var serial = new ATTCallSerial(a_format)
                {
                    Guid = Guid,
                    CallID = CallID,
                    State = State,
                    StateHistory = m_statesSeen,
                    Flags = Flags,
                    FlagsHistory = FlagsHistory,
                    TimeStarted = TimeStarted,
                    TimeConnected = TimeConnected,
                    TimeFinished = TimeFinished,
                    TimeSpanConnected = TimeSpanConnected,
                    LineAddress = line.Address,
                    LineAddressNumber = line.AddressNumber,
                    LineName = line.Name,
                    ProviderInfo = line.ProviderInfo,
                    CallData = CallData.Clone(),
                    FmcLine = line.IsFmcLine(),
                };
                serial.SetCallParty(Partner);
                serial.SetCallParty(new ATTCallParty(enumCallNumbers.CallerLine, line.AddressNumber, line.Name, 0));
                foreach (var hop in m_redirecting)
                    serial.AddCallParty(hop);
                if (m_redirection != null)
                    serial.SetCallParty(m_redirection);
                return serial;
            }
        }

        /// <summary>Moves the call to a new state and sets or clears flags, raising one change event.</summary>
        public void Change(enumCallStates? a_state, enumCallStateFlags a_set = 0, enumCallStateFlags a_clear = 0)
        {
            enumCallStates oldState, newState;
            enumCallStateFlags oldFlags, newFlags;
            lock (m_lock)
            {
                oldState = State;
                oldFlags = Flags;
                newState = a_state ?? State;
                var now = DateTime.UtcNow;
                if ((newState & enumCallStates.Connected) != 0 && TimeConnected == DateTime.MinValue)
                    TimeConnected = now;
                if ((newState & enumCallStates.CS_CONFERENCED) != 0 && m_conferenceStart == null)
                    m_conferenceStart = now;
                if (newState == enumCallStates.Idle && TimeFinished == DateTime.MinValue)
                    TimeFinished = now;
                if ((newState & enumCallStates.Onhold) != 0 && (m_statesSeen & enumCallStates.Onhold) == 0)
                    a_set |= enumCallStateFlags.FirstOnhold;
                State = newState;
                m_statesSeen |= newState;
                Flags = (Flags & ~a_clear) | a_set;
                FlagsHistory |= Flags;
                newFlags = Flags;
            }
            OnCallChange?.Invoke(this, newState, oldState, newFlags, oldFlags, default(enumCallChange), default(enumCallNumbers), default(enumCallInfo));
            if (newState == enumCallStates.Idle)
                ((ATTLine)Line).RemoveCall(this);
        }

        /// <summary>The partner changes, e.g. after a transfer; earlier partners stay in the history.</summary>
        public void SetPartner(ATTCallNumber a_number, string a_name)
        {
            lock (m_lock)
                m_partnerHistory.Add(new ATTCallParty(enumCallNumbers.Partner, a_number, a_name, 0));
            OnCallChange?.Invoke(this, State, State, Flags, Flags, default(enumCallChange), enumCallNumbers.Partner, default(enumCallInfo));
        }

        /// <summary>The call reached this line through a forwarding by the given party.</summary>
        public void AddRedirecting(ATTCallNumber a_number, string a_name, enumCallStateFlags a_reason)
        {
            lock (m_lock)
            {
                m_redirecting.Add(new ATTCallParty(enumCallNumbers.CSA_REDIRECTING_NUMBER, a_number, a_name, a_reason));
                Flags |= enumCallStateFlags.Forwarded | (a_number.IsExternal ? enumCallStateFlags.CSA_FORWARDED_TO_EXTERNAL : 0);
                FlagsHistory |= Flags;
            }
        }

        /// <summary>The call left this line for the given party.</summary>
        public void SetRedirection(ATTCallNumber a_number, string a_name, enumCallStateFlags a_reason)
        {
            lock (m_lock)
            {
                m_redirection = new ATTCallParty(enumCallNumbers.CSA_REDIRECTION_NUMBER, a_number, a_name, a_reason);
                Flags |= enumCallStateFlags.Redirect | (a_number.IsExternal ? enumCallStateFlags.CSA_REDIRECTING_TO_EXTERNAL : 0);
                FlagsHistory |= Flags;
            }
        }

        public void Pickup()
        {
            if ((State & (enumCallStates.Offered | enumCallStates.Alerting)) != 0)
                Change(enumCallStates.Connected);
        }

        /// <summary>Sends the ringing call on to the destination: it ends here and rings there.</summary>
        public void TransferRedirect(ATTCallNumber a_destination, object a_context)
        {
            if ((TransferModes & enumTransferModes.Redirect) == 0)
                throw new InvalidOperationException("call cannot be redirected in state " + State);
            var target = ((ATTVirtualLine)Line.VirtualLine).Server.FindLine(a_destination.DisplayNumber);
            SetRedirection(a_destination, target?.VirtualLine.Name, 0);
            Change(enumCallStates.Idle);
            if (target != null)
            {
                var partner = Partner;
                var call = new ATTCall(target, true, partner, CallID);
                call.AddRedirecting(Line.AddressNumber, Line.VirtualLine.Name, 0);
                target.AddCall(call);
                call.Change(enumCallStates.Alerting);
            }
        }

        internal void Reset() => OnCallChange = null;

        public override string ToString() => $"{CallID} {State}";
    }

}

namespace CALBEREL.Atlas.Telephony.Fmc
{
    public enum ATTFmcDeviceTypes
    {
        MOBILE = 1,
    }

    public class ATTFmcDeviceConfig
    {
        public ATTFmcDeviceTypes DeviceType { get; set; }
        public ATTCallNumber DeviceNumber { get; set; } = ATTCallNumber.Empty;

        public Tuple<ATTFmcDeviceTypes, ATTCallNumber> GetDevice() => Tuple.Create(DeviceType, DeviceNumber);
    }

    public class ATTFeatureFmc
    {
        public ATTFeatureFmc(IEnumerable<ATTCallNumber> a_numbers) { DevicePartnerNumbers = a_numbers.ToList(); }
        public IReadOnlyList<ATTCallNumber> DevicePartnerNumbers { get; }
    }
}
