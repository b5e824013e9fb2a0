/*
 * Checks the journal sync of an MXP line: sync commands report calls from the line, which the
 * module journals. The stored position per line follows the newest journaled call while the line
 * can sync and the user has sync on.
 */
using System;
using System.Linq;
using Xunit;

namespace TelephonyJournal.Tests
{
    [Collection("module")]
    public class JournalSyncTests
    {
        /// <summary>u1's line l1 is an MXP line that can sync, with sync on.</summary>
        static RunningHost Syncing()
        {
            var host = new RunningHost();
            host.Run("mxp l1", "synccaps l1", "userdata u1 sync=on", "configchange u1");
            return host;
        }

        /// <summary>
        /// Null means no position is set for the line.
        /// </summary>
        static DateTime? Position(RunningHost a_host, string a_line) => a_host.Host.JournalSync.GetPosition(a_host.Host.Line(a_line).Guid);

        [Fact]
        public void ReportedCallsAreJournaledAndThePositionFollowsTheNewest()
        {
            using (var host = Syncing())
            {
                host.Run("sync l1 in +49306001 300 20 | out +49306002 200 0 | in +49306003 100 30");
                var entries = host.Settled();
                Assert.Equal(new[] { "+49306001", "+49306002", "+49306003" }, entries.Select(x => x.PartnerCallNumber.DisplayNumber));
                Assert.Equal(entries.Max(x => x.TimeStarted), Position(host, "l1"));
            }
        }

        [Fact]
        public void CallsRepeatingTheLastJournaledOneWithinTheGapAreSkipped()
        {
            using (var host = Syncing())
            {
                host.Run("sync l1 in +49306004 300 20", "wait 0.3",
                    "sync l1 in +49306004 290 20 | in +49306004 280 20 | in +49306005 270 10 | in +49306004 260 20",
                    "sync l1 in +49306006 200 0", "wait 0.3", "sync l1 in +49306006 100 0");
                // The 290 and 280 reports repeat +49306004 and are dropped; the 260 one follows
                // +49306005 and is kept; the second +49306006 report, at 100 against 200, is kept
                // too.
                Assert.Equal(new[] { "+49306004", "+49306005", "+49306004", "+49306006", "+49306006" }, host.Settled().Select(x => x.PartnerCallNumber.DisplayNumber));
            }
        }

        [Fact]
        public void PositionIsSetOnlyForCapableOpenLinesWithSyncOn()
        {
            using (var host = Syncing())
            {
                Assert.Null(Position(host, "l1"));
                // l2 is MXP but gets no synccaps, so only l1's call sets a position; before any
                // call l1 has none.
                host.Run("line l2 v1 202", "mxp l2", "wait 0.3", "call c1 l1 in +49306007", "state c1 Alerting", "state c1 Idle",
                    "call c2 l2 in +49306008", "state c2 Alerting", "state c2 Idle");
                Assert.Equal(host.Settled().Single(x => x.PartnerCallNumber.DisplayNumber == "+49306007").TimeStarted, Position(host, "l1"));
                Assert.Null(Position(host, "l2"));
                // Switching sync off clears l1's stored position.
                host.Run("userdata u1 sync=off", "configchange u1");
                Assert.Null(Position(host, "l1"));
            }
        }
    }
}
