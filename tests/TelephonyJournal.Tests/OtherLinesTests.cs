/*
 * Checks journal entries of a second user u2, who owns l2 (202) and l3 (212), for calls that also
 * involve other lines: a consultation transfer to u1, group calls answered elsewhere, and one
 * caller reaching both of u2's lines. Each test starts its own RunningHost, because config lines
 * are passed only at start. It adds u2 with TwoUsers, runs a call script and reads the settled
 * journal filtered to u2 by Of.
 */
using System.Linq;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Journal;
using CALBEREL.Atlas.Telephony;
using Xunit;

namespace TelephonyJournal.Tests
{
    [Collection("module")]
    public class OtherLinesTests
    {
        /// <summary>u1 on l1 (201) and u2 on l2 (202).</summary>
        static RunningHost TwoUsers(params string[] a_config)
        {
            var host = new RunningHost(a_config);
            // Both lines hang off v2, so u2 owns two lines; the group tests rely on l3 being a
            // second line of the same user.
            host.Run("user u2 Bernd Kurz 202", "vline v2 u2", "wait 0.5", "line l2 v2 202", "line l3 v2 212", "wait 0.5");
            return host;
        }

        /// <summary>X talks to u2, u2 transfers X to u1 through a consultation call.</summary>
        static void Transfer(RunningHost a_host)
        {
            // Trace: an external caller is connected on l2 for 1.2 s. u2 then calls l1 from 202 as
            // a TransferConsult call redirecting from l2. The first call is redirected to 201 and
            // drops, and the consult call takes the external number as partner for 1.5 s more.
            a_host.Run("call cb l2 in +49302001", "state cb Alerting", "state cb Connected", "wait 1.2",
                "call ca l1 in 202", "calldata ca redirecting=l2", "flags ca +TransferConsult", "state ca Alerting", "state ca Connected",
                "calldata cb redirection=l1", "redirected cb 201", "state cb Idle", "partner ca +49302001", "wait 1.5", "state ca Idle");
        }

        static EfJournalEntry[] Of(RunningHost a_host, string a_user) => a_host.Settled().Where(x => x.FkUserProxyGuid == a_host.Host.UserGuid(a_user).Guid).ToArray();

        [Fact]
        public void TransferGivesTheTransferringUsersEntryTheReceiversPartyAndTalkTime()
        {
            using (var host = TwoUsers("config TelephonyJournal DelayUpdateOnConnected=00:00:01"))
            {
                Transfer(host);
                var entry = Assert.Single(Of(host, "u2"));
                Assert.Equal("201", entry.CallSerial.GetCallParty(enumCallNumbers.UserAddress, true).Number.DisplayNumber);
                // 1.2 s alone stays below 2, so this passes only when the time talked after the
                // transfer is counted into u2's entry.
                Assert.True(entry.SecondsConnected >= 2);
            }
        }

        [Fact]
        public void TransferOutsideTheWindowCreatesARedirectionEntry()
        {
            // A negative FindTransferredCallsTimeBefore leaves no window to match in. u2 keeps its
            // own entry without a user-address party, and a separate Offered entry carries 201.
            using (var host = TwoUsers("config TelephonyJournal DelayUpdateOnConnected=00:00:01 FindTransferredCallsTimeBefore=-00:00:01"))
            {
                Transfer(host);
                var entries = Of(host, "u2");
                Assert.Equal(2, entries.Length);
                var created = entries.Single(x => x.CallSerial.State == enumCallStates.Offered);
                Assert.Equal("201", created.CallSerial.GetCallParty(enumCallNumbers.UserAddress, true).Number.DisplayNumber);
                Assert.Null(entries.Single(x => x != created).CallSerial.GetCallParty(enumCallNumbers.UserAddress, true));
            }
        }

        [Fact]
        public void AnsweredGroupCallUpdatesOnlyMissedGroupEntriesInTheWindow()
        {
            using (var host = TwoUsers())
            {
                // ga and gb share callid g1 and group k1, while gc shares only the callid. ga is
                // answered on l1, so u2's entry on l2 turns CallAnswered, while the l3 entry,
                // outside the group, stays missed.
                host.Run("call ga l1 in +49302002 callid=g1", "call gb l2 in +49302002 callid=g1", "call gc l3 in +49302002 callid=g1",
                    "calldata ga group=k1", "calldata gb group=k1",
                    "state ga Alerting", "state gb Alerting", "state gc Alerting", "state ga Connected", "state gb Idle", "state gc Idle", "wait 1", "state ga Idle");
                var entries = Of(host, "u2");
                Assert.Equal(ATComStateEnum.CallAnswered, (ATComStateEnum)entries.Single(x => x.CallSerial.LineAddress == "202").ComState);
                Assert.Equal(ATComStateEnum.COMSTATE_MISSED, (ATComStateEnum)entries.Single(x => x.CallSerial.LineAddress == "212").ComState);
            }
            // With FindGroupCallsTimeAfter at -5 s the answer falls outside the window, so u2's
            // entry keeps Cms_MissedGroupCall.
            using (var host = TwoUsers("config TelephonyJournal FindGroupCallsTimeAfter=-00:00:05"))
            {
                host.Run("call ga l1 in +49302003 callid=g2", "call gb l2 in +49302003 callid=g2", "calldata ga group=k2", "calldata gb group=k2",
                    "state ga Alerting", "state gb Alerting", "state ga Connected", "state gb Idle", "wait 1", "state ga Idle");
                Assert.Equal(ATComStateEnum.Cms_MissedGroupCall, (ATComStateEnum)Assert.Single(Of(host, "u2")).ComState);
            }
        }

        [Fact]
        public void SecondLineOfTheSameUserDoesNotJournalTheGroupCallAgain()
        {
            using (var host = TwoUsers("config TelephonyJournal AutoFindOwnerGroupCalls=true"))
            {
                host.Run("call g1 l2 in +49302004 callid=x1", "call g2 l3 in +49302004 callid=x2", "calldata g1 group=k3 grouplines=l2,l3", "calldata g2 group=k3 grouplines=l2,l3",
                    "state g1 Alerting", "state g2 Alerting", "state g1 Idle", "state g2 Idle",
                    "call a1 l2 in +49302005", "call a2 l3 in +49302005", "state a1 Alerting", "state a2 Alerting", "state a1 Idle", "state a2 Idle");
                // Two group calls with different callids but the same group and grouplines, then
                // two plain calls from one number, should give one entry per partner number.
                // OrderBy makes the check independent of write order.
                Assert.Equal(new[] { "+49302004", "+49302005" }, Of(host, "u2").Select(x => x.PartnerCallNumber.DisplayNumber).OrderBy(x => x));
            }
        }
    }
}
