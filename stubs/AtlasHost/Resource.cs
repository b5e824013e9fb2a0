// Stand-in for the host's resource services (CALBEREL.Atlas.Resource): looks a module's resource
// set up by name among the loaded assemblies and formats its texts with the given arguments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace CALBEREL.Atlas.Resource
{
    /// <summary>A format text and its arguments, formatted when the text is needed.</summary>
    public class ATFormatString
    {
        readonly string m_format;
        protected readonly object[] m_args;

        public ATFormatString(string a_format, params object[] a_args)
        {
            m_format = a_format;
            m_args = a_args ?? new object[0];
        }

        protected virtual string GetFormat(CultureInfo a_culture) => m_format;

        public string GetLocalValue(string a_language)
        {
            var culture = string.IsNullOrEmpty(a_language) ? CultureInfo.CurrentUICulture : CultureInfo.GetCultureInfo(a_language);
            var format = GetFormat(culture);
            return m_args.Length == 0 ? format : string.Format(culture, format, m_args);
        }

        public override string ToString() => GetLocalValue(null);
    }

    /// <summary>A text of a resource set, kept as set, key and arguments.</summary>
    public class ATResourceString : ATFormatString
    {
        readonly string m_set;
        readonly string m_key;

        public ATResourceString(string a_set, string a_key, params object[] a_args) : base(null, a_args)
        {
            m_set = a_set;
            m_key = a_key;
        }

        protected override string GetFormat(CultureInfo a_culture) => ATResourceServices.Lookup(m_set, m_key, a_culture);
    }

    public static class ATResourceServices
    {
        static readonly Dictionary<string, ResourceManager> s_sets = new Dictionary<string, ResourceManager>();

        public static string GetString(string a_set, string a_key) => Lookup(a_set, a_key, CultureInfo.CurrentUICulture);

        public static string Format(string a_set, string a_key, object[] a_args) => new ATResourceString(a_set, a_key, a_args).ToString();

        internal static string Lookup(string a_set, string a_key, CultureInfo a_culture)
        {
            var text = FindSet(a_set)?.GetString(a_key, a_culture);
            if (text == null)
                throw new MissingManifestResourceException($"{a_set}: no text for {a_key}");
            return text;
        }

        static ResourceManager FindSet(string a_set)
        {
            lock (s_sets)
            {
                if (!s_sets.TryGetValue(a_set, out var manager))
                {
                    var suffix = a_set + ".resources";
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
                    {
                        var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n == suffix || n.EndsWith("." + suffix));
                        if (name != null)
                        {
                            manager = new ResourceManager(name.Substring(0, name.Length - ".resources".Length), assembly);
                            break;
                        }
                    }
                    if (manager != null)
                        s_sets[a_set] = manager;
                }
                return manager;
            }
        }
    }
}
