using System;
using System.Text.RegularExpressions;
using System.Xml;

using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.CallCenter;

namespace CALBEREL.Atlas.TelephonyJournal
{
    public class ConfigServices
    {
        /// <summary>
        /// if TRUE then TelephonyJournal will observe all known lines or else only the own line
        /// </summary>
        static private bool m_bOpenAllLines;
        /// <summary>
        /// if TRUE then new lines will be reported via NextEvent see TelephonyJournalModule.TelephonyEventNextEvent
        /// </summary>
        static private bool m_bJournalDynamicLines;
        /// <summary>
        /// if TRUE then TelephonyJournal will update redirected calls on setting line state Talk Confr or Retr
        /// </summary>
        static private bool m_bUpdateRedirectionCalls;
        /// <summary>
        /// TRUE TelephonyJournal will create transfer or deflect journal entries also for devices (on other instances?)
        /// </summary>
        static private bool m_bCreateRedirectionCalls;
        /// <summary>
        /// 0 TelephonyJournal will not update any Group calls, 1 TelephonyJournal will only update Group calls for the active device, 2 TelephonyJournal will update all Group calls services
        /// </summary>
        static private int m_nUpdateGroupCalls;
        /// <summary>
        /// Find Owner (user) according to telephones Address Code, Terminal Number and Cache Partition by the TelephonyJournal service, otherwise it's done by the clients
        /// </summary>
        static private bool m_bAutoFindOwnerGroupCalls;
        /// <summary>
        /// Update all other Journal types (CTI call lists), that are in idle state. With the aim to synchronize incomplete calls.
        /// </summary>
        static private bool m_bUpdateOtherJournalsOnIdle;
        /// <summary>
        /// search time Span: If someone has performed transfer (during call transfer) then find the transferred (missing) calls by time span
        /// </summary>
        static private TimeSpan m_spanFindTransferredCallsTimeBefore;
        static private TimeSpan m_spanFindTransferredCallsTimeAfter;
        /// <summary>
        /// search time Span: When using intercept/hunt groups find the correct group call partner when the team member is busy
        /// </summary>
        static private TimeSpan m_spanFindGroupCallsTimeBefore;
        static private TimeSpan m_spanFindGroupCallsTimeAfter;
        /// <summary>
        /// journal write mode: 0 update role on call progress = after active phase; 1 update role on call springs = during ringing phase
        /// </summary>
        static private int m_nJournalWriteMode;
        /// <summary>
        /// number of retries after an error at accessing the data base before dropping data (or crashing the whole service)
        /// </summary>
        static private int m_maxDBErrors;
        /// <summary>
        /// determines in which time span address resolutions are dumped (set to zero timespan for no time limit in cache)
        /// </summary>
        static private TimeSpan m_spanCacheClearCycleTime;
        /// <summary>
        /// determines the life time of one entry resolution (set to zero timespan to Dump this cache only with CacheClearCycle)
        /// </summary>
        static private TimeSpan m_spanCacheEntryLifeTime;
        /// <summary>
        /// destination folder for file export
        /// </summary>
        static private string m_jrnExportFolder;
        /// <summary>
        /// const determines change time for FALLB journal
        /// </summary>
        static private TimeSpan m_spanDBAccessMaxTime;
        /// <summary>
        /// const determines minimal call life time recognized by journal
        /// </summary>
        static private TimeSpan m_spanTelephonyEventCollectTime;
        /// <summary>
        /// journal export time format
        /// </summary>
        static private string m_jrnExportTimeFormat;
        /// <summary>
        /// journal synchronize time gap 
        /// </summary>
        static private TimeSpan m_spanJournalSyncGap;
        /// <summary>
        /// delay time for update Line journal on connected event (set to TimeSpan.Zero to DISABLE this feature)
        /// </summary>
        static private TimeSpan m_spanDelayUpdateOnConnected;
        /// <summary>
        /// Mask used to OUT/IN/MISCA Call-Lits (!CTIactions,CTImonitoring,COMFortActions,COMFortDisplays) if flags are set (see DEL_CALLtapeFlags TelephonyDataModule/TelephonyDataModuleServices.h)
        /// </summary>
        static private int m_nUpdateRecentCalls;

        public static bool OpenAllLines
        {
            get { return m_bOpenAllLines; }
        }

        public static bool JournalDynamicLines
        {
            get { return m_bJournalDynamicLines; }
        }

        public static TimeSpan FindTransferredCallsTimeBefore
        {
            get { return m_spanFindTransferredCallsTimeBefore; }
        }

        public static TimeSpan FindTransferredCallsTimeAfter
        {
            get { return m_spanFindTransferredCallsTimeAfter; }
        }

        public static TimeSpan FindGroupCallsTimeBefore
        {
            get { return m_spanFindGroupCallsTimeBefore; }
        }

        public static TimeSpan FindGroupCallsTimeAfter
        {
            get { return m_spanFindGroupCallsTimeAfter; }
        }

        public static int JournalWriteMode
        {
            get { return m_nJournalWriteMode; }
        }

        public static int MaxDBErrors
        {
            get { return m_maxDBErrors; }
        }

        public static TimeSpan CacheClearCycleTime
        {
            get { return m_spanCacheClearCycleTime; }
        }

        public static TimeSpan CacheEntryLifeTime
        {
            get { return m_spanCacheEntryLifeTime; }
        }

        public static TimeSpan DBAccessMaxTime
        {
            get { return m_spanDBAccessMaxTime; }
        }

        public static TimeSpan TelephonyEventCollectTime
        {
            get { return m_spanTelephonyEventCollectTime; }
        }
        public static TimeSpan JournalSyncGap
        {
            get { return m_spanJournalSyncGap; }
        }

        public static int UpdateGroupCalls
        {
            get { return m_nUpdateGroupCalls; }
        }

        public static bool UpdateRedirectionCalls
        {
            get { return m_bUpdateRedirectionCalls; }
        }

        public static int UpdateRecentCalls
        {
            get { return m_nUpdateRecentCalls; }
        }

        public static bool CreateRedirectionCalls
        {
            get { return m_bCreateRedirectionCalls; }
        }

        public static bool AutoFindOwnerGroupCalls
        {
            get { return m_bAutoFindOwnerGroupCalls; }
        }

        public static bool UpdateOtherJournalsOnIdle
        {
            get { return m_bUpdateOtherJournalsOnIdle; }
        }

        static private bool m_bHandleShowCallerPopup;
        public static bool HandleShowCallerPopup
        {
            get { return m_bHandleShowCallerPopup; }
        }

        public static string JournalExportFolder
        {
            get { return m_jrnExportFolder; }
        }

        public static string JournalExportTimeFormat
        {
            get { return m_jrnExportTimeFormat; }
        }

        /// <summary>
        /// returns delay time for update Line journal on connected event (TimeSpan.Zero if delay is disabled)
        /// </summary>
        public static TimeSpan DelayUpdateOnConnected
        {
            get { return m_spanDelayUpdateOnConnected; }
        }

        /// <summary>
        /// True.. ATPDeviceIntercomFilter = TTSPhoneDeviceReceivedFilter.Any
        /// True.. ATLDeviceForwardFilter = TTSPhoneDeviceReceivedFilter.MonitoredDevice
        /// False (Default - also if invalid/unavailable)
        /// </summary>
        public static bool FilterRedirectionAnyDevice
        {
            get;
            private set;
        }

        /// <summary>
        /// True.. ATLDeviceForwardFilter = TTSPhoneDeviceReceivedFilter.Any
        /// True (Default - also if invalid/unavailable)
        /// </summary>
        public static bool FilterRedirectionForwardAnyDevice
        {
            get;
            private set;
        }

        /// <summary>
        /// True (Default - also if invalid/unavailable)
        /// </summary>
        public static bool SetCtiConference
        {
            get;
            private set;
        }

        public static bool MissedCallAlertWhenForwarding
        {
            get;
            private set;
        }

        public static enumCallNumberFormat NumberFormat
        {
            get;
            private set;
        }

        public static string CallCenterJournalControlAnsweredCallForAllAgents
        {
            get;
            private set;
        }

        static private Regex _callCenterJournalControlAnsweredCallForAllAgentsMatch;

        internal static long ConfigFileResetCounter { get; private set; }

        public static void OverrideCallCenterJournalControl(string a_queueName, ref CallCenter.Info.ATCallCenterJournalInfoControl a_journalControl)
        {
            // Skips blank queue names, and skips when AnsweredCall is already set because the
            // override can only add that flag.
            if (string.IsNullOrWhiteSpace(a_queueName) || (a_journalControl & CallCenter.Info.ATCallCenterJournalInfoControl.AnsweredCall) != 0)
            {
                return;
            }

            try
            {
                // Only this one key is reread when the config file reset counter has moved; all
                // other settings change only through Init.
                if (ConfigFileResetCounter != Config.ATConfigFile.ConfigFileResetCounter)
                {
                    ConfigFileResetCounter = Config.ATConfigFile.ConfigFileResetCounter;
                    XmlTextReader cfg = FindConfigNode(null);
                    CallCenterJournalControlAnsweredCallForAllAgents = GetConfigString(cfg, "CallCenterJournalControlAnsweredCallForAllAgents", null);
                    if (cfg != null)
                    {
                        cfg.Close();
                    }

                    // The cached Regex is dropped so the next match is built from the newly read
                    // pattern.
                    _callCenterJournalControlAnsweredCallForAllAgentsMatch = null;
                }
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex);
            }

            try
            {
                if (string.IsNullOrWhiteSpace(CallCenterJournalControlAnsweredCallForAllAgents))
                {
                    return;
                }

                // The pattern is compiled on first use and case-insensitive. An invalid pattern
                // throws here and is logged; because nothing is cached then, it is retried and
                // logged again on every call.
                Regex m = _callCenterJournalControlAnsweredCallForAllAgentsMatch;
                if (m == null)
                {
                    m = new Regex(CallCenterJournalControlAnsweredCallForAllAgents, RegexOptions.IgnoreCase);
                    _callCenterJournalControlAnsweredCallForAllAgentsMatch = m;
                }

                // IsMatch succeeds on a match anywhere in the queue name unless the pattern is
                // anchored with ^ and $.
                if (m.IsMatch(a_queueName))
                {
                    a_journalControl |= CallCenter.Info.ATCallCenterJournalInfoControl.AnsweredCall;
                }
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex);
            }
        }

        static ConfigServices()
        {
            ResetConfig();
        }

        /// <summary>
        /// checks config for new values
        /// </summary>
        static private void ResetConfig()
        {
            // Every field is first set to its default, so a key that is missing or unreadable in
            // the file keeps its default value on reload.
            lock (typeof(ConfigServices))
            {
                m_bOpenAllLines = true;
                m_bJournalDynamicLines = true;
                m_bUpdateRedirectionCalls = true;
                m_bCreateRedirectionCalls = true;
                m_nUpdateGroupCalls = 1;
                m_bHandleShowCallerPopup = false;
                m_bAutoFindOwnerGroupCalls = false;
                // Negative "before" spans put the start of the search window ahead of the
                // reference time: -90 s and +10 s search from 90 s before to 10 s after.
                m_spanFindTransferredCallsTimeBefore = new TimeSpan(0, 0, -90);
                m_spanFindTransferredCallsTimeAfter = new TimeSpan(0, 0, 10);
                m_spanFindGroupCallsTimeBefore = new TimeSpan(0, 0, -40);
                m_spanFindGroupCallsTimeAfter = new TimeSpan(0, 0, 10);
                m_nJournalWriteMode = 0;
                m_maxDBErrors = 10;
                m_bUpdateOtherJournalsOnIdle = false;
                m_spanJournalSyncGap = new TimeSpan(0, 0, 55);
                m_spanDelayUpdateOnConnected = TimeSpan.FromSeconds(15);

                FilterRedirectionAnyDevice = false;
                FilterRedirectionForwardAnyDevice = true;
                MissedCallAlertWhenForwarding = false;
                SetCtiConference = true;
                NumberFormat = enumCallNumberFormat.NumberFormatTelchp | enumCallNumberFormat.NumberFormatLongLD;
                CallCenterJournalControlAnsweredCallForAllAgents = null;
                _callCenterJournalControlAnsweredCallForAllAgentsMatch = null;

                // A zero span here means no cache time limit, going by the field comments.
                m_spanCacheClearCycleTime = new TimeSpan(0, 3, 0);
                m_spanCacheEntryLifeTime = new TimeSpan(0, 90, 0);
                m_jrnExportFolder = null;
                m_spanDBAccessMaxTime = new TimeSpan(0, 0, 5);
                m_spanTelephonyEventCollectTime = new TimeSpan(0, 0, 10);
                m_jrnExportTimeFormat = "g";
                // 0xFF is the full low-byte mask for UpdateRecentCalls.
                m_nUpdateRecentCalls = 0xFF;
            }
        }

        /// <summary>
        /// For reload configuration file with telephony journal configuration.
        /// </summary>
        public static void Init()
        {
            LoadConfig();
        }

        static private void LoadConfig()
        {
            // ResetConfig locks the same object again; Monitor locks are reentrant on one thread,
            // so this nesting cannot block.
            lock (typeof(ConfigServices))
            {
                // Resetting first means a key removed from the file goes back to its default
                // instead of keeping the previous value.
                ResetConfig();
                try
                {
                    XmlTextReader cfg = FindConfigNode(null);
                    if (cfg != null)
                    {
                        m_bOpenAllLines = GetConfigBool(cfg, "OpenAllLines", m_bOpenAllLines);
                        m_bJournalDynamicLines = GetConfigBool(cfg, "JournalDynamicLines", m_bJournalDynamicLines);
                        m_bUpdateRedirectionCalls = GetConfigBool(cfg, "UpdateRedirectionCalls", m_bUpdateRedirectionCalls);
                        m_bCreateRedirectionCalls = GetConfigBool(cfg, "CreateRedirectionCalls", m_bCreateRedirectionCalls);
                        // A value of "true" or "false" is also accepted here and maps to 1 or 0.
                        m_nUpdateGroupCalls = GetConfigInt(cfg, "UpdateGroupCalls", m_nUpdateGroupCalls, 1, 0);
                        m_nUpdateRecentCalls = GetConfigInt(cfg, "UpdateRecentCalls", m_nUpdateRecentCalls, 1, 0);
                        m_bHandleShowCallerPopup = GetConfigBool(cfg, "HandleShowCallerPopup", m_bHandleShowCallerPopup);
                        m_bAutoFindOwnerGroupCalls = GetConfigBool(cfg, "AutoFindOwnerGroupCalls", m_bAutoFindOwnerGroupCalls);
                        m_bUpdateOtherJournalsOnIdle = GetConfigBool(cfg, "UpdateOtherJournalsOnIdle", m_bUpdateOtherJournalsOnIdle);

                        m_spanFindTransferredCallsTimeBefore = GetConfigTimeSpan(cfg, "FindTransferredCallsTimeBefore", m_spanFindTransferredCallsTimeBefore);
                        m_spanFindTransferredCallsTimeAfter = GetConfigTimeSpan(cfg, "FindTransferredCallsTimeAfter", m_spanFindTransferredCallsTimeAfter);
                        m_spanFindGroupCallsTimeBefore = GetConfigTimeSpan(cfg, "FindGroupCallsTimeBefore", m_spanFindGroupCallsTimeBefore);
                        m_spanFindGroupCallsTimeAfter = GetConfigTimeSpan(cfg, "FindGroupCallsTimeAfter", m_spanFindGroupCallsTimeAfter);
                        m_nJournalWriteMode = GetConfigInt(cfg, "JournalWriteMode", m_nJournalWriteMode, 1, 0);
                        m_maxDBErrors = GetConfigInt(cfg, "MaxDBErrors", m_maxDBErrors, 1, 0);

                        m_spanCacheClearCycleTime = GetConfigTimeSpan(cfg, "CacheClearCycleTime", m_spanCacheClearCycleTime);
                        m_spanCacheEntryLifeTime = GetConfigTimeSpan(cfg, "CacheEntryLifeTime", m_spanCacheEntryLifeTime);
                        m_spanDBAccessMaxTime = GetConfigTimeSpan(cfg, "DBAccessMaxTime", m_spanDBAccessMaxTime);
                        m_spanTelephonyEventCollectTime = GetConfigTimeSpan(cfg, "TelephonyEventCollectTime", m_spanTelephonyEventCollectTime);
                        m_jrnExportFolder = GetConfigString(cfg, "JournalExportFolder", m_jrnExportFolder);
                        m_jrnExportTimeFormat = GetConfigString(cfg, "JournalExportTimeFormat", m_jrnExportTimeFormat);
                        m_spanJournalSyncGap = GetConfigTimeSpan(cfg, "JournalSyncGap", m_spanJournalSyncGap);
                        m_spanDelayUpdateOnConnected = GetConfigTimeSpan(cfg, "DelayUpdateOnConnected", m_spanDelayUpdateOnConnected);

                        FilterRedirectionAnyDevice = GetConfigBool(cfg, "FilterRedirectionAnyDevice", FilterRedirectionAnyDevice);
                        FilterRedirectionForwardAnyDevice = GetConfigBool(cfg, "FilterRedirectionForwardAnyDevice", FilterRedirectionForwardAnyDevice);
                        SetCtiConference = GetConfigBool(cfg, "SetCtiConference", SetCtiConference);
                        MissedCallAlertWhenForwarding = GetConfigBool(cfg, "MissedCallAlertWhenForwarding", MissedCallAlertWhenForwarding);
                        // The flags are stored as an int, so "0x..." hex text can combine several
                        // NumberFormat flags.
                        NumberFormat = (enumCallNumberFormat)GetConfigInt(cfg, "NumberFormat", (int)NumberFormat, 1, 0);

                        // The default is null rather than the current value, so a removed key
                        // turns the queue override off.
                        CallCenterJournalControlAnsweredCallForAllAgents = GetConfigString(cfg, "CallCenterJournalControlAnsweredCallForAllAgents", null);

                        cfg.Close();
                    }
                }
                catch { }

                // The counter is stored even when the file is missing or unreadable, so
                // OverrideCallCenterJournalControl will not reread until the file is reset again.
                ConfigFileResetCounter = Config.ATConfigFile.ConfigFileResetCounter;
            }
        }

        /// <summary>
        /// Seeks a config node until the first Telephony configuration node.
        /// </summary>
        /// <param name="a_name">The name of an optional sub node.</param>
        /// <returns>Null on error. Otherwise, first Telephony configuration node or optional sub node.</returns>
        static private XmlTextReader FindConfigNode(string a_name)
        {
            // config file must be read with a XmlTextReader - XmlDocument fails on a special type of minus character
            // which is inserted by an unknown character editor
            XmlTextReader cfgReader = null;
            // The reader is returned still open, positioned on the matching element, so attribute
            // reads work. The caller must Close it; on every other path it is closed here.
            try
            {
                cfgReader = new XmlTextReader(Loader.ATLoaderServices.ConfigFilePath);
                // With a null resolver, external resources such as DTDs or entities named in the
                // file are not fetched.
                cfgReader.XmlResolver = null;
                while (cfgReader.Read())
                {
                    // Element names are compared in lower case, so <Configuration> and
                    // <TelephonyJournal> also match. Only direct children of the root are
                    // searched.
                    if (cfgReader.NodeType == XmlNodeType.Element
                        && cfgReader.Depth == 0 && cfgReader.Name.ToLower() == "configuration"
                        )
                    {
                        // The Depth > 0 test stops the scan at the end of the root element.
                        while (cfgReader.Read() && cfgReader.Depth > 0)
                        {
                            if (cfgReader.NodeType == XmlNodeType.Element
                                && cfgReader.Depth == 1 && cfgReader.Name.ToLower() == "telephonyjournal"
                                )
                            {
                                if (a_name == null)
                                {
                                    return cfgReader;
                                }

                                a_name = a_name.ToLower();
                                // Only direct children of the first TelephonyJournal element are
                                // searched; a later TelephonyJournal element is never reached.
                                while (cfgReader.Read() && cfgReader.Depth > 1)
                                {
                                    if (cfgReader.NodeType == XmlNodeType.Element
                                        && cfgReader.Depth == 2 && cfgReader.Name.ToLower() == a_name
                                        )
                                    {
                                        return cfgReader;
                                    }

                                } // while (cfgReader.Read())
                            } // telephonyJournal
                        } // while (cfgReader.Read())
                    } // configuration
                } // while (cfgReader.Read())
                cfgReader.Close();
            }
            catch
            {
                if (cfgReader != null)
                {
                    cfgReader.Close();
                }
            }

            return null;
        }

        static private bool FindNextChildNode(XmlTextReader a_config, int a_depth, string a_name)
        {
            if (a_config == null)
            {
                return false;
            }
            try
            {
                a_name = a_name.ToLower();
                // Reading stops once the reader leaves the given depth, so only siblings at
                // a_depth are found. Each call moves the reader forward for good.
                while (a_config.Read() && a_config.Depth >= a_depth)
                {
                    if (a_config.NodeType == XmlNodeType.Element && a_config.Depth == a_depth && a_config.Name.ToLower() == a_name)
                    {
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        static private string GetConfigString(XmlTextReader a_config, string a_name, string a_default)
        {
            // Only attributes of the element the reader is on are searched, case-insensitively,
            // and the first match wins.
            a_name = a_name.ToLower();

            try
            {
                // config file must be read with a XmlTextReader - XmlDocument fails on a special type of minus character
                // which is inserted by an unknown character editor
                if (a_config != null && a_config.MoveToFirstAttribute())
                {
                    while (!a_config.EOF)
                    {
                        if (a_config.Name.ToLower() == a_name)
                        {
                            return a_config.Value;
                        }

                        if (!a_config.MoveToNextAttribute())
                        {
                            break;
                        }
                    }
                }
            }
            catch { }

            // The default is returned for a null reader, an element without attributes, or an
            // absent attribute; an empty attribute returns "" instead.
            return a_default;
        }

        static private bool GetConfigBool(XmlTextReader a_config, string a_name, bool a_default)
        {
            try
            {
                string strBool = GetConfigString(a_config, a_name, "");
                // An empty value keeps the default. Convert.ToBoolean accepts only "true" or
                // "false" in any case; other text throws and also keeps the default.
                if (strBool.Length > 0)
                {
                    return Convert.ToBoolean(strBool);
                }
            }
            catch { }

            return a_default;
        }

        static private int GetConfigInt(XmlTextReader a_config, string a_name, int a_default, int a_defaultBoolTrue = 1, int a_defaultBoolFalse = 0)
        {
            try
            {
                string strInt = GetConfigString(a_config, a_name, "");
                if (strInt.Length > 0)
                {
                    try
                    {
                        // Only a lower-case "0x" prefix counts as hex: "0x1F" gives 31, while
                        // "0X1F" fails both parses and returns the default. Hex text such as
                        // "FFFFFFFF" gives -1.
                        if (strInt.StartsWith("0x"))
                        {
                            return Convert.ToInt32(strInt.Substring(2), 16);
                        }
                        else
                        {
                            return Convert.ToInt32(strInt);
                        }
                    }
                    catch
                    {
                        // Text that is not a number may still be "true" or "false", for example
                        // "true" gives a_defaultBoolTrue (1 by default). Any other text reaches
                        // the outer catch and returns a_default.
                        bool bInt = Convert.ToBoolean(strInt);
                        return (bInt ? a_defaultBoolTrue : a_defaultBoolFalse);
                    }
                }
            }
            catch { }

            return a_default;

        }

        static private TimeSpan GetConfigTimeSpan(XmlTextReader a_config, string a_name, TimeSpan a_default)
        {
            try
            {
                string strTimeSpan = GetConfigString(a_config, a_name, "");
                if (strTimeSpan.Length > 0)
                {
                    // TimeSpan.Parse reads "00:01:30" as 90 s and "-00:00:40" as minus 40 s; a
                    // bare "5" means 5 days, not seconds.
                    return TimeSpan.Parse(strTimeSpan);
                }
            }
            catch { }

            return a_default;
        }

    }
}
