/*
 * Lazily locates shared server components through ATLoaderServices or ATContractWrapper: the user,
 * language, client configuration, mail sender and conference service. Each one is kept in a static
 * field for later calls. The user helpers wrap UserManager calls in try/catch and return null, a
 * default name or a fallback flag when an exception occurs. The class also decides whether
 * impersonation is needed before performing it. It converts call-state reason flags between the
 * two reason encodings of enumCallStateFlags.
 */
using System.Collections.Generic;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.User.Language;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.MessageStore;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Conference;
using CALBEREL.Atlas.Telephony;


namespace CALBEREL.Atlas.TelephonyJournal
{
    public static class Services
    {		
		/// <summary>
		/// These fields stay null until first use. Because of the "as" casts, a loader result that
		/// is null or of another type leaves its field null, so the next read asks the loader
		/// again.
		/// </summary>
		private static IATUserManager m_UserManager;
		private static IATCCSrvManager m_UserConfigManager;
		private static IATUserLanguageManager m_UserLanguageManager;
		private static IMessageStoreMailSender m_mailSender;
		private static ATContractWrapper<IConferenceContract> m_confService;


		public static IATUserManager UserManager
		{
			get
			{
				if (m_UserManager == null)
				{
					m_UserManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager) as IATUserManager;
				}
				return m_UserManager;
			}
		}

		#region UserManager Functions
		/// <summary>
		/// ATUserManager
		/// </summary>
		internal static ATUserSerial GetUser(ATGuid a_guid, ATUserIncludeFlag a_userIncludeFlag = ATUserIncludeFlag.User, Dictionary<ATGuid, ATUserSerial> a_userCache = null)
		{
			try
			{
				ATUserSerial l_user;
                // A cache hit returns at once without calling UserManager. When a_userCache is
                // null, every call goes to UserManager.
                if (a_userCache != null && a_userCache.TryGetValue(a_guid, out l_user))
                {
                    return l_user;
                }
				// Any exception raised here or by the cache is caught by the empty catch below,
				// and the method then returns null.
				l_user = UserManager.UserGet(a_guid, a_userIncludeFlag, true, ATUserIncludeFlag.None);
                // Only non-null users are cached, so a user that cannot be found is looked up
                // again on every call. The TryGetValue miss just before means Add normally finds
                // the key absent.
                if (l_user != null && a_userCache != null)
                {
                    a_userCache.Add(a_guid, l_user);
                }
				return l_user;
			}
			catch { }
			return null;
		}

        /// <summary>
        /// ATUserManager
        /// </summary>
        internal static string GetUserName(ATGuid a_guid, string a_default = "")
		{
			try
			{
				string l_name = UserManager.UserGetDisplayName(a_guid, ATUserIncludeFlag.User | ATUserIncludeFlag.SurName | ATUserIncludeFlag.FirstName | ATUserIncludeFlag.CTITelephoneNumber, true);
				// A null, empty or whitespace-only display name falls through to a_default; for
				// example, "  " yields a_default, which is "" unless the caller passes another
				// value.
				if (!string.IsNullOrWhiteSpace(l_name))
				{
					return l_name;
				}
			}
			catch
			{ }
			return a_default;
		}

        /// <summary>
        /// ATUserManager
        /// </summary>
        internal static bool IsNormalUser(ATGuid a_guid, bool a_fallback = false)
        {
            try
            {
                // If the check throws, a_fallback is returned, which is false unless the caller
                // passes true.
                return UserManager.IsNormalUserCreated(a_guid);
            }
            catch
            { }
            return a_fallback;
        }
		#endregion

        public static IATUserLanguageManager UserLanguageManager
        {
            get
            {
                if (m_UserLanguageManager == null)
                {
                    m_UserLanguageManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserLanguageManager) as IATUserLanguageManager;
                }
                return m_UserLanguageManager;
            }
        }

        public static IATCCSrvManager UserConfigManager
        {
            get
            {
                if (m_UserConfigManager == null)
                {
                    m_UserConfigManager = ATLoaderServices.GetObject("ClientConfig", "ClientConfig.Manager") as IATCCSrvManager;
                }
                return m_UserConfigManager;
            }
        }

		public static IMessageStoreMailSender MailSender
		{
			get
			{
				if (m_mailSender == null)
				{
					m_mailSender = ATLoaderServices.GetObject("MessageStore", "MessageStoreMailSender") as IMessageStoreMailSender;
				}
				return m_mailSender;
			}
		}

		internal static IConferenceContract ConferenceService
		{
			get
			{
				if (m_confService == null)
				{
					// The wrapper is created once and kept; its Interface is read again on each
					// access.
					m_confService = ATContractWrapper<IConferenceContract>.Create(ATObjectFactory.Instance.ServerObjects);
				}
				return m_confService.Interface;
			}
		}

        internal static bool ImpersonateUser(ATGuid a_guidUser)
        {
            // Returns false without impersonating for an empty GUID or for the user already in
            // ClientIdentity. A false result therefore does not tell a skipped impersonation apart
            // from a failed one.
            if (a_guidUser.IsEmptyGuid)
                return false;
            if (ATAuthenticationServices.ClientIdentity.UserGuid == a_guidUser)
                return false;

            return ATAuthenticationServices.ImpersonateUser(a_guidUser);
        }

        internal static enumCallStateFlags TranslateReason1to2(enumCallStateFlags a_reason)
        {
            // Only the bits under CallStateReasonMask are compared, so a reason-1 busy flag
            // combined with other state bits still maps to CST_REASON2_BUSY. The other bits are
            // not carried into the result, and any unmatched value gives CST_REASON2_UNKNOWN.
            switch (a_reason & enumCallStateFlags.CallStateReasonMask)
            {
                case enumCallStateFlags.CSF_REASON1_BUSY:
                    return enumCallStateFlags.CST_REASON2_BUSY;

                case enumCallStateFlags.CSF_REASON1_TIMEOUT_NOANSWER:
                    return enumCallStateFlags.CST_REASON2_TIMEOUT_NOANSWER;

                case enumCallStateFlags.CSF_REASON1_LOCAL_HANGUP:
                    return enumCallStateFlags.CST_REASON2_LOCAL_HANGUP;

                case enumCallStateFlags.CSF_REASON1_PARTNER_HANGUP:
                    return enumCallStateFlags.CST_REASON2_PARTNER_HANGUP;

                default:
                    return enumCallStateFlags.CST_REASON2_UNKNOWN;
            }
        }

        internal static enumCallStateFlags TranslateReason2to1(enumCallStateFlags a_reason)
        {
            // The reverse mapping masks with CallStateReason2Mask. The four named reasons map back
            // one for one, and anything else, including the reason-2 unknown value, becomes
            // CSF_REASON1_UNKNOWN.
            switch (a_reason & enumCallStateFlags.CallStateReason2Mask)
            {
                case enumCallStateFlags.CST_REASON2_BUSY:
                    return enumCallStateFlags.CSF_REASON1_BUSY;

                case enumCallStateFlags.CST_REASON2_TIMEOUT_NOANSWER:
                    return enumCallStateFlags.CSF_REASON1_TIMEOUT_NOANSWER;

                case enumCallStateFlags.CST_REASON2_LOCAL_HANGUP:
                    return enumCallStateFlags.CSF_REASON1_LOCAL_HANGUP;

                case enumCallStateFlags.CST_REASON2_PARTNER_HANGUP:
                    return enumCallStateFlags.CSF_REASON1_PARTNER_HANGUP;

                default:
                    return enumCallStateFlags.CSF_REASON1_UNKNOWN;
            }
        }
    }
}
