// Stand-in for the host's security services (CALBEREL.Atlas.Security): a per-thread caller
// identity with impersonation, and the registry of assemblies that take part in security checks.
using System.Collections.Generic;
using System.Reflection;

namespace CALBEREL.Atlas.Security
{
    public class ATClientIdentity
    {
        public ATClientIdentity(ATGuid a_userGuid) { UserGuid = a_userGuid; }
        public ATGuid UserGuid { get; }
    }

    public static class ATAuthenticationServices
    {
        [System.ThreadStatic]
        static Stack<ATClientIdentity> t_identities;

        static Stack<ATClientIdentity> Identities => t_identities ?? (t_identities = new Stack<ATClientIdentity>());

        /// <summary>The identity the current thread acts for; empty when it acts for nobody.</summary>
        public static ATClientIdentity ClientIdentity => Identities.Count > 0 ? Identities.Peek() : new ATClientIdentity(ATGuid.Empty);

        public static bool ImpersonateUser(ATGuid a_userGuid)
        {
            if (a_userGuid.IsEmptyGuid)
                return false;
            Identities.Push(new ATClientIdentity(a_userGuid));
            return true;
        }

        public static void RevertUser()
        {
            if (Identities.Count > 0)
                Identities.Pop();
        }

        internal static void Clear() => Identities.Clear();
    }

    public static class AuthenticationCallContext
    {
        /// <summary>Drops whatever identity the current thread carries.</summary>
        public static void DeleteContext() => ATAuthenticationServices.Clear();
    }

    public class ATSecurityManager
    {
        public static readonly ATSecurityManager Instance = new ATSecurityManager();

        readonly List<Assembly> m_assemblies = new List<Assembly>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RegisterAssembly()
        {
            var assembly = Assembly.GetCallingAssembly();
            lock (m_assemblies)
            {
                if (!m_assemblies.Contains(assembly))
                    m_assemblies.Add(assembly);
            }
        }
    }
}
