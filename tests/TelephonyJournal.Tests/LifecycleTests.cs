using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.TelephonyJournal;
using TelephonyJournal.Example;
using Xunit;

namespace TelephonyJournal.Tests
{
    [Collection("module")]
    public class LifecycleTests
    {
        [Fact]
        public void StartRunsThroughTheJobQueueToRunningAndStopStops()
        {
            var host = new Host();
            host.Start(new string[0]);
            Assert.Equal(ATModuleState.ModuleRunning, host.Module.State);
            Assert.NotNull(host.Module.GetObject("TelephonyServices"));
            Assert.Equal(ATModuleState.ModuleStopped, host.Stop());
            Assert.Null(host.Module.GetObject("TelephonyServices"));
        }

        [Fact]
        public void SetStateKeepsAStoppingModuleFromRunningAgain()
        {
            var module = new TelephonyJournalModuleInfo();
            module.SetState(ATModuleState.ModuleStopPending);
            module.SetState(ATModuleState.ModuleRunning);
            Assert.Equal(ATModuleState.ModuleStopPending, module.State);
            module.SetState(ATModuleState.ModuleStopped);
            module.SetState(ATModuleState.ModuleRunning);
            Assert.Equal(ATModuleState.ModuleStopped, module.State);
            module.SetState(ATModuleState.ModuleStarting);
            Assert.Equal(ATModuleState.ModuleStarting, module.State);
        }

        [Fact]
        public void FailedStartStopsWithTheErrorAndRetriesLater()
        {
            var job = new Job_Start();
            var insert = new ArrayList();
            job.HandleError(insert, new InvalidOperationException("no journal"));
            Assert.Equal(2, insert.Count);
            Assert.Equal(JobID.ErrorStop, ((Job)insert[0]).ID);
            Assert.True(((Job)insert[0]).GetStateInfo(out var info) && info.Contains("no journal"));
            Assert.Equal(JobID.Start, ((Job)insert[1]).ID);
            Assert.True(((Job)insert[1]).TicksExecute >= CALBEREL.Atlas.Telephony.ATTCltRoot.TickCount + 44000);
        }

        class RecordingJob : Job
        {
            readonly List<string> m_log;
            readonly string m_name;
            readonly Job[] m_dependents;

            public RecordingJob(string a_name, List<string> a_log, params Job[] a_dependents) : base(JobID.SetState)
            {
                m_name = a_name;
                m_log = a_log;
                m_dependents = a_dependents;
            }

            public override void Execute(ArrayList a_insertJobs)
            {
                lock (m_log)
                    m_log.Add(m_name);
                a_insertJobs.AddRange(m_dependents);
            }
        }

        [Fact]
        public void JobQueueRunsDependentsFirstAndDelayedJobsByDueTime()
        {
            var log = new List<string>();
            var late = new RecordingJob("late", log);
            late.SetDelay(600);
            var early = new RecordingJob("early", log);
            early.SetDelay(300);
            var first = new RecordingJob("first", log, new RecordingJob("dependent1", log), new RecordingJob("dependent2", log));
            var queue = JobQueue.OneInstance;
            queue.Init(new TelephonyJournalModuleInfo());
            queue.AddJob(late);
            queue.AddJob(early);
            queue.AddJob(first);
            queue.AddJob(new RecordingJob("last", log));
            Assert.True(late.WaitDone(TimeSpan.FromSeconds(5), false));
            queue.Shutdown(true);
            Host.WaitForJobQueueShutdown();
            Assert.Equal(new[] { "first", "dependent1", "dependent2", "last", "early", "late" }, log);
        }
    }
}
