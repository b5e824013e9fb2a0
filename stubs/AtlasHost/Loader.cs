// Stand-in for the host's module loader (CALBEREL.Atlas.Loader): the module base class the host
// drives, the object registry modules hand each other, the config file path and the server state.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CALBEREL.Atlas.Loader
{
    public enum ATModuleState
    {
        Unknown = 0,
        UNKNOWN = Unknown,
        ModuleStartPending = 1,
        ModuleStarting = 2,
        STARTED = ModuleStarting,
        ModuleRunning = 3,
        RUNNING = ModuleRunning,
        ModuleStopPending = 4,
        SHUTDOWN_PENDING = ModuleStopPending,
        ModuleStopped = 5,
        STOPPED = ModuleStopped,
        ModuleError = 6,
        ERROR = ModuleError,
        Error = ModuleError,
        Reloading = 7,
    }

    public enum ATModuleInitResult
    {
        ModuleRestart = 1,
    }

    public enum ATServerState
    {
        Unknown = 0,
        Started = 1,
        ATSS_DEINIT = 2,
    }

    /// <summary>The part of a module the host loads and drives.</summary>
    public abstract class ATModuleInfo
    {
        public abstract string ModuleId { get; }
        public abstract string ModuleName { get; }
        public abstract int SetupIdCurrent { get; }

        public ATModuleInitResult Init() => InitInternal();
        public void Start() => StartInternal();
        public void Stop() => StopInternal();
        public object GetObject(string a_objectName) => GetObjectInternal(a_objectName);
        public ATModuleState State => StateInternal;
        public abstract bool IsAlive(int a_countdown);

        protected abstract ATModuleInitResult InitInternal();
        protected abstract void StartInternal();
        protected abstract void StopInternal();
        protected abstract object GetObjectInternal(string a_objectName);
        protected abstract ATModuleState StateInternal { get; }

        protected void DistributeAssemblyInfos(Assembly[] a_assemblies) { }
    }

    public static class ATLoaderServices
    {
        public const string ModuleIdAtlas = "Atlas";
        public const string ObjectNameUserManager = "UserManager";
        public const string ObjectNameUserLanguageManager = "UserLanguageManager";

        static readonly Dictionary<string, object> s_objects = new Dictionary<string, object>();

        public delegate void ServerStateChangedDelegate(ATServerState a_state);

        public static event ServerStateChangedDelegate ServerStateChanged;

        public static string ConfigFilePath { get; set; }

        public static object GetObject(string a_moduleId, string a_objectName)
        {
            lock (s_objects)
                return s_objects.TryGetValue(a_moduleId + "/" + a_objectName, out var obj) ? obj : null;
        }

        /// <summary>Hands an object of one module to the others; null withdraws it.</summary>
        public static void RegisterObject(string a_moduleId, string a_objectName, object a_object)
        {
            lock (s_objects)
            {
                if (a_object == null)
                    s_objects.Remove(a_moduleId + "/" + a_objectName);
                else
                    s_objects[a_moduleId + "/" + a_objectName] = a_object;
            }
        }

        public static void SetServerState(ATServerState a_state) => ServerStateChanged?.Invoke(a_state);
    }
}
