// Stand-in for the host's push notification server (CALBEREL.Atlas.PushNotifications.Client):
// records every notification queued for a user's mobile device.
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.Telephony;

namespace CALBEREL.Atlas.PushNotifications.Client
{
    [Flags]
    public enum PNCallTypes
    {
        ISDN = 0x1,
        ATA = 0x2,
        CPaaS = 0x4,
    }

    public enum PNMessageTypes
    {
        DeviceInCall = 1,
    }
}

namespace CALBEREL.Atlas.PushNotifications.Client.Wcf.Contracts
{
    public interface IPNManagerServerContract
    {
        void QueueNotificationCall(ATGuid a_user, ATTCallNumber a_number, PNCallTypes a_callType, List<ATTCallNumber> a_devicePartnerNumbers, object a_context, PNMessageTypes a_messageType);
    }

    public class PNManagerServer : IPNManagerServerContract
    {
        readonly List<string> m_queued = new List<string>();

        public IReadOnlyList<string> Queued
        {
            get
            {
                lock (m_queued)
                    return m_queued.ToList();
            }
        }

        public void QueueNotificationCall(ATGuid a_user, ATTCallNumber a_number, PNCallTypes a_callType, List<ATTCallNumber> a_devicePartnerNumbers, object a_context, PNMessageTypes a_messageType)
        {
            lock (m_queued)
                m_queued.Add($"{a_messageType} user={a_user} number={a_number} type={a_callType} devices={string.Join(",", a_devicePartnerNumbers ?? new List<ATTCallNumber>())}");
        }
    }
}
