/*
 * Module entry point for the telephony journal. InitInternal, StartInternal and StopInternal
 * override the ATModuleInfo hooks, and the actual start and stop work is queued as Job_Start and
 * Job_Stop on the shared JobQueue. The class owns the journal adapter, the Telephony object and
 * the missed call mail sender; each Init method rolls itself back through its Deinit and rethrows
 * on failure. State changes go through SetState, which drops most updates while the module is
 * stopping or stopped. IsAlive compares a keep-alive counter between polls to detect a module that
 * has stopped responding.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Journal;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.TelephonyJournal.MissedCallAlert;

namespace CALBEREL.Atlas.TelephonyJournal
{
    /// <summary>
    /// ModuleInfo : Module für Gespraechsliste
    /// </summary>
    public class TelephonyJournalModuleInfo : ATModuleInfo
    {
        /// <summary>
        /// m_lastKeepAlive is incremented by KeepAlive; m_lastIsAlive holds the counter value seen
        /// at the previous IsAlive poll.
        /// </summary>
        int m_lastKeepAlive;
        int m_lastIsAlive;

        /// <summary>
        /// Class constructor for the Telephony journal module info object.
        /// </summary>
        public TelephonyJournalModuleInfo()
        {
        }

        #region Module

        ATModuleState m_state;
        string m_stateInfo = "";
        string m_errorInfo = "";

        MissedCallMailSender m_missedCallMailSender;

        internal void KeepAlive()
        {
            Interlocked.Increment(ref m_lastKeepAlive);
        }

        public override bool IsAlive(int a_countdown)
        {
            if (a_countdown == 0) // es wurde bereits dreimal bestaetigt, dass das modul tot ist
            {
                return false;
            }

            // The current counter is swapped in, and the module counts as alive if the counter
            // moved since the last poll. For example, 41 at the last poll and 43 now gives true;
            // 43 again at the next poll gives false unless the module is still starting.
            int prevIsAlive = Interlocked.Exchange(ref m_lastIsAlive, m_lastKeepAlive);

            return prevIsAlive != m_lastKeepAlive || State == ATModuleState.ModuleStarting;
        }

        public override string ModuleId => nameof(TelephonyJournal);

        public override string ModuleName => ResX.Ids_ModuleDisplayName;

        public override int SetupIdCurrent => 7;

        protected override ATModuleInitResult InitInternal()
        {
            Log.Module.LOG_DEBUGHIGH(nameof(TelephonyJournalModuleInfo) + ".InitInternal", "Initializing...");
            Assembly[] assemblies = { typeof(EfJournalEntry).Assembly };
            DistributeAssemblyInfos(assemblies);

            var mgr = ATSecurityManager.Instance;
            lock (this)
            {
                mgr.RegisterAssembly();
            }

            ConfigServices.Init();

            return ATModuleInitResult.ModuleRestart;
        }

        protected override void StartInternal()
        {
            try
            {
                Log.Module.Assert(Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA, () => $"Calling thread has ApartmentState={Thread.CurrentThread.GetApartmentState()}");
                SetState(ATModuleState.ModuleStarting);
                m_errorInfo = "";

                // The mail sender is running before Job_Start, whose failure stops it again.
                m_missedCallMailSender = new MissedCallMailSender(this);
                GetMissedCallMailSender.Start();

                JobQueue.OneInstance.Init(this);
                // The start work is only queued here. While it waits, IsAlive counts the module as
                // alive because the state is ModuleStarting.
                JobQueue.OneInstance.AddJob(new Job_Start());
            }
            catch (Exception ex)
            {
                Log.Module.Fail("CALBEREL.Atlas.TelephonyJournal.TelephonyJournalModuleInfo.Start", ex);
                // On a start failure the queue is shut down with true, unlike the false passed in
                // StopInternal, and the module is left in ModuleError.
                JobQueue.OneInstance.Shutdown(true);
                SetErrorInfo(ex.Message);
                SetState(ATModuleState.ModuleError);
            }
        }

        protected override void StopInternal()
        {
            try
            {
                Log.Module.Assert(Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA, () => $"Calling thread has ApartmentState={Thread.CurrentThread.GetApartmentState()}");

                SetState(ATModuleState.ModuleStopPending);

                // jobqueue handles both serial and parallel operations - start the stopping request in the jobqueue as the last serial operation
                JobQueue.OneInstance.AddJob(new Job_Stop(null));
                // set the concurrent shutdown request immediately to prevent starting parallel operations (do not attempt to cancel them)
                JobQueue.OneInstance.Shutdown(false);

                // The mail sender is stopped here, outside the queue, unless Job_Stop already has;
                // it may be recreated later by InitJournal.
                GetMissedCallMailSender?.Stop();
                m_missedCallMailSender = null;
            }
            catch (Exception ex)
            {
                Log.Module.Fail("CALBEREL.Atlas.TelephonyJournal.TelephonyJournalModuleInfo.Stop", ex);
                SetErrorInfo(ex.Message);
                SetState(ATModuleState.ModuleError);
            }
        }

        protected override object GetObjectInternal(string a_objectname)
        {
            // Outside ModuleRunning, every name, including the two known ones, yields null.
            if (State != ATModuleState.ModuleRunning)
            {
                return null;
            }

            switch (a_objectname)
            {
                case "TelephonyServices":
                    return GetTelephony;
                case "MissedCallAlertConfigManager":
                    return MissedCallConfigManager.Instance;

            }

            return null;
        }

        protected override ATModuleState StateInternal => m_state;

        /// <summary>
        /// Once stopping or stopped, only a new start, the stop's completion or an error may change
        /// the state; other updates are dropped.
        /// </summary>
        public void SetState(ATModuleState a_state)
        {
            // For example, a late ModuleRunning that arrives during ModuleStopPending is dropped,
            // while the ModuleStopped from the finished stop is accepted.
            if ((m_state == ATModuleState.ModuleStopped) || (m_state == ATModuleState.ModuleStopPending))
            {
                if ((a_state != ATModuleState.ModuleStarting) && (a_state != ATModuleState.ModuleError) && (a_state != ATModuleState.ModuleStopped))
                {
                    return;
                }
            }
            // Only actual changes are logged; the assignment happens either way.
            Log.Module.WriteLineIf(m_state != a_state, "CALBEREL.Atlas.TelephonyJournal.TelephonyJournalModuleInfo.SetState", "new State {0}", a_state);
            m_state = a_state;
        }

        public void SetStateInfo(string a_info)
        {
            lock (m_stateInfo)
            {
                Log.Module.WriteLineIf(m_stateInfo != a_info, "CALBEREL.Atlas.TelephonyJournal.TelephonyJournalModuleInfo.SetStateInfo", "new StateInfo: {0}", a_info);
                m_stateInfo = a_info;
            }
        }

        public void SetErrorInfo(string a_info)
        {
            lock (m_errorInfo)
            {
                Log.Module.WriteLineIf(m_errorInfo != a_info, "CALBEREL.Atlas.TelephonyJournal.TelephonyJournalModuleInfo.SetErrorInfo", "new ErrorInfo: {0}", a_info);
                m_errorInfo = a_info;
            }
        }

        internal MissedCallMailSender GetMissedCallMailSender => m_missedCallMailSender;

        #endregion

        #region Journal

        JRNAdapter m_journalAdapter;
        IJournalManager m_journalManager;

        internal JRNAdapter JournalAdapter => m_journalAdapter;

        internal IJournalManager JournalManager => m_journalManager;

        internal void InitJournal()
        {
            try
            {
                m_journalManager = ATLoaderServices.GetObject("Journal", "Journal") as IJournalManager;
                if (m_journalManager == null)  // cannot cast to IJournalManager the interface from the calling assembly.
                {
                    // A null result, which includes an object of a different type, becomes an
                    // exception, so the catch below clears any partial state.
                    throw new ArgumentNullException();
                }

                m_journalAdapter = new JRNAdapter(m_journalManager);


                // Creates a mail sender only when none exists, for example after StopInternal or
                // DeinitJournal has cleared it, so repeated calls do not start a second one.
                if (m_missedCallMailSender == null)
                {
                    m_missedCallMailSender = new MissedCallMailSender(this);
                    m_missedCallMailSender.Start();
                }
            }
            catch
            {
                // Rolls back everything set so far, including a mail sender this call may have
                // just started, then rethrows to the caller.
                DeinitJournal();
                throw;
            }
        }



        /// <summary>
        /// Each member is cleared on its own, so this also cleans up after a partly completed
        /// InitJournal; the mail sender is stopped before it is dropped.
        /// </summary>
        internal void DeinitJournal()
        {
            if (m_journalAdapter != null)
            {
                m_journalAdapter = null;
            }

            if (m_journalManager != null)
            {
                m_journalManager = null;
            }

            if (m_missedCallMailSender != null)
            {
                m_missedCallMailSender.Stop();
                m_missedCallMailSender = null;
            }
        }

        #endregion

        #region Telephony

        Telephony m_telephony;

        internal Telephony GetTelephony => m_telephony;

        internal void InitTelephony()
        {
            try
            {
                // The field is assigned before Init, so DeinitTelephony in the catch can deinit a
                // partly initialised object.
                m_telephony = new Telephony();
                m_telephony.Init(this);
            }
            catch
            {
                DeinitTelephony();
                throw;
            }
        }

        internal void DeinitTelephony()
        {
            if (m_telephony != null)
            {
                // Deinit runs before the reference is dropped, and a second call finds null and
                // does nothing.
                m_telephony.Deinit();
                m_telephony = null;
            }
        }

        #endregion
    }
}
