/*
 * Answers per-user configuration lookups for the missed call alert: user name, e-mail address,
 * language and telephony template. Each lookup goes through Services only after
 * MissedCallHelper.IsValidUserGuid accepts the guid. A rejected guid is logged at debug level and
 * raised as MissedCallAlertInvalidUserGuidException, so callers get an exception rather than an
 * empty result. The constructor is private and the module hands out the shared Instance under the
 * name MissedCallAlertConfigManager. Trace renders a template together with the global alert
 * switches as text for logging.
 */
using System;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.TelephonyJournal.MissedCallAlert;

namespace CALBEREL.Atlas.TelephonyJournal.MissedCallAlert
{
    /// <summary>
    /// Missed Call Alert's Configuration Manager.
    ///		- Responds to all config. requests made by Missed Call Alert's employees
    /// </summary> 
    internal class MissedCallConfigManager
    {
        /// <summary>
        /// Private, so the static Instance at the end of the class is the only object built from
        /// it.
        /// </summary>
        MissedCallConfigManager()
        {
        }

        public string GetUserName(ATGuid a_guid)
        {
            if (!MissedCallHelper.IsValidUserGuid(a_guid))
            {
                const string function = "TelephonyJournalModule.MissedCallConfigManager.GetUserName";
                Log.Module.LOG_DEBUG(function, ResX.Ids_ExcMissedCallAlertInvalidUserGuidObj(a_guid));
                throw new MissedCallAlertInvalidUserGuidException(a_guid.ToString());
            }
            return Services.GetUserName(a_guid, "");
        }

        public string GetUserEMail(ATGuid a_guid)
        {
            if (!MissedCallHelper.IsValidUserGuid(a_guid))
            {
                const string function = "TelephonyJournalModule.MissedCallConfigManager.GetUserEMail";
                Log.Module.LOG_DEBUG(function, ResX.Ids_ExcMissedCallAlertInvalidUserGuidObj(a_guid));
                throw new MissedCallAlertInvalidUserGuidException(a_guid.ToString());
            }
            return Services.UserManager.UserGetEmailAddress(a_guid, true);
        }

        public string GetUserLanguage(ATGuid a_guid)
        {
            if (!MissedCallHelper.IsValidUserGuid(a_guid))
            {
                const string function = "TelephonyJournalModule.MissedCallConfigManager.GetUserLanguage";
                Log.Module.LOG_DEBUG(function, ResX.Ids_ExcMissedCallAlertInvalidUserGuidObj(a_guid));
                throw new MissedCallAlertInvalidUserGuidException(a_guid.ToString());
            }

            // Defaults to "en", so a failing language lookup still yields a usable culture; past
            // the guid check, this method does not throw.
            var culture = "en";

            try
            {
                culture = Services.UserLanguageManager.GetUserLanguage(a_guid);
            }
            catch (Exception ex)
            {
                // The lookup error is logged with the user's name and guid and then swallowed, so
                // the method returns the default set above.
                Log.MissedCall.LOG_DEBUG("MissedCallUserConfigWrapper.GetUserLanguage", ResX.Ids_ExcCouldNotGetLanguageSettingsObj(Services.GetUserName(a_guid, ""), a_guid, ex));
            }

            return culture;
        }

        public CCRegistryTemplateTelephony GetUserConfig(ATGuid a_guid)
        {
            if (!MissedCallHelper.IsValidUserGuid(a_guid))
            {
                const string function = "TelephonyJournalModule.MissedCallConfigManager.GetUserConfig";
                Log.Module.LOG_DEBUG(function, ResX.Ids_ExcMissedCallAlertInvalidUserGuidObj(a_guid));
                throw new MissedCallAlertInvalidUserGuidException(a_guid.ToString());
            }

            return Services.UserConfigManager.GetTelephonyTemplateForUser(a_guid);
        }

        /// <summary>
        /// Null-conditional access prints empty values for a null template. Any exception while
        /// formatting is returned as the result text instead of propagating to the logging caller.
        /// </summary>
        public static string Trace(CCRegistryTemplateTelephony a_config)
        {
            try
            {
                System.Text.StringBuilder result = new System.Text.StringBuilder();
                result.AppendFormat("Alert={0}", a_config?.NotificationEMail);
                result.AppendLine();
                result.AppendFormat("AlertDeactivatedForInternalCalls={0}", a_config?.NotificationDeactivatedForInternalCalls);
                result.AppendLine();
                result.AppendFormat("AlertDeactivatedForPickedUpCalls={0}", a_config?.NotificationDeactivatedForPickedUpCalls);
                result.AppendLine();
                // These three values are read from the static MissedCallConfiguration, not from
                // a_config, so they are the same for every user traced.
                result.AppendFormat("AlertWhenForwarding={0}", MissedCallConfiguration.AlertWhenForwarding);
                result.AppendLine();
                result.AppendFormat("AlertWhenForwardingAndConnect={0}", MissedCallConfiguration.AlertWhenForwardingAndConnect);
                result.AppendLine();
                result.AppendFormat("AlertWhenTeamPickupAndConnect={0}", MissedCallConfiguration.AlertWhenTeamPickupAndConnect);
                // The last entry gets no trailing line break.
                return result.ToString();
            } catch (Exception ex)
            {
                return ex.ToString();
            }
        }

        /// <summary>
        /// Singleton pattern
        /// </summary>
        public static readonly MissedCallConfigManager Instance = new MissedCallConfigManager();
    }
}
