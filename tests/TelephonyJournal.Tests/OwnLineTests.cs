/*
 * Holds the shared test setup and tests for calls on u1's own line. A collection definition runs
 * every "module" test one at a time, with a fixture that sends the module's log to a file.
 * RunningHost starts the module under the example Host, adds u1 on l1, feeds it script lines and
 * stops it on dispose. The tests then check the partner contact, notifications, number and idle
 * filters, reopening a closed line, dynamic lines, and when the entry is written after a directory
 * search.
 */
using System;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Journal;
using TelephonyJournal.Example;
using Xunit;

namespace TelephonyJournal.Tests
{
    /// <summary>
    /// DisableParallelization keeps the classes of this collection from running alongside each
    /// other, since they share the static log output and each starts the module. xUnit builds one
    /// ModuleLog before the collection's first test.
    /// </summary>
    [CollectionDefinition("module", DisableParallelization = true)]
    public class ModuleCollection : ICollectionFixture<ModuleLog> { }

    /// <summary>
    /// The module's log goes to module.log beside the tests: the test host drains its own stderr
    /// too slowly, and a full pipe would block the module's threads while they log.
    /// </summary>
    public sealed class ModuleLog
    {
        /// <summary>
        /// This StreamWriter constructor replaces any existing module.log, and AutoFlush pushes
        /// every write to the file at once.
        /// </summary>
        public ModuleLog() => CALBEREL.Atlas.Log.ATLoggingEx.Output = new System.IO.StreamWriter(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "module.log")) { AutoFlush = true };
    }

    /// <summary>Starts the module under the example's host with a user u1 on line l1 (201).</summary>
    public sealed class RunningHost : IDisposable
    {
        public RunningHost(params string[] a_config)
        {
            Host = new Host();
            Host.Start(a_config);
            // Registers u1 with virtual line v1, line l1 on 201 and client cl1; OwnLineTests later
            // removes cl1 with unclient.
            Run("user u1 Anna Berg 201 email=anna@example.org", "vline v1 u1", "wait 0.5", "line l1 v1 201", "client cl1", "wait 0.5");
        }

        public Host Host { get; }

        public void Run(params string[] a_lines)
        {
            // Lines run one after another through Host.Execute, and the loop itself adds no pause
            // between them.
            foreach (var line in a_lines)
                Host.Execute(line);
        }

        public static void Until(Func<bool> a_condition, double a_seconds = 3)
        {
            var until = DateTime.UtcNow.AddSeconds(a_seconds);
            // Polls every 20 ms and returns quietly at the deadline, leaving the caller's next
            // assertion to report a failure. The condition is checked at least once, and the
            // default 3 s allows about 150 polls.
            while (!a_condition() && DateTime.UtcNow < until)
                Thread.Sleep(20);
        }

        /// <summary>The journal once no more writes came for a short while.</summary>
        public EfJournalEntry[] Settled()
        {
            // Waits 300 ms so that writes from the last script lines can reach the journal, then
            // copies the entries into an array for the assertions.
            Thread.Sleep(300);
            return Host.Journal.Entries.ToArray();
        }

        /// <summary>
        /// Asserts that Stop ends in ModuleStopped, so every using block also checks that the
        /// module shuts down.
        /// </summary>
        public void Dispose() => Assert.Equal(CALBEREL.Atlas.Loader.ATModuleState.ModuleStopped, Host.Stop());
    }

    [Collection("module")]
    public class OwnLineTests
    {
        [Fact]
        public void AnsweredCallIsJournaledWithTheContactAndClientsAreTold()
        {
            using (var host = new RunningHost())
            {
                // The call spends one scripted second connected, which should give
                // SecondsConnected 1. The contact's name, surname first, should appear in the
                // entry and in the single notification.
                host.Run("contact k1 sn=Meyer givenName=Paul telephoneNumber=+49301001", "call c1 l1 in +49301001", "state c1 Alerting", "state c1 Connected", "wait 1", "state c1 Idle");
                // Waits for the notification before the journal is read, so both assertions see
                // the finished call.
                RunningHost.Until(() => host.Host.Notifications.Count > 0);
                var entry = Assert.Single(host.Settled());
                Assert.Equal(host.Host.UserGuid("u1").Guid, entry.FkUserProxyGuid);
                Assert.Equal(ATComStateEnum.CallAnswered, (ATComStateEnum)entry.ComState);
                Assert.Equal("Meyer, Paul", entry.PartnerJournalContact.DisplayName);
                Assert.Equal(1, entry.SecondsConnected);
                Assert.Contains("Meyer, Paul", Assert.Single(host.Host.Notifications));
            }
        }

        [Fact]
        public void NumberFilterDropsInternalPartnersAndFallsBackInTheHistory()
        {
            using (var host = new RunningHost())
            {
                // Calls with 299, 297 and 296 match the registered VoiceMail, ATTIN_ALLDEVICES and
                // ATTIN_CALLCENTER numbers and leave no entry. c4's partner changes to 299 before
                // Idle, yet its entry keeps the earlier external number.
                host.Run("number VoiceMail 299", "number ATTIN_ALLDEVICES 297", "number ATTIN_CALLCENTER 296",
                    "call c1 l1 out 299", "state c1 Ringback", "state c1 Connected", "state c1 Idle",
                    "call c2 l1 in 297", "state c2 Alerting", "state c2 Idle",
                    "call c3 l1 in 296", "state c3 Alerting", "state c3 Connected", "state c3 Idle",
                    "call c4 l1 in +49301002", "state c4 Alerting", "state c4 Connected", "partner c4 299", "state c4 Idle");
                var entry = Assert.Single(host.Settled());
                Assert.Equal("+49301002", entry.PartnerCallNumber.DisplayNumber);
            }
        }

        [Fact]
        public void IdleFiltersDropUnplacedRedirectedAndPredictiveCalls()
        {
            using (var host = new RunningHost())
            {
                // c1 goes idle without connecting, c2 is redirected to voicemail, c3 to the own
                // phone 205, c4 is predictive, and c5 is redirected to an external number. Only
                // one entry, RedirectionBusy, should remain.
                host.Run("number VoiceMail 299", "number Phone 205",
                    "call c1 l1 out +49301003", "state c1 Idle",
                    "call c2 l1 in +49301004", "state c2 Alerting", "redirected c2 299", "state c2 Idle",
                    "call c3 l1 in +49301005", "state c3 Alerting", "redirected c3 205 forwarded2", "state c3 Idle",
                    "call c4 l1 out +49301006", "calldata c4 predictive=true", "state c4 Ringback", "state c4 Connected", "state c4 Idle",
                    "call c5 l1 in +49301007", "state c5 Alerting", "redirected c5 +49301008", "state c5 Idle");
                var entry = Assert.Single(host.Settled());
                Assert.Equal(ATComStateEnum.RedirectionBusy, (ATComStateEnum)entry.ComState);
            }
        }

        [Fact]
        public void LineClosedByTheServerIsOpenedAgainAndAClientThatUnregisteredIsNotTold()
        {
            using (var host = new RunningHost())
            {
                // The single entry shows the closed line was opened again. With cl1 unregistered
                // no notification should come, so Until runs its full second before Empty is
                // checked.
                host.Run("line-close l1", "wait 0.5", "unclient cl1", "call c1 l1 in +49301013", "state c1 Alerting", "state c1 Idle");
                Assert.Single(host.Settled());
                RunningHost.Until(() => host.Host.Notifications.Count > 0, 1);
                Assert.Empty(host.Host.Notifications);
            }
        }

        [Fact]
        public void WithoutOpenAllLinesADynamicLineIsNotOpened()
        {
            using (var host = new RunningHost("config TelephonyJournal OpenAllLines=false JournalDynamicLines=false"))
            {
                // v2 is marked DynamicLine, and with both options off its line l2 should stay
                // closed while l1 is open.
                host.Run("vline v2 u1 DynamicLine", "wait 0.5", "line l2 v2 209", "wait 0.5");
                Assert.True(host.Host.Line("l1").IsOpen);
                Assert.False(host.Host.Line("l2").IsOpen);
            }
        }

        [Fact]
        public void SearchedEntryIsWrittenOnceAfterTheLastDirectoryResult()
        {
            using (var host = new RunningHost())
            {
                host.Run("contact k1 sn=Lang telephoneNumber=+49301009", "contact k2 sn=Kurz telephoneNumber=+49301010",
                    "call c1 l1 in +49301009", "forwarded c1 +49301010", "state c1 Alerting", "state c1 Connected", "state c1 Idle");
                RunningHost.Until(() => host.Host.Notifications.Count > 0);
                var entry = Assert.Single(host.Settled());
                // The second contact matches the forwarding number. ModifyCount 1 and one
                // notification mean the entry is written and reported once, after the last
                // directory result.
                Assert.Equal(1, entry.ModifyCount);
                Assert.Equal("Kurz", entry.CallSerial.RedirectingParty.ExternalName);
                Assert.Single(host.Host.Notifications);
            }
        }

        [Fact]
        public void WriteModeOneWritesAndTellsAtOnceAndSkipsTheWriteAfterTheSearch()
        {
            using (var host = new RunningHost("config TelephonyJournal JournalWriteMode=1"))
            {
                host.Run("call c1 l1 in +49301011", "state c1 Alerting", "state c1 Idle");
                RunningHost.Until(() => host.Host.Notifications.Count > 0);
                var entry = Assert.Single(host.Settled());
                // With JournalWriteMode=1 the entry is written and reported right away, and
                // ModifyCount 0 shows no second write followed the search.
                Assert.Equal(0, entry.ModifyCount);
                Assert.Single(host.Host.Notifications);
            }
        }
    }
}
