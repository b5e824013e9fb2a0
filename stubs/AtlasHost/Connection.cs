// Stand-in for the host's service connection layer (CALBEREL.Atlas.Connection): wrappers that
// give a client the interface of a server registered with the object factory; a duplex contract
// is registered as a factory that binds the client's callback.
using System;

namespace CALBEREL.Atlas.Connection
{
    public class ATContractWrapper<T> : IDisposable where T : class
    {
        readonly ATServerObjects m_objects;

        protected ATContractWrapper(ATServerObjects a_objects) { m_objects = a_objects; }

        public static ATContractWrapper<T> Create(ATServerObjects a_objects) => new ATContractWrapper<T>(a_objects);

        /// <summary>The server's interface as currently registered; null while none is.</summary>
        public virtual T Interface => m_objects.Get<T>();

        public virtual void Dispose() { }
    }

    public class ATContractWrapper<T, TCallback> : ATContractWrapper<T> where T : class where TCallback : class
    {
        readonly T m_session;

        ATContractWrapper(ATServerObjects a_objects, TCallback a_callback) : base(a_objects)
        {
            m_session = a_objects.Get<Func<TCallback, T>>()?.Invoke(a_callback);
        }

        public static ATContractWrapper<T, TCallback> Create(ATServerObjects a_objects, TCallback a_callback) => new ATContractWrapper<T, TCallback>(a_objects, a_callback);

        public override T Interface => m_session;

        public override void Dispose() => (m_session as IDisposable)?.Dispose();
    }
}
