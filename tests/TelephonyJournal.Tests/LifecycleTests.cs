/*
 * Drives the module's life cycle through the example Host, and directly through
 * TelephonyJournalModuleInfo and Job_Start. It covers a normal start and stop, a start that ends
 * in the error state, the transitions SetState accepts, IsAlive before any heartbeat, and what a
 * failed start job queues. The class joins the non-parallel "module" collection because one test
 * swaps the static log output.
 */
using System;
using System.Collections;
using System.IO;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Log;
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
            // No config lines are passed. The state is checked right after Start with no wait, so
            // the test expects Start to return only once the module is running.
            host.Start(new string[0]);
            Assert.Equal(ATModuleState.ModuleRunning, host.Module.State);
            Assert.NotNull(host.Module.GetObject("TelephonyServices"));
            Assert.Equal(ATModuleState.ModuleStopped, host.Stop());
            Assert.Null(host.Module.GetObject("TelephonyServices"));
        }

        [Fact]
        public void StartWithoutTheJournalEndsInErrorWithItsTextAndHandsOutNothing()
        {
            var output = ATLoggingEx.Output;
            var log = new StringWriter();
            // ATLoggingEx.Output is static, so the old writer is saved first and put back in
            // finally. It is restored only after Stop, so anything Stop logs still lands in the
            // StringWriter.
            ATLoggingEx.Output = log;
            var host = new Host();
            try
            {
                host.Start(new[] { "nojournal" });
                Assert.Equal(ATModuleState.ModuleError, host.Module.State);
                // The expected text is built from the runtime's own ArgumentNullException message,
                // so the check holds whatever language that message uses.
                Assert.Contains("new StateInfo: Stopped after an error: " + new ArgumentNullException().Message, log.ToString());
                Assert.Null(host.Module.GetObject("TelephonyServices"));
                Assert.Null(host.Module.GetObject("MissedCallAlertConfigManager"));
            }
            finally
            {
                host.Stop();
                ATLoggingEx.Output = output;
            }
        }

        [Fact]
        public void SetStateKeepsAStoppingModuleFromRunningAgain()
        {
            var module = new TelephonyJournalModuleInfo();
            // Once StopPending or Stopped is set, a later Running is ignored, while Starting is
            // still accepted after Stopped.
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
        public void IsAliveWithoutAHeartbeatOnlyWhileStarting()
        {
            var module = new TelephonyJournalModuleInfo();
            module.SetState(ATModuleState.ModuleStarting);
            Assert.True(module.IsAlive(3));
            module.SetState(ATModuleState.ModuleRunning);
            Assert.False(module.IsAlive(3));
        }

        [Fact]
        public void FailedStartStopsWithTheErrorAndRetriesLater()
        {
            var job = new Job_Start();
            var insert = new ArrayList();
            job.HandleError(insert, new InvalidOperationException("no journal"));
            // The order in the list matters: the error stop comes first and the retried start
            // second.
            Assert.Equal(2, insert.Count);
            Assert.Equal(JobID.ErrorStop, ((Job)insert[0]).ID);
            Assert.True(((Job)insert[0]).GetStateInfo(out var info) && info.Contains("no journal"));
            Assert.Equal(JobID.Start, ((Job)insert[1]).ID);
            // TickCount is read after HandleError. If the retry is set at the error time plus a
            // delay d, the check passes only when d is at least 44000 ticks plus the ticks that
            // passed between the two readings.
            Assert.True(((Job)insert[1]).TicksExecute >= CALBEREL.Atlas.Telephony.ATTCltRoot.TickCount + 44000);
        }
    }
}
