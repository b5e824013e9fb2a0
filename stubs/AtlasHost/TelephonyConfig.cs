// Stand-in for the host's telephony configuration and journal sync services
// (CALBEREL.Atlas.Telephony.Config and the sync part of CALBEREL.Atlas.Telephony): the PBX system
// of each line, each user's telephony data (MXP popup mode and delay, journal sync), the
// config-change event, and the device journal sync (capabilities, auto-sync positions, sync event).
using System;
using System.Collections.Generic;
using CALBEREL.Atlas.Telephony.Config;

namespace CALBEREL.Atlas.Telephony.Config
{
    [Flags]
    public enum ATTConfigObject
    {
        ConfigObjectLine = 0x1,
        ConfigObjectVirtualLine = 0x2,
        AttcfgTelephonyJournal = ConfigObjectLine | ConfigObjectVirtualLine,
    }

    public enum ATTConfigChangeReason { }
    public enum ATTConfigObjectChange { }

    public class ATTConfigObjectSerial
    {
    }

    public delegate void ATTOnConfigChangeEventHandler(ATTConfigObject a_objectType, ATGuid a_guid, ATTConfigChangeReason a_reason, ATTConfigObjectChange a_change, ATTConfigObjectSerial a_deletedObject);

    public enum ATTPBXSystem
    {
        Unknown = 0,
        PXPBroker = 1,
    }

    [Flags]
    public enum ATTMXPPopupMode
    {
        PopupModeOff = 0,
        ToUser = 0x1,
        ToUserWithNameOnly = 0x2,
        ToOthers = 0x4,
        ToOthersOnlyKnownCaller = 0x8,
        ToOthersOnlyInternal = 0x10,
        ToOthersOnlyExternal = 0x20,
    }

    [Flags]
    public enum ATTMXPJournalSync
    {
        JournalSyncEnabled = 0x1,
    }

    public class ATTUserDataObjectSerial
    {
        public ATTMXPPopupMode MXPPopupMode { get; set; }
        /// <summary>Seconds.</summary>
        public int MXPPopupDelay { get; set; }
        public ATTMXPJournalSync MXPJournalSync { get; set; }
    }

    /// <summary>The configuration database of the telephony server.</summary>
    public class ATTConfigStore
    {
        readonly Dictionary<ATGuid, ATTPBXSystem> m_pbxSystems = new Dictionary<ATGuid, ATTPBXSystem>();
        readonly Dictionary<ATGuid, ATTUserDataObjectSerial> m_userData = new Dictionary<ATGuid, ATTUserDataObjectSerial>();
        readonly List<ATTConfigManager> m_managers = new List<ATTConfigManager>();

        public void SetPBXSystem(ATGuid a_line, ATTPBXSystem a_system)
        {
            lock (m_pbxSystems)
                m_pbxSystems[a_line] = a_system;
        }

        public ATTPBXSystem GetPBXSystem(ATGuid a_line)
        {
            lock (m_pbxSystems)
                return m_pbxSystems.TryGetValue(a_line, out var system) ? system : ATTPBXSystem.Unknown;
        }

        /// <summary>The user's data, created on first use.</summary>
        public ATTUserDataObjectSerial UserData(ATGuid a_user)
        {
            lock (m_userData)
            {
                if (!m_userData.TryGetValue(a_user, out var data))
                    m_userData[a_user] = data = new ATTUserDataObjectSerial();
                return data;
            }
        }

        public ATTUserDataObjectSerial GetUserData(ATGuid a_user)
        {
            lock (m_userData)
                return m_userData.TryGetValue(a_user, out var data) ? data : null;
        }

        internal void Register(ATTConfigManager a_manager)
        {
            lock (m_managers)
            {
                if (!m_managers.Contains(a_manager))
                    m_managers.Add(a_manager);
            }
        }

        internal void Unregister(ATTConfigManager a_manager)
        {
            lock (m_managers)
                m_managers.Remove(a_manager);
        }

        /// <summary>Tells the registered managers that an object of the type has changed.</summary>
        public void RaiseConfigChange(ATTConfigObject a_type, ATGuid a_guid)
        {
            ATTConfigManager[] managers;
            lock (m_managers)
                managers = m_managers.ToArray();
            foreach (var manager in managers)
                manager.Raise(a_type, a_guid);
        }
    }

    public class ATTConfigManager
    {
        readonly ATTConfigStore m_store;
        ATTConfigObject m_registered;

        public ATTConfigManager(bool a_server)
        {
            m_store = ATObjectFactory.Instance.ServerObjects.Get<ATTConfigStore>() ?? throw new InvalidOperationException("no telephony configuration");
        }

        public event ATTOnConfigChangeEventHandler OnConfigChange;

        public ATTConfigStore PBXLineManager => m_store;
        public ATTConfigStore VirtualLineManager => m_store;

        public void RegisterEvent(ATTConfigObject a_objects, bool a_withDeleted)
        {
            m_registered |= a_objects;
            m_store.Register(this);
        }

        public void UnregisterAllEvents()
        {
            m_registered = 0;
            m_store.Unregister(this);
        }

        internal void Raise(ATTConfigObject a_type, ATGuid a_guid)
        {
            if ((m_registered & a_type) != 0)
                OnConfigChange?.Invoke(a_type, a_guid, default(ATTConfigChangeReason), default(ATTConfigObjectChange), null);
        }
    }
}

namespace CALBEREL.Atlas.Telephony
{
    [Flags]
    public enum ATTJournalSyncCaps
    {
        SyncCapsSupported = 0x1,
    }

    public delegate void ATTJournalSyncEventHandler(ATGuid a_requestID, ATGuid a_guidVirtualLine, ATGuid a_guidLine, List<ATTCallSerial> a_data);

    public interface IATTJournalSyncService
    {
        event ATTJournalSyncEventHandler OnJournalSync;
        ATTJournalSyncCaps GetSyncCaps(ATGuid a_guidVirtualLine, ATGuid a_guidLine);
        void SetAutoSync(ATGuid a_guidVirtualLine, ATGuid a_guidLine, DateTime a_position);
        void RemoveAutoSync(ATGuid a_guidVirtualLine, ATGuid a_guidLine);
    }

    /// <summary>Device journal sync: which lines can sync, their positions, and the sync reports.</summary>
    public class ATTJournalSyncService : IATTJournalSyncService
    {
        readonly HashSet<ATGuid> m_capable = new HashSet<ATGuid>();
        readonly Dictionary<ATGuid, DateTime> m_positions = new Dictionary<ATGuid, DateTime>();

        public event ATTJournalSyncEventHandler OnJournalSync;

        public void SetCapable(ATGuid a_guidLine)
        {
            lock (m_capable)
                m_capable.Add(a_guidLine);
        }

        public ATTJournalSyncCaps GetSyncCaps(ATGuid a_guidVirtualLine, ATGuid a_guidLine)
        {
            lock (m_capable)
                return m_capable.Contains(a_guidLine) ? ATTJournalSyncCaps.SyncCapsSupported : 0;
        }

        public void SetAutoSync(ATGuid a_guidVirtualLine, ATGuid a_guidLine, DateTime a_position)
        {
            lock (m_positions)
                m_positions[a_guidLine] = a_position;
        }

        public void RemoveAutoSync(ATGuid a_guidVirtualLine, ATGuid a_guidLine)
        {
            lock (m_positions)
                m_positions.Remove(a_guidLine);
        }

        /// <summary>The line's auto-sync position, or null when it has none.</summary>
        public DateTime? GetPosition(ATGuid a_guidLine)
        {
            lock (m_positions)
                return m_positions.TryGetValue(a_guidLine, out var position) ? position : (DateTime?)null;
        }

        /// <summary>The device reports the calls of its journal.</summary>
        public void RaiseSync(ATGuid a_guidVirtualLine, ATGuid a_guidLine, List<ATTCallSerial> a_calls) => OnJournalSync?.Invoke(ATGuid.NewGuid(), a_guidVirtualLine, a_guidLine, a_calls);
    }
}
