/*
 * Reads the missed-call mail settings from attributes of the MissedCallMailSender element in the
 * loader's configuration file and exposes each one as a static property. Each property reads its
 * attribute on first access and caches the parsed result in a nullable field, so later changes to
 * the file take effect only after a process restart. ReadConfigValue opens and parses the whole
 * file on every call. ReadConfigValueInt and ReadConfigValueBool fall back to the property's
 * default when the attribute is missing, empty or unparsable, or when any step throws.
 */
using System.Xml;
using CALBEREL.Atlas.Loader;

namespace CALBEREL.Atlas.TelephonyJournal.MissedCallAlert
{
    /// <summary>
    /// Zugriff auf die xp.5 CustomConfig
    /// </summary>
    internal static class MissedCallConfiguration
    {
        #region private constants

        /// <summary>
        /// Each path ends in an attribute step, so SelectSingleNode returns an attribute node whose
        /// Value is the attribute text. The leading // means the first matching configuration
        /// element anywhere in the document is used.
        /// </summary>
        private const string XPATH_IsMissedCallMailSenderEnabled = "//configuration/MissedCallMailSender/@enabled";
        private const string XPATH_WaitTimeAllMailsInSeconds = "//configuration/MissedCallMailSender/@WaitTimeAllMailsInSeconds";
        private const string XPATH_WaitTimeIgnorePickupMailsInSeconds = "//configuration/MissedCallMailSender/@WaitTimeIgnorePickupMailsInSeconds";

        private const string XPATH_AlertWhenForwarding = "//configuration/MissedCallMailSender/@AlertWhenForwarding";
        private const string XPATH_AlertWhenForwardingAndConnect = "//configuration/MissedCallMailSender/@AlertWhenForwardingAndConnect";
        private const string XPATH_AlertWhenTeamPickupAndConnect = "//configuration/MissedCallMailSender/@AlertWhenTeamPickupAndConnect";
        private const string XPATH_CallHistoryFormat = "//configuration/MissedCallMailSender/@CallHistoryFormat";

        /// <summary>
        /// These defaults apply when the matching attribute is absent or is not a valid integer.
        /// </summary>
        private const int DefaultWaitTimeAllMailsInSeconds = 15;
        private const int DefaultWaitTimeIgnorePickupMailsInSeconds = 100;

        #endregion

        #region private members

        /// <summary>
        /// Null means the value has not been read yet; once set, the property returns the cached
        /// value and never reads the file again.
        /// </summary>
        private static bool? m_isMissedCallMailSenderEnabled;

        private static int? m_waitTimeAllMailsInSecond;
        private static int? m_waitTimeIgnorePickupMailsInSeconds;

        private static bool? m_alertWhenForwarding;
        private static bool? m_alertWhenForwardingAndConnect;
        private static bool? m_alertWhenTeamPickupAndConnect;
        private static int? m_callHistoryFormat;

        #endregion

        #region config values

        private static string XmlFile => ATLoaderServices.ConfigFilePath;

        public static bool IsMissedCallMailSenderEnabled
        {
            get
            {
                if (!m_isMissedCallMailSenderEnabled.HasValue)
                    m_isMissedCallMailSenderEnabled = ReadConfigValueBool(XPATH_IsMissedCallMailSenderEnabled, true);
                return m_isMissedCallMailSenderEnabled.Value;
            }
        }

        public static int WaitTimeAllMailsInSecond
        {
            get
            {
                if (!m_waitTimeAllMailsInSecond.HasValue)
                    m_waitTimeAllMailsInSecond = ReadConfigValueInt(XPATH_WaitTimeAllMailsInSeconds, DefaultWaitTimeAllMailsInSeconds);
                return m_waitTimeAllMailsInSecond.Value;
            }
        }
        public static int WaitTimeIgnorePickupMailsInSeconds
        {
            get
            {
                if (!m_waitTimeIgnorePickupMailsInSeconds.HasValue)
                    m_waitTimeIgnorePickupMailsInSeconds = ReadConfigValueInt(XPATH_WaitTimeIgnorePickupMailsInSeconds, DefaultWaitTimeIgnorePickupMailsInSeconds);
                return m_waitTimeIgnorePickupMailsInSeconds.Value;
            }
        }

        public static bool AlertWhenForwarding
        {
            get
            {
                // Unlike the other flags, this default comes from ConfigServices, and it is used
                // only when the attribute is missing or is not a boolean.
                if (!m_alertWhenForwarding.HasValue)
                    m_alertWhenForwarding = ReadConfigValueBool(XPATH_AlertWhenForwarding, ConfigServices.MissedCallAlertWhenForwarding);
                return m_alertWhenForwarding.Value;
            }
        }
        public static bool AlertWhenForwardingAndConnect
        {
            get
            {
                if (!m_alertWhenForwardingAndConnect.HasValue)
                    m_alertWhenForwardingAndConnect = ReadConfigValueBool(XPATH_AlertWhenForwardingAndConnect, false);
                return m_alertWhenForwardingAndConnect.Value;
            }
        }
        public static bool AlertWhenTeamPickupAndConnect
        {
            get
            {
                if (!m_alertWhenTeamPickupAndConnect.HasValue)
                    m_alertWhenTeamPickupAndConnect = ReadConfigValueBool(XPATH_AlertWhenTeamPickupAndConnect, false);
                return m_alertWhenTeamPickupAndConnect.Value;
            }
        }
        public static int CallHistoryFormat
        {
            get
            {
                if (!m_callHistoryFormat.HasValue)
                    m_callHistoryFormat = ReadConfigValueInt(XPATH_CallHistoryFormat, 1);
                return m_callHistoryFormat.Value;
            }
        }

        #endregion

        /// <summary>
        /// Reading IsMissedCallMailSenderEnabled here also fills its cache; the state is logged as
        /// info when enabled and as a warning when disabled.
        /// </summary>
        internal static void LoadSettingsAndWriteLog()
        {
            if (IsMissedCallMailSenderEnabled)
                Log.MissedCall.LOG_INFO(nameof(MissedCallConfiguration) + "." + nameof(IsMissedCallMailSenderEnabled), ResX.Ids_MissedCall_EnabledStateObj(ResX.Ids_MissedCall_EnabledState_Activated));
            else
                Log.MissedCall.LOG_WARNING(nameof(MissedCallConfiguration) + "." + nameof(IsMissedCallMailSenderEnabled), ResX.Ids_MissedCall_EnabledStateObj(ResX.Ids_MissedCall_EnabledState_Deactivated));
        }

        private static int ReadConfigValueInt(string a_xpath, int a_defaultValue)
        {
            try
            {
                var tmpValueStr = ReadConfigValue(a_xpath);
                // Empty text, whether from a missing node or a failed read, skips parsing and
                // returns the default.
                if (!string.IsNullOrEmpty(tmpValueStr) && int.TryParse(tmpValueStr, out var tmpValue))
                    return tmpValue;
                return a_defaultValue;
            }
            catch
            {
                return a_defaultValue;
            }
        }

        private static bool ReadConfigValueBool(string a_xpath, bool a_defaultValue)
        {
            try
            {
                var tmpValueStr = ReadConfigValue(a_xpath);
                // bool.TryParse accepts only "true" or "false" in any letter case, so values like
                // "1" or "yes" give the default.
                if (!string.IsNullOrEmpty(tmpValueStr) && bool.TryParse(tmpValueStr, out var tmpValue))
                    return tmpValue;
                return a_defaultValue;
            }
            catch
            {
                return a_defaultValue;
            }
        }

        private static string ReadConfigValue(string a_xpath)
        {
            try
            {
                // DTDs are ignored and no resolver is set, so no external entities or documents
                // are fetched while the file loads.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (var reader = XmlReader.Create(XmlFile, settings))
                {
                    var doc = new System.Xml.XPath.XPathDocument(reader);
                    var navigator = doc.CreateNavigator();
                    var node = navigator.SelectSingleNode(a_xpath);
                    // A path that matches nothing yields an empty string, which the typed readers
                    // treat the same as a missing setting.
                    return node == null ? string.Empty : node.Value;
                }
            }
            catch
            {
                // Any failure, such as a missing or malformed file, becomes an empty string
                // instead of an exception.
                return string.Empty;
            }
        }
    }
}
