// Stand-in for the host's directory (CALBEREL.Atlas.VDir, CALBEREL.Atlas.Query): contacts held in
// memory, found by phone number through the voice number columns (also asynchronously with the
// caller's key and callback) or by entryID; a pending query can be cancelled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas.Query;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.VDir.Mapping;

namespace CALBEREL.Atlas.VDir.Mapping
{
    public class VDAttribute
    {
        public VDAttribute(string a_name, IEnumerable<string> a_values)
        {
            Name = a_name;
            Values = a_values?.ToList() ?? new List<string>();
        }

        public string Name { get; }
        public IReadOnlyList<string> Values { get; }
    }

    /// <summary>One directory entry: named attributes with their values.</summary>
    public class VDRecord
    {
        readonly List<VDAttribute> m_attributes = new List<VDAttribute>();

        public VDRecord() { }

        public VDRecord(IDictionary<string, string> a_values)
        {
            foreach (var value in a_values)
                Set(value.Key, value.Value);
        }

        public void Set(string a_name, string a_value)
        {
            m_attributes.RemoveAll(x => x.Name == a_name);
            m_attributes.Add(new VDAttribute(a_name, new[] { a_value }));
        }

        public VDAttribute this[string a_name] => m_attributes.FirstOrDefault(x => x.Name == a_name) ?? new VDAttribute(a_name, null);

        /// <summary>A copy with only the given attributes, in their order.</summary>
        internal VDRecord Project(IEnumerable<string> a_names)
        {
            var copy = new VDRecord();
            foreach (var name in a_names ?? m_attributes.Select(x => x.Name))
                copy.m_attributes.Add(this[name]);
            return copy;
        }
    }
}

namespace CALBEREL.Atlas.VDir.Extensions
{
    public static class VDAttributeExtensions
    {
        /// <summary>The attribute's first value; empty when it has none.</summary>
        public static string GetFirstStringValue(this VDAttribute a_attribute) => a_attribute?.Values.FirstOrDefault() ?? string.Empty;
    }
}

namespace CALBEREL.Atlas.VDir
{
    public delegate void VDQueryCallNumberDone(ATGuid a_queryKey, int a_searchError, List<VDRecord> a_results);

    public class VDQueryCallNumber
    {
        public VDQueryCallNumber(ATTCallNumber a_number, bool a_exact, ATGuid a_owner, string[] a_columns, string[] a_returnFields)
        {
            Number = a_number;
            Exact = a_exact;
            Columns = a_columns;
            ReturnFields = a_returnFields;
        }

        public ATTCallNumber Number { get; }
        public bool Exact { get; }
        public string[] Columns { get; }
        public string[] ReturnFields { get; }
    }

    public static class VDConfigSchema
    {
        static readonly string[] s_voiceColumns = { "telephoneNumber", "mobile", "homePhone", "telephoneNumber2", "telephoneNumber3" };
        static readonly string[] s_allColumns =
        {
            "entryID", "sn", "givenName", "title", "salutation", "company", "company2", "department",
            "telephoneNumber", "mobile", "homePhone", "telephoneNumber2", "telephoneNumber3",
            "facsimileTelephoneNumber", "facsimileTelephoneNumber2", "mail", "mail2", "mail3",
            "intuserguid", "streetAddress", "postalCode", "l", "co", "st", "url", "customerID",
        };

        public static string[] GetAllDefaultVoiceNumberColumns() => s_voiceColumns.ToArray();
        public static string[] GetAllDefaultColumnsExceptPhoto() => s_allColumns.ToArray();
    }

    public static class VDServices
    {
        static readonly List<VDRecord> s_contacts = new List<VDRecord>();
        static readonly HashSet<ATGuid> s_pending = new HashSet<ATGuid>();

        /// <summary>How long an asynchronous query takes to answer.</summary>
        public static TimeSpan QueryDelay { get; set; } = TimeSpan.FromMilliseconds(50);

        public static void AddContact(VDRecord a_contact)
        {
            lock (s_contacts)
                s_contacts.Add(a_contact);
        }

        static List<VDRecord> Find(Func<VDRecord, bool> a_match, string[] a_returnFields)
        {
            lock (s_contacts)
                return s_contacts.Where(a_match).Select(x => x.Project(a_returnFields)).ToList();
        }

        static List<VDRecord> FindNumber(VDQueryCallNumber a_query)
        {
            if (ATTCallNumber.IsNullOrEmpty(a_query.Number))
                return new List<VDRecord>();
            var columns = a_query.Columns ?? VDConfigSchema.GetAllDefaultVoiceNumberColumns();
            return Find(x => columns.Any(c => a_query.Number.Compare(Extensions.VDAttributeExtensions.GetFirstStringValue(x[c]), a_query.Exact)), a_query.ReturnFields);
        }

        /// <summary>0 when entries were found, 1 when none.</summary>
        public static int QueryCallNumber(VDQueryCallNumber a_query, out List<VDRecord> a_results)
        {
            a_results = FindNumber(a_query);
            return a_results.Count > 0 ? 0 : 1;
        }

        /// <summary>Answers later on another thread through the callback, with the caller's key.</summary>
        public static bool StartQueryCallNumber(ATGuid a_key, VDQueryCallNumber a_query, VDQueryCallNumberDone a_callback)
        {
            lock (s_pending)
                s_pending.Add(a_key);
            new Thread(() =>
            {
                Thread.Sleep(QueryDelay);
                lock (s_pending)
                {
                    if (!s_pending.Remove(a_key))
                        return;
                }
                var results = FindNumber(a_query);
                a_callback(a_key, 0, results);
            }) { IsBackground = true }.Start();
            return true;
        }

        public static void Cancel(ATGuid a_key)
        {
            lock (s_pending)
                s_pending.Remove(a_key);
        }

        public static int Query(ATQuery a_query, out List<VDRecord> a_results)
        {
            var filter = a_query.Filter as ATQueryElementEqual;
            a_results = filter == null ? new List<VDRecord>() : Find(x => Extensions.VDAttributeExtensions.GetFirstStringValue(x[filter.Attribute]) == filter.Value, a_query.Attributes);
            return a_results.Count > 0 ? 0 : 1;
        }
    }
}

namespace CALBEREL.Atlas.Query
{
    public abstract class ATQueryElement
    {
    }

    public class ATQueryElementEqual : ATQueryElement
    {
        public ATQueryElementEqual(string a_attribute, string a_value)
        {
            Attribute = a_attribute;
            Value = a_value;
        }

        public string Attribute { get; }
        public string Value { get; }
    }

    public class ATQuery
    {
        public ATQueryElement Filter { get; set; }
        public string[] Attributes { get; set; }
        public string[] SearchModifiers { get; set; }

        public void SetBaseDN2Root() { }
    }
}
