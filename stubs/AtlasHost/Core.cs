// Stand-in for the host's core library (CALBEREL.Atlas): guids, event args, URIs, thread-safe
// lists, low-priority async events and the object factory that hands out the host's servers.
// Written from how the journal module calls it; it is not the host's code.
using System;
using System.Collections.Generic;
using System.Threading;

namespace CALBEREL.Atlas
{
    public struct ATGuid : IEquatable<ATGuid>
    {
        readonly Guid m_guid;

        public ATGuid(Guid a_guid) { m_guid = a_guid; }
        public ATGuid(string a_guid) { m_guid = new Guid(a_guid); }

        public static readonly ATGuid Empty = new ATGuid(System.Guid.Empty);
        public static ATGuid EmptyGuid() => Empty;
        public static ATGuid NewGuid() => new ATGuid(System.Guid.NewGuid());

        public Guid Guid => m_guid;
        public bool IsEmptyGuid => m_guid == System.Guid.Empty;

        public static implicit operator Guid(ATGuid a_guid) => a_guid.m_guid;
        public static implicit operator ATGuid(Guid a_guid) => new ATGuid(a_guid);
        public static bool operator ==(ATGuid a, ATGuid b) => a.m_guid == b.m_guid;
        public static bool operator !=(ATGuid a, ATGuid b) => a.m_guid != b.m_guid;
        public bool Equals(ATGuid a_other) => m_guid == a_other.m_guid;
        public override bool Equals(object a_obj) => a_obj is ATGuid g && Equals(g);
        public override int GetHashCode() => m_guid.GetHashCode();
        public override string ToString() => m_guid.ToString();
    }

    public class ATGuidCollection : List<ATGuid>
    {
        public ATGuidCollection() { }
        public ATGuidCollection(IEnumerable<ATGuid> a_guids) : base(a_guids) { }
        public ATGuidCollection Clone() => new ATGuidCollection(this);
    }

    public class ATEventArg<T> : EventArgs
    {
        public ATEventArg(T a_data) { Data = a_data; }
        public T Data { get; }
    }

    /// <summary>A typed address such as tel:+4930123 or xmpp:anna@example.org.</summary>
    public class ATUri
    {
        public enum UriKind { Unknown, TelUri, XmppUri, MailUri }

        public static readonly ATUri Empty = new ATUri(UriKind.Unknown, "");

        public ATUri(UriKind a_kind, string a_value)
        {
            Kind = a_kind;
            Value = a_value ?? "";
        }

        public UriKind Kind { get; }
        public string Value { get; }

        public bool IsUriValidAndNotEmpty(UriKind a_kind) => Kind == a_kind && Value.Length > 0;

        public override string ToString()
        {
            switch (Kind)
            {
                case UriKind.TelUri: return "tel:" + Value;
                case UriKind.XmppUri: return "xmpp:" + Value;
                case UriKind.MailUri: return "mailto:" + Value;
                default: return Value;
            }
        }
    }

    public class ATThreadSafeList<T>
    {
        readonly List<T> m_items = new List<T>();

        /// <summary>Adds the item unless it is already listed.</summary>
        public bool TryAdd(T a_item)
        {
            lock (m_items)
            {
                if (m_items.Contains(a_item))
                    return false;
                m_items.Add(a_item);
                return true;
            }
        }

        public void ForEach(Action<T> a_action)
        {
            T[] copy;
            lock (m_items)
                copy = m_items.ToArray();
            foreach (var item in copy)
                a_action(item);
        }
    }

    public interface IATAsyncLowPrioEventCallback
    {
        void OnEventFinished(Delegate a_delegate, object a_result);
        void OnEventError(Delegate a_delegate, Exception a_error);
    }

    /// <summary>Fires client delegates on a thread of their own and reports the outcome back.</summary>
    public class ATAsyncLowPrioEvent
    {
        public static readonly ATAsyncLowPrioEvent Global = new ATAsyncLowPrioEvent();

        public void FireAndCallback(IATAsyncLowPrioEventCallback a_callback, Delegate a_delegate, params object[] a_args)
        {
            new Thread(() =>
            {
                object result;
                try
                {
                    result = a_delegate.DynamicInvoke(a_args);
                }
                catch (System.Reflection.TargetInvocationException ex)
                {
                    a_callback.OnEventError(a_delegate, ex.InnerException);
                    return;
                }
                catch (Exception ex)
                {
                    a_callback.OnEventError(a_delegate, ex);
                    return;
                }
                a_callback.OnEventFinished(a_delegate, result);
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>The servers the host exposes, keyed by their contract type.</summary>
    public class ATServerObjects
    {
        readonly Dictionary<Type, object> m_objects = new Dictionary<Type, object>();

        public void Register<T>(T a_object) where T : class
        {
            lock (m_objects)
                m_objects[typeof(T)] = a_object;
        }

        public T Get<T>() where T : class
        {
            lock (m_objects)
                return m_objects.TryGetValue(typeof(T), out var obj) ? (T)obj : null;
        }
    }

    public class ATObjectFactory
    {
        public static readonly ATObjectFactory Instance = new ATObjectFactory();

        public ATServerObjects ServerObjects { get; } = new ATServerObjects();

        /// <summary>A wrapper for a registered contract, or null when none is registered.</summary>
        public Connection.ATContractWrapper<T> Resolve<T>(bool a_throwIfMissing) where T : class
        {
            if (ServerObjects.Get<T>() == null)
            {
                if (a_throwIfMissing)
                    throw new InvalidOperationException(typeof(T).Name + " not available");
                return null;
            }
            return Connection.ATContractWrapper<T>.Create(ServerObjects);
        }
    }

    public static class ATDisposableExtensions
    {
        public static void SafeDispose(this IDisposable a_object)
        {
            try
            {
                a_object?.Dispose();
            }
            catch
            {
            }
        }
    }
}

namespace CALBEREL.Atlas.Config
{
    public static class ATConfigFile
    {
        /// <summary>Counts the resets of the configuration file; the stand-in host never resets it.</summary>
        public static long ConfigFileResetCounter { get; }
    }
}
