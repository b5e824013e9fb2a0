// The host's part: sets up the stand-in servers of stubs/, loads the journal module as the host
// does, then plays a scenario file (one command a line, '#' starts a comment) and prints what the
// stand-ins hold. The commands are listed in the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.CallCenter;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.Conference;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Journal;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.MessageStore;
using CALBEREL.Atlas.PushNotifications.Client.Wcf.Contracts;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.Conference;
using CALBEREL.Atlas.Telephony.Config;
using CALBEREL.Atlas.Telephony.Fmc;
using CALBEREL.Atlas.TelephonyJournal;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.User.Language;
using CALBEREL.Atlas.VDir;
using CALBEREL.Atlas.VDir.Mapping;

namespace TelephonyJournal.Example
{
    /// <summary>The host: its stand-in servers, the loaded module, and the scenario commands.</summary>
    public class Host
    {
        /// <summary>
        /// Server object registered with the object factory in Start. Calls, virtual lines and the
        /// conference line are created through it and are kept in the dictionaries below by
        /// scenario name.
        /// </summary>
        readonly ATTServer m_server = new ATTServer();
        /// <summary>
        /// Config store registered in Start. It holds each line's PBX system and each user's popup
        /// and sync data, and it raises the config-change event for the "configchange" command.
        /// </summary>
        readonly ATTConfigStore m_config = new ATTConfigStore();
        // The module keeps these four once it has fetched them, so they live as long as the process.
        static readonly ATUserManager m_users = new ATUserManager();
        static readonly ATUserLanguageManager m_languages = new ATUserLanguageManager();
        static readonly ATCCSrvManager m_clientConfig = new ATCCSrvManager();
        static readonly MessageStoreMailSender m_mail = new MessageStoreMailSender();
        /// <summary>
        /// Registered under module "Journal" in Start, or later by the "journal" command when the
        /// setup had "nojournal". "print journal" and "select" read and write it directly.
        /// </summary>
        readonly JournalManager m_journal = new JournalManager();
        readonly PNManagerServer m_push = new PNManagerServer();
        readonly CCInfoServer m_callCenter = new CCInfoServer();
        readonly ATConferenceDatabase m_conferenceDb = new ATConferenceDatabase();
        readonly ATConversationManager m_conversations = new ATConversationManager();
        readonly ATTJournalSyncService m_journalSync = new ATTJournalSyncService();
        /// <summary>
        /// Assigned only in Start. Execute, Stop and the Services property dereference it, so Start
        /// must run before any of them.
        /// </summary>
        TelephonyJournalModuleInfo m_module;

        /// <summary>
        /// Scenario user names mapped to the users created by "user". UserGuid and UserName look
        /// users up here.
        /// </summary>
        readonly Dictionary<string, ATUserSerial> m_userIds = new Dictionary<string, ATUserSerial>();
        readonly Dictionary<string, ATTVirtualLine> m_vlines = new Dictionary<string, ATTVirtualLine>();
        readonly Dictionary<string, IATTLineInfo> m_lines = new Dictionary<string, IATTLineInfo>();
        readonly Dictionary<string, ATTCall> m_calls = new Dictionary<string, ATTCall>();
        readonly Dictionary<string, VDRecord> m_contacts = new Dictionary<string, VDRecord>();
        readonly Dictionary<string, ATTConferenceRoom> m_rooms = new Dictionary<string, ATTConferenceRoom>();
        readonly Dictionary<string, ATTConferenceMember> m_members = new Dictionary<string, ATTConferenceMember>();
        /// <summary>
        /// Scenario key names mapped to generated guids. The same name gives the same guid in "room
        /// db=", "dbmember" and "member db=", which is how these commands refer to one database
        /// entry.
        /// </summary>
        readonly Dictionary<string, ATGuid> m_keys = new Dictionary<string, ATGuid>();
        /// <summary>
        /// Keeps each client's delegate so that "unclient" can pass the very same instance to
        /// UnregisterEvent.
        /// </summary>
        readonly Dictionary<string, JRNOnCallEntriesChangeEventHandler> m_clients = new Dictionary<string, JRNOnCallEntriesChangeEventHandler>();
        /// <summary>
        /// Lines written by the client handlers. Every access, in the handler and in "print
        /// notifications", locks this list.
        /// </summary>
        readonly List<string> m_notifications = new List<string>();

        /// <summary>
        /// Exit codes: 2 when the argument count is wrong, 0 when every scenario command succeeded,
        /// 1 when at least one threw.
        /// </summary>
        static int Main(string[] a_args)
        {
            if (a_args.Length != 1)
            {
                Console.Error.WriteLine("usage: TelephonyJournal.Example.exe <scenario file>");
                return 2;
            }
            return new Host().Run(File.ReadAllLines(a_args[0]));
        }

        /// <summary>
        /// Public views of the host's state. Call, Line and Contact throw KeyNotFoundException for
        /// an unknown id.
        /// </summary>
        public TelephonyJournalModuleInfo Module => m_module;
        public ATTServer Server => m_server;
        public JournalManager Journal => m_journal;
        public MessageStoreMailSender Mail => m_mail;
        public PNManagerServer Push => m_push;
        public ATTJournalSyncService JournalSync => m_journalSync;
        public IReadOnlyList<string> Notifications => m_notifications;
        public ATTCall Call(string a_id) => m_calls[a_id];
        /// <summary>
        /// Throws InvalidCastException for an id made by "confline", because those entries are not
        /// ATTLine.
        /// </summary>
        public ATTLine Line(string a_id) => (ATTLine)m_lines[a_id];
        /// <summary>
        /// Unknown names fall back to new ATGuid(name), so a scenario can also pass a raw guid
        /// instead of a user name.
        /// </summary>
        public ATGuid UserGuid(string a_id) => m_userIds.TryGetValue(a_id, out var user) ? user.ObjectGuid : new ATGuid(a_id);
        public VDRecord Contact(string a_id) => m_contacts[a_id];

        /// <summary>
        /// A token is a run of non-blank characters in which quoted parts may contain blanks; the
        /// quotes are then removed. For example, `name="Ann Lee" x` gives the tokens `name=Ann Lee`
        /// and `x`. A quote with no closing partner matches nothing, so it is dropped.
        /// </summary>
        static List<string> Tokens(string a_line) => Regex.Matches(a_line, "(?:[^\\s\"]+|\"[^\"]*\")+").Cast<Match>().Select(m => m.Value.Replace("\"", "")).ToList();

        /// <summary>
        /// Only tokens containing '=' become options, split at the first '=' so that "k=a=b" gives
        /// key "k" and value "a=b". A key given twice makes ToDictionary throw, and Run counts that
        /// command as failed.
        /// </summary>
        static Dictionary<string, string> Options(IEnumerable<string> a_tokens) => a_tokens.Where(x => x.Contains('=')).ToDictionary(x => x.Substring(0, x.IndexOf('=')), x => x.Substring(x.IndexOf('=') + 1));

        /// <summary>
        /// Creates the guid on first use of a name and returns the stored one after that.
        /// </summary>
        ATGuid Key(string a_name) => m_keys.TryGetValue(a_name, out var guid) ? guid : (m_keys[a_name] = ATGuid.NewGuid());

        /// <summary>
        /// Reverse lookup from guid to scenario name. An unknown guid is printed as its own string
        /// form.
        /// </summary>
        string UserName(Guid a_user) => m_userIds.Values.FirstOrDefault(x => x.ObjectGuid.Guid == a_user)?.ObjectName ?? a_user.ToString();

        /// <summary>
        /// ORs together comma-separated enum names, so "A,B" gives A|B and "" gives 0. An unknown
        /// name makes Enum.Parse throw. The values must fit in an int because of Convert.ToInt32.
        /// </summary>
        static T Flags<T>(string a_names) where T : struct => (T)Enum.ToObject(typeof(T), a_names.Split(',').Where(x => x.Length > 0).Select(x => Convert.ToInt32(Enum.Parse(typeof(T), x))).Aggregate(0, (a, b) => a | b));

        int Run(string[] a_scenario)
        {
            // Blank lines and lines starting with '#' are dropped after trimming.
            var lines = a_scenario.Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("#")).ToList();
            // Only the unbroken run of leading config, nojournal and log lines counts as setup.
            // Such a line appearing after the first real command reaches Execute and fails as an
            // unknown command.
            var setup = lines.TakeWhile(x => x.StartsWith("config ") || x == "nojournal" || x.StartsWith("log ")).ToList();
            // Start runs outside the try block, so a failure there ends the program with an
            // exception instead of being counted.
            Start(setup);
            int failures = 0;
            foreach (var line in lines.Skip(setup.Count))
            {
                Console.WriteLine("> " + line);
                try
                {
                    Execute(line);
                }
                catch (Exception ex)
                {
                    failures++;
                    Console.WriteLine($"  command failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
            // Stop runs after all commands, whether or not some of them failed.
            Console.WriteLine($"module state after stop: {Stop()}");
            return failures == 0 ? 0 : 1;
        }

        /// <summary>Registers the stand-ins and loads the module: Init, Start, server state Started.</summary>
        public void Start(IEnumerable<string> a_setup)
        {
            var setup = a_setup.ToList();
            // The last "log <level>" line wins, and Info is used when there is none. For example,
            // "log Debug" followed by "log Warning" gives Warning.
            ATLoggingEx.MinLevel = setup.Where(x => x.StartsWith("log ")).Select(x => (ATLogLevel)Enum.Parse(typeof(ATLogLevel), x.Substring(4))).DefaultIfEmpty(ATLogLevel.Info).Last();
            // Each "config" line is tokenized as "config <element> key=value ...", and the
            // resulting file path is handed to the loader before the module is created.
            ATLoaderServices.ConfigFilePath = WriteConfig(setup.Where(x => x.StartsWith("config ")).Select(Tokens));

            // Contract objects go into the object factory, and named module objects go into the
            // loader, so the module finds them when it initializes.
            var objects = ATObjectFactory.Instance.ServerObjects;
            objects.Register(m_server);
            objects.Register(m_config);
            objects.Register<IConferenceContract>(m_conferenceDb);
            objects.Register<IConversationManagerContract>(m_conversations);
            objects.Register<IPNManagerServerContract>(m_push);
            objects.Register<Func<ICCInfoCallbackContract, ICCInfoContract>>(m_callCenter.Session);
            // With "nojournal" the name is registered with null, so the module starts without a
            // journal until the "journal" command registers the real one.
            ATLoaderServices.RegisterObject("Journal", "Journal", setup.Contains("nojournal") ? null : m_journal);
            ATLoaderServices.RegisterObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager, m_users);
            ATLoaderServices.RegisterObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserLanguageManager, m_languages);
            ATLoaderServices.RegisterObject("ClientConfig", "ClientConfig.Manager", m_clientConfig);
            ATLoaderServices.RegisterObject("MessageStore", "MessageStoreMailSender", m_mail);
            ATLoaderServices.RegisterObject("Telephony", "JournalSyncService", m_journalSync);

            // Order: Init, Start, wait up to 10 seconds for ModuleRunning, and only then set the
            // server state to Started. The two GetObject lines report whether the module exposes
            // these objects.
            m_module = new TelephonyJournalModuleInfo();
            Console.WriteLine($"module {m_module.ModuleId} '{m_module.ModuleName}': Init -> {m_module.Init()}");
            m_module.Start();
            Console.WriteLine($"module state after start: {WaitForState(ATModuleState.ModuleRunning, 10)}");
            ATLoaderServices.SetServerState(ATServerState.Started);
            Console.WriteLine($"GetObject(TelephonyServices): {m_module.GetObject("TelephonyServices")?.GetType().Name ?? "null"}");
            Console.WriteLine($"GetObject(MissedCallAlertConfigManager): {m_module.GetObject("MissedCallAlertConfigManager")?.GetType().Name ?? "null"}");
        }

        /// <summary>Stops the module and waits until its job queue has shut down.</summary>
        public ATModuleState Stop()
        {
            // Waits up to 10 seconds for ModuleStopped, then for the job queue, so that a
            // following Start in the same process is accepted.
            m_module.Stop();
            var state = WaitForState(ATModuleState.ModuleStopped, 10);
            WaitForJobQueueShutdown();
            return state;
        }

        /// <summary>
        /// The job queue shuts down on a thread of its own and takes jobs again once it has cleared
        /// itself; until then a new start is ignored.
        /// </summary>
        public static void WaitForJobQueueShutdown()
        {
            // Polls every 50 ms for up to 10 seconds. Once AddJob accepts, the ClearStateInfo job
            // stays queued. Being static, it can be called without a Host.
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!JobQueue.OneInstance.AddJob(new Job(JobID.ClearStateInfo)) && DateTime.UtcNow < until)
                Thread.Sleep(50);
        }

        ATModuleState WaitForState(ATModuleState a_state, double a_seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(a_seconds);
            // Polls every 50 ms and stops early on ModuleError. The state actually reached is
            // returned, so on a timeout the caller prints whatever state the module is in.
            while (m_module.State != a_state && m_module.State != ATModuleState.ModuleError && DateTime.UtcNow < until)
                Thread.Sleep(50);
            return m_module.State;
        }

        /// <summary>The module's config file, or a copy with the scenario's settings.</summary>
        static string WriteConfig(IEnumerable<List<string>> a_settings)
        {
            // Without config lines the module's own file next to the executable is used unchanged.
            // Otherwise that file is loaded, edited and saved as a separate copy.
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelephonyJournal.config");
            if (!a_settings.Any())
                return path;
            var doc = XDocument.Load(path);
            foreach (var setting in a_settings)
            {
                // setting[1] names a child element of the root. For "config X a=1 b=2", the
                // attributes a="1" and b="2" are set on <X>. An element missing from the file
                // makes this null, and Start then throws.
                var element = doc.Root.Element(setting[1]);
                foreach (var option in Options(setting.Skip(2)))
                    element.SetAttributeValue(option.Key, option.Value);
            }
            // A fresh guid in the file name gives each run its own copy in the temp folder.
            var copy = Path.Combine(Path.GetTempPath(), $"TelephonyJournal.{Guid.NewGuid():N}.config");
            doc.Save(copy);
            return copy;
        }

        public void Execute(string a_line)
        {
            // t[0] is the command. The options come from all later tokens, positional ones
            // included, whenever they contain '='.
            var t = Tokens(a_line);
            var o = Options(t.Skip(1));
            switch (t[0])
            {
                case "wait":
                    // "wait <seconds>" accepts fractions, always with '.' as the decimal
                    // separator.
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(t[1], System.Globalization.CultureInfo.InvariantCulture)));
                    break;
                case "journal":
                    // Registers the journal under the same name used in Start, for scenarios set
                    // up with "nojournal".
                    ATLoaderServices.RegisterObject("Journal", "Journal", m_journal);
                    break;
                case "user":
                {
                    // Syntax: user <name> <first> <last> <number> [service] [email=] [xmpp=]
                    // [lang=]. A "service" token anywhere marks the user as not normal. Each call
                    // makes a new guid, so repeating a name replaces the map entry and adds a
                    // second user.
                    var user = new ATUserSerial { ObjectGuid = ATGuid.NewGuid(), ObjectName = t[1], FirstName = t[2], LastName = t[3], TelephoneNumber = t[4], IsNormalUser = !t.Contains("service") };
                    user.Email = o.TryGetValue("email", out var mail) ? mail : null;
                    user.XmppAddress = o.TryGetValue("xmpp", out var xmpp) ? xmpp : null;
                    m_userIds[t[1]] = user;
                    m_users.AddUser(user);
                    // Language defaults to "en" when there is no lang= option.
                    m_languages.SetUserLanguage(user.ObjectGuid, o.TryGetValue("lang", out var lang) ? lang : "en");
                    break;
                }
                case "contact":
                {
                    // The record takes every option as a field. entryID defaults to the scenario
                    // name when no entryID= option is given.
                    var contact = new VDRecord(o);
                    contact.Set("entryID", o.TryGetValue("entryID", out var id) ? id : t[1]);
                    m_contacts[t[1]] = contact;
                    VDServices.AddContact(contact);
                    break;
                }
                case "number":
                    // number <type> <number>. The type name is matched ignoring case.
                    m_server.SetNumberType(t[2], (ATTInternalNumberType)Enum.Parse(typeof(ATTInternalNumberType), t[1], true));
                    break;
                case "vline":
                {
                    // vline <name> <user> [type]. The type defaults to Line, and a conference type
                    // also gets the conference flag.
                    var type = t.Count > 3 ? (enumVirtualLineType)Enum.Parse(typeof(enumVirtualLineType), t[3], true) : enumVirtualLineType.Line;
                    var flags = type == enumVirtualLineType.VLTYPE_CONFERENCE ? enumVirtualLineFlags.VLFLAGS_CONFERENCE : 0;
                    m_vlines[t[1]] = m_server.AddVirtualLine(UserGuid(t[2]), t[1], type, flags);
                    break;
                }
                case "line":
                    // line <name> <vline> <address>. The vline must already exist under that name,
                    // or KeyNotFoundException is thrown.
                    m_lines[t[1]] = m_vlines[t[2]].AddLine(t[3], t[1]);
                    break;
                case "confline":
                    // confline <name> <vline>. These lines are stored in the same map but cannot
                    // be used with Line().
                    m_lines[t[1]] = m_vlines[t[2]].AddConferenceLine();
                    break;
                case "mxp":
                    // Sets the line's PBX system to PXPBroker and adds the UserAction feature on
                    // top of its existing features.
                    m_config.SetPBXSystem(Line(t[1]).Guid, ATTPBXSystem.PXPBroker);
                    Line(t[1]).Features |= enumFeatures.UserAction;
                    break;
                case "srvinfo":
                {
                    // srvinfo <line> <int>. Builds an option string holding ServiceFlags and
                    // publishes it as the line's SrvInfo feature, switched on.
                    var data = (string)null;
                    ATTCltRoot.AddOptionInt(ref data, "ServiceFlags", int.Parse(t[2]));
                    Line(t[1]).SetFeatureData(enumFeatures.SrvInfo, enumFeatureStates.On, data);
                    break;
                }
                case "fmc":
                    // fmc <line> <device type> <partner numbers...>. Every token after the device
                    // type becomes one partner number.
                    Line(t[1]).FmcDevicePartnerNumbers = t.Skip(3).Select(x => new ATTCallNumber(x)).ToList();
                    Line(t[1]).VirtualLine.FmcDeviceConfig.DeviceType = (ATTFmcDeviceTypes)Enum.Parse(typeof(ATTFmcDeviceTypes), t[2], true);
                    break;
                case "synccaps":
                    m_journalSync.SetCapable(Line(t[1]).Guid);
                    break;
                case "userdata":
                {
                    // Only the options present are changed. For sync, any value other than "on"
                    // switches journal sync off. For popup, the value is a comma list of mode
                    // names.
                    var data = m_config.UserData(UserGuid(t[1]));
                    if (o.TryGetValue("popup", out var mode))
                        data.MXPPopupMode = Flags<ATTMXPPopupMode>(mode);
                    if (o.TryGetValue("delay", out var delay))
                        data.MXPPopupDelay = int.Parse(delay);
                    if (o.TryGetValue("sync", out var sync))
                        data.MXPJournalSync = sync == "on" ? ATTMXPJournalSync.JournalSyncEnabled : 0;
                    break;
                }
                case "configchange":
                    // Raises a virtual-line config change for the user, after "userdata" has
                    // changed that user's settings.
                    m_config.RaiseConfigChange(ATTConfigObject.ConfigObjectVirtualLine, UserGuid(t[1]));
                    break;
                case "notify":
                {
                    // Each "notify" sets all three settings again, so a missing option resets it.
                    // Email is on only with email=on, and internal=off or pickedup=off deactivates
                    // those notifications.
                    var template = m_clientConfig.Template(UserGuid(t[1]));
                    template.NotificationEMail = o.TryGetValue("email", out var email) && email == "on";
                    template.NotificationDeactivatedForInternalCalls = o.TryGetValue("internal", out var intern) && intern == "off";
                    template.NotificationDeactivatedForPickedUpCalls = o.TryGetValue("pickedup", out var picked) && picked == "off";
                    break;
                }
                case "client":
                {
                    var id = t[1];
                    // Each callback adds one line: client id, user name, com state, partner number
                    // and the partner name chosen by PartnerName.
                    JRNOnCallEntriesChangeEventHandler handler = (user, entry, time) =>
                    {
                        lock (m_notifications)
                            m_notifications.Add($"{id}: {UserName(user)} {(ATComStateEnum)entry.ComState} partner={entry.PartnerCallNumber} {PartnerName(entry)}");
                    };
                    m_clients[id] = handler;
                    // client <id> [filters]. Without a third token, the handler registers for the
                    // comma list shown here.
                    Services.RegisterEvent(Flags<JRNCallEntriesFilter>(t.Count > 2 ? t[2] : "Insert,Updated,Found,Pending,OutgoingCallBackNumberMatch,CallFilterOutbound"), handler);
                    break;
                }
                case "unclient":
                    Services.UnregisterEvent(m_clients[t[1]]);
                    break;
                case "call":
                {
                    // call <id> <line> in|out [number] [name=] [callid=] [ago=s]. Any word other
                    // than "in" makes an outgoing call. ago=30 dates the start 30 seconds back,
                    // and without it null is passed.
                    var started = o.TryGetValue("ago", out var ago) ? DateTime.UtcNow.AddSeconds(-double.Parse(ago)) : (DateTime?)null;
                    // A fourth positional token counts as the number only if it holds no '='.
                    // Otherwise the number is empty.
                    var call = m_server.NewCall(Line(t[2]), t[3] == "in", new ATTCallNumber(t.Count > 4 && !t[4].Contains('=') ? t[4] : ""), o.TryGetValue("name", out var name) ? name : null, o.TryGetValue("callid", out var callId) ? callId : null, started);
                    m_calls[t[1]] = call;
                    break;
                }
                case "state":
                case "flags":
                {
                    // "state <call> <state> ..." passes the parsed state, while "flags <call> ..."
                    // passes null. In both cases, tokens "+A" go to the set mask and "-B" to the
                    // clear mask, and tokens without a sign are ignored.
                    var state = t[0] == "state" ? (enumCallStates?)Enum.Parse(typeof(enumCallStates), t[2], true) : null;
                    var changes = t.Skip(t[0] == "state" ? 3 : 2).ToList();
                    m_calls[t[1]].Change(state, Flags<enumCallStateFlags>(string.Join(",", changes.Where(x => x[0] == '+').Select(x => x.Substring(1)))), Flags<enumCallStateFlags>(string.Join(",", changes.Where(x => x[0] == '-').Select(x => x.Substring(1)))));
                    break;
                }
                case "partner":
                    m_calls[t[1]].SetPartner(new ATTCallNumber(t[2]), o.TryGetValue("name", out var partnerName) ? partnerName : null);
                    break;
                case "forwarded":
                    // forwarded <call> <number> [name=] [forwarded2]. Adds a redirecting party. A
                    // "forwarded2" token anywhere picks that reason, and otherwise the reason is
                    // 0.
                    m_calls[t[1]].AddRedirecting(new ATTCallNumber(t[2]), o.TryGetValue("name", out var byName) ? byName : null, t.Contains("forwarded2") ? enumCallPartyRedirectReason.Forwarded2 : 0);
                    break;
                case "redirected":
                    // redirected <call> <number> [name=] [forwarded2]. Sets the redirection party,
                    // with the same rule for the reason.
                    m_calls[t[1]].SetRedirection(new ATTCallNumber(t[2]), o.TryGetValue("name", out var toName) ? toName : null, t.Contains("forwarded2") ? enumCallPartyRedirectReason.Forwarded2 : 0);
                    break;
                case "calldata":
                {
                    var data = m_calls[t[1]].CallData;
                    // Turns a comma list of line names into their guids. A missing option gives an
                    // empty collection.
                    ATGuidCollection Lines(string a_key) => new ATGuidCollection(o.TryGetValue(a_key, out var ids) ? ids.Split(',').Select(x => m_lines[x].Guid) : new ATGuid[0]);
                    // Every "calldata" writes all six fields, so an omitted option clears a value
                    // set by an earlier "calldata".
                    data.IsPredictiveMakeCall = o.TryGetValue("predictive", out var predictive) && predictive == "true";
                    data.GroupCallKey = o.TryGetValue("group", out var group) ? group : null;
                    data.GroupCallLines = Lines("grouplines");
                    data.RedirectingLines = Lines("redirecting");
                    data.RedirectionLines = Lines("redirection");
                    data.LineLines = Lines("lines");
                    break;
                }
                case "answer":
                    // answer <line> <button>. Presses the numbered user action button on that
                    // line.
                    Line(t[1]).PressUserActionButton(int.Parse(t[2]));
                    break;
                case "vline-change":
                    // vline-change <vline> <flags>. The flags are a comma list of change names.
                    m_vlines[t[1]].Change(Flags<enumVirtualLineChange>(t[2]));
                    break;
                case "vline-remove":
                    m_server.RemoveVirtualLine(m_vlines[t[1]]);
                    break;
                case "vline-deinit":
                    m_vlines[t[1]].ServerDeinit();
                    break;
                case "line-remove":
                    ((ATTVirtualLine)m_lines[t[1]].VirtualLine).RemoveLine(m_lines[t[1]]);
                    break;
                case "line-close":
                    Line(t[1]).ServerClose();
                    break;
                case "select":
                    // select <user> <call> <contact>. Assigns the contact to that user's journal
                    // entry for the call.
                    m_journal.SelectContact(UserGuid(t[1]), m_calls[t[2]].Guid, m_contacts[t[3]]);
                    break;
                case "room":
                    // room <name> <room name> [db=key]. Without db= the room gets an empty guid.
                    m_rooms[t[1]] = m_server.ConferenceLine.AddRoom(t[2], o.TryGetValue("db", out var db) ? Key(db) : ATGuid.Empty);
                    break;
                case "dbmember":
                    // dbmember <room key> <member key> [name=] [xmpp=] [mail=a,b]. Both keys pass
                    // through Key, matching "room db=" and "member db=". Each mail address becomes
                    // one mail URI.
                    m_conferenceDb.AddMember(Key(t[1]), new ATTSetupConferenceMember
                    {
                        DBGuid = Key(t[2]),
                        DisplayName = o.TryGetValue("name", out var dbName) ? dbName : null,
                        XpXmppAddress = o.TryGetValue("xmpp", out var dbXmpp) ? dbXmpp : null,
                        EmailAddresses = o.TryGetValue("mail", out var dbMail) ? dbMail.Split(',').Select(x => new ATUri(ATUri.UriKind.MailUri, x)).ToList() : new List<ATUri>(),
                    });
                    break;
                case "member":
                {
                    // member <id> <room> [user=] [name=] [number=] [dn=] [xmpp=] [db=] [organizer]
                    // [+flag...]. A user= option overrides name= and number= with that user's
                    // name, number and guid.
                    var user = o.TryGetValue("user", out var userId) ? m_userIds[userId] : null;
                    var member = new ATTConferenceMember(user?.ObjectName ?? (o.TryGetValue("name", out var memberName) ? memberName : null), new ATTCallNumber(user?.TelephoneNumber ?? (o.TryGetValue("number", out var number) ? number : "")), user?.ObjectGuid);
                    member.DnReference = o.TryGetValue("dn", out var dn) ? dn : null;
                    member.UserXmpp = o.TryGetValue("xmpp", out var memberXmpp) ? new ATUri(ATUri.UriKind.XmppUri, memberXmpp) : ATUri.Empty;
                    member.DBGuid = o.TryGetValue("db", out var memberDb) ? Key(memberDb) : ATGuid.Empty;
                    member.IsOrganizer = t.Contains("organizer");
                    m_members[t[1]] = m_rooms[t[2]].AddMember(member);
                    // Signed flags are applied only after the member has been added, together with
                    // the Connected state.
                    var roles = t.Where(x => x[0] == '+').Select(x => x.Substring(1));
                    if (roles.Any())
                        member.Change(enumConferenceMemberStates.Connected, Flags<enumConferenceMemberStateFlags>(string.Join(",", roles)), 0);
                    break;
                }
                case "hide":
                    // Sets the Hidden flag on the member while keeping it Connected.
                    m_members[t[1]].Change(enumConferenceMemberStates.Connected, enumConferenceMemberStateFlags.Hidden, 0);
                    break;
                case "leave":
                    // Moves the member to Removed. A "lost" token anywhere passes true as the last
                    // argument.
                    m_members[t[1]].Change(enumConferenceMemberStates.Removed, 0, 0, t.Contains("lost"));
                    break;
                case "finish":
                    m_rooms[t[1]].Finish();
                    break;
                case "chat":
                    m_conversations.SetChat(m_rooms[t[1]].Guid, t[2]);
                    break;
                case "queuecall":
                    QueueCall(t, o);
                    break;
                case "sync":
                    Sync(t);
                    break;
                case "print":
                    Print(t);
                    break;
                default:
                    // Unknown commands throw, and Run counts them as failures.
                    throw new ArgumentException("unknown command " + t[0]);
            }
        }

        /// <summary>
        /// Resolved again on every use, and throws as soon as the module returns null for it.
        /// </summary>
        CALBEREL.Atlas.Telephony.Telephony Services => (CALBEREL.Atlas.Telephony.Telephony)m_module.GetObject("TelephonyServices") ?? throw new InvalidOperationException("TelephonyServices not available");

        /// <summary>queuecall &lt;id&gt; queue= number= caller= agents=u1,u2 [connected=u1] [ring=s] [talk=s] [control=..] [changed=..] [outgoing]</summary>
        void QueueCall(List<string> t, Dictionary<string, string> o)
        {
            var now = DateTime.UtcNow;
            // Defaults: ring 10 s, talk 0 s. The call starts ring+talk before now. With ring=10
            // and talk=30 it starts 40 s ago, and the connected agent is connected from 30 s ago
            // until now.
            var ring = TimeSpan.FromSeconds(o.TryGetValue("ring", out var r) ? double.Parse(r) : 10);
            var talk = TimeSpan.FromSeconds(o.TryGetValue("talk", out var k) ? double.Parse(k) : 0);
            var start = now - ring - talk;
            var args = new ATCallCenterQueueCallInfoEventArgs
            {
                CallID = t[1],
                QueueName = o["queue"],
                QueueID = o["queue"].ToLowerInvariant(),
                CalledQueueNumber = o["number"],
                CallerNumber = o["caller"],
                CallerType = t.Contains("outgoing") ? ATCallCenterCallType.Outgoing : ATCallCenterCallType.Incoming,
                Start = start,
                End = now,
                EventChangedFlags = Flags<ATCallCenterEventChangedFlags>(o.TryGetValue("changed", out var changed) ? changed : "CallInfoLines"),
                JournalControlFlags = Flags<ATCallCenterJournalInfoControl>(o.TryGetValue("control", out var control) ? control : ""),
            };
            foreach (var agent in o["agents"].Split(','))
            {
                // Only the agent named in connected= has a connect time. Every other agent is
                // offered at the start and ends when ringing ends, with Connected set to
                // DateTime.MinValue.
                bool connected = o.TryGetValue("connected", out var c) && c == agent;
                args.QueueAgents.Add(UserGuid(agent));
                args.AgentData.Add(new ATCallCenterAgentCallData { Agent = UserGuid(agent), Offering = start, Connected = connected ? start + ring : DateTime.MinValue, End = connected ? now : start + ring });
            }
            m_callCenter.RaiseQueueCallInfo(args);
        }

        /// <summary>sync &lt;line&gt; in|out &lt;number&gt; &lt;seconds ago&gt; &lt;talk seconds&gt; [| ...]</summary>
        void Sync(List<string> t)
        {
            var line = Line(t[1]);
            var calls = new List<ATTCallSerial>();
            // Specs are separated by '|' and the words inside a spec by single blanks: direction,
            // number, seconds ago, talk seconds. "in 100 600 30 | out 200 60 0" gives two calls.
            foreach (var spec in string.Join(" ", t.Skip(2)).Split('|').Select(x => x.Trim().Split(' ')))
            {
                // For "in 100 600 30": the call starts 600 s ago, connects 2 s later for 30 s, and
                // finishes 568 s ago. With 0 talk it is never connected and finishes 2 s after the
                // start.
                var start = DateTime.UtcNow.AddSeconds(-double.Parse(spec[2]));
                var talk = TimeSpan.FromSeconds(double.Parse(spec[3]));
                var call = new ATTCallSerial(enumCallNumberFormat.IncludeNatPrefix)
                {
                    Guid = ATGuid.NewGuid(),
                    CallID = "sync-" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    State = enumCallStates.Idle,
                    StateHistory = enumCallStates.Offered | enumCallStates.Idle | (talk > TimeSpan.Zero ? enumCallStates.Connected : 0),
                    Flags = spec[0] == "in" ? enumCallStateFlags.Incoming : enumCallStateFlags.Outgoing,
                    TimeStarted = start,
                    TimeConnected = talk > TimeSpan.Zero ? start.AddSeconds(2) : DateTime.MinValue,
                    TimeFinished = start.AddSeconds(2) + talk,
                    TimeSpanConnected = talk,
                    LineAddress = line.Address,
                    LineAddressNumber = line.AddressNumber,
                    LineName = line.Name,
                };
                // The flag history is set to the single direction flag chosen above.
                call.FlagsHistory = call.Flags;
                call.SetCallParty(new ATTCallNumber(spec[1]), enumCallNumbers.Partner);
                calls.Add(call);
            }
            // All calls go to the sync service in one batch for this line and its virtual line.
            m_journalSync.RaiseSync(line.VirtualLine.Guid, line.Guid, calls);
        }

        /// <summary>
        /// Order of preference: journal contact, then user contact, then the partner name stored on
        /// the call. Returns "" when there is none.
        /// </summary>
        string PartnerName(EfJournalEntry a_entry)
        {
            if (a_entry.PartnerJournalContact != null)
                return $"contact='{a_entry.PartnerJournalContact.DisplayName}'";
            if (a_entry.PartnerUserContact != null)
                return $"user='{a_entry.PartnerUserContact.DisplayName}'";
            var name = a_entry.CallSerial?.PartnerParty.Name;
            return string.IsNullOrEmpty(name) ? "" : $"name='{name}'";
        }

        void PrintEntry(EfJournalEntry e, string a_indent)
        {
            // Follow-ups are printed only when the entry has a call serial with at least one
            // follow-up.
            var followUps = e.CallSerial?.FollowUp.Select(x => x.ToString()).ToList() ?? new List<string>();
            // ComState is printed as its name and its raw number. An IncomingCall of null prints
            // as "out".
            Console.WriteLine($"{a_indent}{UserName(e.FkUserProxyGuid)}: {e.ComType} {(ATComStateEnum)e.ComState}({e.ComState}) {(e.IncomingCall == true ? "in" : "out")} {(e.IsNew ? "new" : "old")} {(e.IsRead ? "read" : "unread")}"
                + $" {e.TimeStarted.ToLocalTime():HH:mm:ss} line={e.CallSerial?.LineAddress} partner={e.PartnerCallNumber} {PartnerName(e)} secs={e.SecondsConnected?.ToString() ?? "-"} resp={e.ResponceTimeInSeconds}"
                + (e.CallSerial?.GetCallParty(enumCallNumbers.UserAddress, true) is ATTCallParty user ? $" user={user}" : "") + (e.ManuallyChanged ? " (contact picked by hand)" : "")
                + (e.MemberRoles != 0 ? $" roles={e.MemberRoles}" : "") + (e.Subject != null ? $" subject='{e.Subject}'" : "") + (e.SessionId != null ? $" session={e.SessionId}" : "")
                + (e.CallSerial?.Agents != null ? $" agents={e.CallSerial.Agents.Count}" : "") + (followUps.Count > 0 ? $" followups=[{string.Join("; ", followUps)}]" : ""));
            // Children are printed recursively, each level appending "    - " to the indent.
            foreach (var child in e.ChildrenJournalEntries ?? new List<EfJournalEntry>())
                PrintEntry(child, a_indent + "    - ");
        }

        void Print(List<string> t)
        {
            switch (t[1])
            {
                case "journal":
                    var entries = m_journal.Entries;
                    Console.WriteLine($"  journal: {entries.Count} entries");
                    foreach (var entry in entries)
                        PrintEntry(entry, "  ");
                    break;
                case "notifications":
                    // Takes the same lock as the client handlers, so the count and the lines
                    // printed belong together.
                    lock (m_notifications)
                    {
                        Console.WriteLine($"  notifications: {m_notifications.Count}");
                        m_notifications.ForEach(x => Console.WriteLine("  " + x));
                    }
                    break;
                case "state":
                    // Reports the module state, IsAlive(3), and whether TelephonyServices is
                    // available.
                    Console.WriteLine($"  module state={m_module.State} alive={m_module.IsAlive(3)} TelephonyServices={(m_module.GetObject("TelephonyServices") != null ? "available" : "null")}");
                    break;
                case "popups":
                    // Lists only ATTLine entries whose feature log has entries. Newlines are
                    // escaped so that each change prints on one line.
                    foreach (var line in m_lines.Values.OfType<ATTLine>().Where(x => x.FeatureLog.Count > 0))
                    {
                        Console.WriteLine($"  line {line.Name}:");
                        foreach (var change in line.FeatureLog)
                            Console.WriteLine("    " + change.Replace("\n", "\\n"));
                    }
                    break;
                case "lines":
                    foreach (var line in m_lines)
                        Console.WriteLine($"  line {line.Key}: {((line.Value as ATTLine)?.IsOpen ?? (line.Value as ATTConferenceLine).IsOpen ? "open" : "closed")}, virtual line {(line.Value.VirtualLine.IsInitialized ? "initialized" : "not initialized")}"
                            + string.Concat(((line.Value as ATTLine)?.CallList ?? new ATTCallList(new IATTCall[0])).Select(x => $", call {m_calls.FirstOrDefault(c => c.Value == x).Key ?? "from " + x.CallNumber(enumCallNumbers.Partner)} {x.State}")));
                    break;
                case "push":
                    Console.WriteLine($"  push notifications: {m_push.Queued.Count}");
                    foreach (var push in m_push.Queued)
                        Console.WriteLine("  " + m_userIds.Values.Aggregate(push, (text, x) => text.Replace(x.ObjectGuid.ToString(), x.ObjectName)));
                    break;
                case "sync":
                    // Lists only lines with nonzero sync caps, with their sync position in local
                    // time or "no position".
                    foreach (var line in m_lines.Where(x => m_journalSync.GetSyncCaps(x.Value.VirtualLine.Guid, x.Value.Guid) != 0))
                    {
                        var position = m_journalSync.GetPosition(line.Value.Guid);
                        Console.WriteLine($"  sync {line.Key}: {(position.HasValue ? "position " + position.Value.ToLocalTime().ToString("HH:mm:ss") : "no position")}");
                    }
                    break;
                case "mails":
                    Console.WriteLine($"  mails: {m_mail.Outbox.Count}");
                    foreach (var mail in m_mail.Outbox)
                    {
                        // Each body line prints below the header line with the prefix "    | ".
                        Console.WriteLine($"  to={mail.To} subject='{mail.Subject}' headers=[{string.Join(", ", mail.Headers.Select(x => x.Key + "=" + x.Value))}]");
                        foreach (var line in mail.Body.Split('\n'))
                            Console.WriteLine("    | " + line.TrimEnd());
                    }
                    break;
                case "mca":
                {
                    // The four methods are called by name through reflection, each with the user
                    // guid as its only argument. An exception inside a call is unwrapped to its
                    // type and message.
                    var manager = m_module.GetObject("MissedCallAlertConfigManager") ?? throw new InvalidOperationException("MissedCallAlertConfigManager not available");
                    var user = UserGuid(t[2]);
                    string Call(string a_method)
                    {
                        try
                        {
                            var result = manager.GetType().GetMethod(a_method).Invoke(manager, new object[] { user });
                            return result is CCRegistryTemplateTelephony template
                                ? $"NotificationEMail={template.NotificationEMail},InternalCallsOff={template.NotificationDeactivatedForInternalCalls},PickedUpCallsOff={template.NotificationDeactivatedForPickedUpCalls}"
                                : result?.ToString() ?? "null";
                        }
                        catch (System.Reflection.TargetInvocationException ex)
                        {
                            return $"{ex.InnerException.GetType().Name}: {ex.InnerException.Message}";
                        }
                    }
                    // If the name lookup returns an exception text, only that text is printed and
                    // the other three calls are skipped.
                    var name = Call("GetUserName");
                    Console.WriteLine(name.Contains("Exception") ? "  " + name : $"  name={name}; email={Call("GetUserEMail")}; language={Call("GetUserLanguage")}; template={Call("GetUserConfig")}");
                    break;
                }
                default:
                    // An unknown print target throws, and Run counts it as a failed command.
                    throw new ArgumentException("unknown print " + t[1]);
            }
        }
    }
}
