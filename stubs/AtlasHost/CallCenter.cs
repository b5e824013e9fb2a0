// Stand-in for the host's call-center server (CALBEREL.Atlas.CallCenter): clients connect with a
// callback, and the server reports queue calls (queue, caller, agents and their times) to them.
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.CallCenter.Info;

namespace CALBEREL.Atlas.CallCenter.Info
{
    [Flags]
    public enum ATCallCenterJournalInfoControl
    {
        QueueLooping = 0x1,
        AnsweredCall = QueueLooping,
        AgentConnectedLooping = 0x2,
        NoAgentConnectedLooping = 0x4,
    }

    [Flags]
    public enum ATCallCenterEventChangedFlags
    {
        CallInfoState = 0x1,
        CallInfoLines = 0x2,
    }

    public enum ATCallCenterCallType
    {
        Incoming = 0,
        Outgoing = 1,
    }

    public class ATCallCenterAgentInfoEventArgs : EventArgs { }
    public class ATCallCenterQueueInfoEventArgs : EventArgs { }
    public class ATCallCenterConfigChangedInfoEventArgs : EventArgs { }

    /// <summary>One agent's part of a queue call.</summary>
    public class ATCallCenterAgentCallData
    {
        public ATGuid Agent { get; set; }
        public DateTime Offering { get; set; }
        public DateTime Connected { get; set; } = DateTime.MinValue;
        public DateTime End { get; set; }

        public override string ToString() => $"{Agent} offered {Offering:HH:mm:ss}" + (Connected != DateTime.MinValue ? $" connected {Connected:HH:mm:ss}" : "");
    }

    public class ATCallCenterQueueCallInfoEventArgs : EventArgs
    {
        public string CallID { get; set; }
        public string QueueName { get; set; }
        public string QueueID { get; set; }
        public string CalledQueueNumber { get; set; }
        public string CallerNumber { get; set; }
        public ATCallCenterCallType CallerType { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public ATGuid CnoServiceGuid { get; set; }
        public ATCallCenterEventChangedFlags EventChangedFlags { get; set; }
        public ATCallCenterJournalInfoControl JournalControlFlags { get; set; }
        public List<ATGuid> QueueAgents { get; set; } = new List<ATGuid>();
        public List<ATCallCenterAgentCallData> AgentData { get; set; } = new List<ATCallCenterAgentCallData>();
        public bool AgentConnected => AgentData.Any(x => x.Connected != DateTime.MinValue);

        public override string ToString() => $"queue call {CallID} '{QueueName}' from {CallerNumber} agents [{string.Join("; ", AgentData)}] control={JournalControlFlags}";
    }
}

namespace CALBEREL.Atlas.CallCenter
{
    public interface ICCInfoContract
    {
        void Connect();
    }

    public interface ICCInfoCallbackContract
    {
        void OnAgentInfo(ATCallCenterAgentInfoEventArgs a_evtArgs);
        void OnQueueInfo(ATCallCenterQueueInfoEventArgs a_evtArgs);
        void OnQueueCallInfo(ATCallCenterQueueCallInfoEventArgs a_evtArgs);
        void OnConfigChangedInfo(ATCallCenterConfigChangedInfoEventArgs a_evtArgs);
    }

    public class CCInfoServer
    {
        readonly List<ICCInfoCallbackContract> m_clients = new List<ICCInfoCallbackContract>();

        /// <summary>A client's session; Connect registers its callback, disposing drops it.</summary>
        public ICCInfoContract Session(ICCInfoCallbackContract a_callback) => new ClientSession(this, a_callback);

        public void RaiseQueueCallInfo(ATCallCenterQueueCallInfoEventArgs a_args)
        {
            ICCInfoCallbackContract[] clients;
            lock (m_clients)
                clients = m_clients.ToArray();
            foreach (var client in clients)
                client.OnQueueCallInfo(a_args);
        }

        class ClientSession : ICCInfoContract, IDisposable
        {
            readonly CCInfoServer m_server;
            readonly ICCInfoCallbackContract m_callback;

            public ClientSession(CCInfoServer a_server, ICCInfoCallbackContract a_callback)
            {
                m_server = a_server;
                m_callback = a_callback;
            }

            public void Connect()
            {
                lock (m_server.m_clients)
                {
                    if (!m_server.m_clients.Contains(m_callback))
                        m_server.m_clients.Add(m_callback);
                }
            }

            public void Dispose()
            {
                lock (m_server.m_clients)
                    m_server.m_clients.Remove(m_callback);
            }
        }
    }
}
