// Stand-in for the host's user services (CALBEREL.Atlas.User, .User.Language, .ClientConfig): users
// with names, numbers and e-mail, their languages, and each user's telephony template of the
// client configuration (missed-call e-mail notification settings).
using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.User
{
    /// <summary>
    /// Keeps users, user languages and telephony templates in lock-guarded in-memory dictionaries
    /// keyed by guid. AddUser, SetUserLanguage and Template fill them, and the interface methods
    /// read them back. The lookups accept include, exclude and cache arguments but don't use them.
    /// A missing user gives null, an empty display name or no e-mail address. A missing language
    /// throws KeyNotFoundException. A telephony template exists only after Template has created it.
    /// </summary>
    [Flags]
    public enum ATUserIncludeFlag
    {
        None = 0,
        Nothing = None,
        User = 0x1,
        SurName = 0x2,
        FirstName = 0x4,
        CTITelephoneNumber = 0x8,
        BaseRights = 0x10,
    }

    public class ATUserSerial
    {
        public ATGuid ObjectGuid { get; set; }
        public string ObjectName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string XmppAddress { get; set; }
        public string TelephoneNumber { get; set; }
        /// <summary>False for service and system accounts.</summary>
        public bool IsNormalUser { get; set; } = true;
    }

    public interface IATUserManager
    {
        ATUserSerial UserGet(ATGuid a_guid, ATUserIncludeFlag a_include, bool a_useCache, ATUserIncludeFlag a_exclude);
        string UserGetDisplayName(ATGuid a_guid, ATUserIncludeFlag a_include, bool a_useCache);
        bool UserExists(ATGuid a_guid, ATUserIncludeFlag a_include, bool a_useCache);
        bool IsNormalUserCreated(ATGuid a_guid);
        string UserGetEmailAddress(ATGuid a_guid, bool a_useCache);
    }

    public class ATUserManager : IATUserManager
    {
        readonly Dictionary<ATGuid, ATUserSerial> m_users = new Dictionary<ATGuid, ATUserSerial>();

        public void AddUser(ATUserSerial a_user)
        {
            lock (m_users)
                m_users[a_user.ObjectGuid] = a_user;
        }

        public ATUserSerial UserGet(ATGuid a_guid, ATUserIncludeFlag a_include, bool a_useCache, ATUserIncludeFlag a_exclude)
        {
            lock (m_users)
                return m_users.TryGetValue(a_guid, out var user) ? user : null;
        }

        public string UserGetDisplayName(ATGuid a_guid, ATUserIncludeFlag a_include, bool a_useCache)
        {
            var user = UserGet(a_guid, a_include, a_useCache, ATUserIncludeFlag.None);
            if (user == null)
                return "";
            return ATUserCltServices.BuildUserName(user.FirstName, user.LastName) is var name && name.Length > 0 ? name : user.ObjectName;
        }

        public bool UserExists(ATGuid a_guid, ATUserIncludeFlag a_include, bool a_useCache) => UserGet(a_guid, a_include, a_useCache, ATUserIncludeFlag.None) != null;

        public bool IsNormalUserCreated(ATGuid a_guid) => UserGet(a_guid, ATUserIncludeFlag.User, true, ATUserIncludeFlag.None)?.IsNormalUser == true;

        public string UserGetEmailAddress(ATGuid a_guid, bool a_useCache) => UserGet(a_guid, ATUserIncludeFlag.User, a_useCache, ATUserIncludeFlag.None)?.Email;
    }

    public static class ATUserCltServices
    {
        public static string BuildUserName(string a_firstName, string a_lastName) => ((a_firstName ?? "") + " " + (a_lastName ?? "")).Trim();

        /// <summary>A user's constant address has the user's guid as its local part.</summary>
        public static bool IsXPhoneUserConstXmpp(string a_xmpp)
        {
            var at = a_xmpp?.IndexOf('@') ?? -1;
            return at > 0 && Guid.TryParse(a_xmpp.Substring(0, at), out _);
        }
    }
}

namespace CALBEREL.Atlas.User.Language
{
    public interface IATUserLanguageManager
    {
        string GetUserLanguage(ATGuid a_user);
    }

    public class ATUserLanguageManager : IATUserLanguageManager
    {
        readonly Dictionary<ATGuid, string> m_languages = new Dictionary<ATGuid, string>();

        public void SetUserLanguage(ATGuid a_user, string a_language)
        {
            lock (m_languages)
                m_languages[a_user] = a_language;
        }

        public string GetUserLanguage(ATGuid a_user)
        {
            lock (m_languages)
                return m_languages.TryGetValue(a_user, out var language) ? language : throw new KeyNotFoundException("no language for " + a_user);
        }
    }
}

namespace CALBEREL.Atlas.ClientConfig
{
    /// <summary>The telephony part of a user's client configuration.</summary>
    public class CCRegistryTemplateTelephony
    {
        public bool NotificationEMail { get; set; }
        public bool NotificationDeactivatedForInternalCalls { get; set; }
        public bool NotificationDeactivatedForPickedUpCalls { get; set; }
    }

    public interface IATCCSrvManager
    {
        CCRegistryTemplateTelephony GetTelephonyTemplateForUser(ATGuid a_user);
    }

    public class ATCCSrvManager : IATCCSrvManager
    {
        readonly Dictionary<ATGuid, CCRegistryTemplateTelephony> m_templates = new Dictionary<ATGuid, CCRegistryTemplateTelephony>();

        /// <summary>The user's template, created on first use.</summary>
        public CCRegistryTemplateTelephony Template(ATGuid a_user)
        {
            lock (m_templates)
            {
                if (!m_templates.TryGetValue(a_user, out var template))
                    m_templates[a_user] = template = new CCRegistryTemplateTelephony();
                return template;
            }
        }

        public CCRegistryTemplateTelephony GetTelephonyTemplateForUser(ATGuid a_user)
        {
            lock (m_templates)
                return m_templates.TryGetValue(a_user, out var template) ? template : null;
        }
    }
}
