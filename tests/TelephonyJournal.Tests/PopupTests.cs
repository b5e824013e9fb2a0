/*
 * Tests caller popups on the MXP line l1, read back from that line's FeatureLog. Popups enables
 * HandleShowCallerPopup, adds the plain lines l2 and lf to u1 and sets u1's popup mode. Shown
 * keeps only the "CallerPopup On" entries, and Option reads one key from the rest of such an
 * entry. Answers with a button number act on the shown popup.
 */
using System.Linq;
using CALBEREL.Atlas.Telephony;
using Xunit;

namespace TelephonyJournal.Tests
{
    [Collection("module")]
    public class PopupTests
    {
        /// <summary>u1 has the MXP line l1 (201) and the plain lines l2 (211) and lf (221).</summary>
        static RunningHost Popups(string a_mode)
        {
            var host = new RunningHost("config TelephonyJournal HandleShowCallerPopup=true");
            host.Run("line l2 v1 211", "line lf v1 221", "wait 0.5", "mxp l1", "userdata u1 popup=" + a_mode);
            return host;
        }

        static string[] Shown(RunningHost a_host) => a_host.Host.Line("l1").FeatureLog.Where(x => x.StartsWith("CallerPopup On")).ToArray();

        /// <summary>
        /// Substring assumes the prefix is present, which holds for every entry Shown returns.
        /// </summary>
        static string Option(string a_popup, string a_key) => ATTCltRoot.GetOptionString(a_popup.Substring("CallerPopup On ".Length), a_key);

        [Fact]
        public void CallerPopupShowsTheContactAndItsAnswerPicksTheCallUp()
        {
            using (var host = Popups("ToUser"))
            {
                // The header should show the contact's surname and given name, the text the
                // company and number on two lines, and the nested Ctc option a CNT0 of 1; button 1
                // then connects c1.
                host.Run("contact k1 sn=Meyer givenName=Paul company=ACME telephoneNumber=+49308001", "call c1 l1 in +49308001", "state c1 Alerting");
                var popup = Assert.Single(Shown(host));
                Assert.Equal("Meyer, Paul", Option(popup, "Header"));
                Assert.Equal("ACME\n+49308001", Option(popup, "Text"));
                Assert.Equal("1", ATTCltRoot.GetOptionString(Option(popup, "Ctc"), "CNT0"));
                host.Run("answer l1 1");
                Assert.Equal(enumCallStates.Connected, host.Host.Call("c1").State);
            }
        }

        [Fact]
        public void OwnLinePopupNeedsToUserAKnownCallerAndWithNameOnlyNoNetworkName()
        {
            using (var host = Popups("ToUser,ToUserWithNameOnly"))
            {
                // c1 is a known caller but brings a network name, c2 is unknown, c3 is known
                // without a name, and c4 rings on the plain line l2. So exactly one popup, for c3,
                // is expected.
                host.Run("contact k1 sn=Roth telephoneNumber=+49308002", "call c1 l1 in +49308002 name=Network", "state c1 Alerting",
                    "call c2 l1 in +49308003", "state c2 Alerting", "call c3 l1 in +49308002", "state c3 Alerting", "call c4 l2 in +49308002", "state c4 Alerting");
                Assert.Equal("Roth", Option(Assert.Single(Shown(host)), "Header"));
            }
        }

        [Fact]
        public void PickupPopupFollowsTheModesDelayAndRedirectsTheCall()
        {
            using (var host = Popups("ToOthers,ToOthersOnlyKnownCaller,ToOthersOnlyExternal"))
            {
                // With delay=1, c1 is an unknown external caller, c2 a known internal one and c3 a
                // known external one on l2, so only c3 qualifies.
                host.Run("userdata u1 delay=1", "contact k1 sn=Roth telephoneNumber=+49308004", "contact k2 sn=Intern telephoneNumber=209",
                    "call c1 l2 in +49308005", "state c1 Alerting", "call c2 l2 in 209", "state c2 Alerting", "call c3 l2 in +49308004", "state c3 Alerting");
                // Nothing shows right after the calls start ringing; Until then waits up to 5 s
                // for the delayed popup.
                Assert.Empty(Shown(host));
                RunningHost.Until(() => Shown(host).Length > 0, 5);
                var popup = Assert.Single(Shown(host));
                Assert.StartsWith("pickup|", Option(popup, "Tag"));
                Assert.Contains("Roth", Option(popup, "Text"));
                host.Run("answer l1 1");
                // Button 1 on the pickup popup should end c3 on l2 and bring a call from the same
                // number onto l1.
                Assert.Equal(enumCallStates.Idle, host.Host.Call("c3").State);
                Assert.Contains(host.Host.Line("l1").CallList, x => x.CallNumber(enumCallNumbers.Partner).DisplayNumber == "+49308004");
                Assert.Equal("Call picked up", Option(host.Host.Line("l1").FeatureLog.Last(), "Header"));
            }
        }

        [Fact]
        public void PopupClosesWhenTheCallStopsRingingAndOnlyItsButtonOneOnAnOpenLineActs()
        {
            using (var host = Popups("ToUser"))
            {
                // Button 2 does nothing, and button 1 afterwards is expected to leave c1 ringing
                // too.
                host.Run("contact k1 sn=Roth telephoneNumber=+49308006", "call c1 l1 in +49308006", "state c1 Alerting", "answer l1 2");
                Assert.Equal(enumCallStates.Alerting, host.Host.Call("c1").State);
                host.Run("answer l1 1");
                Assert.Equal(enumCallStates.Alerting, host.Host.Call("c1").State);
                host.Run("state c1 Idle", "call c2 l1 in +49308006", "state c2 Alerting", "state c2 Idle");
                // c2 stopping ringing should close its popup with a Deactivate entry.
                Assert.StartsWith("CallerPopup " + enumFeatureStates.eFeatureStateDeactivate, host.Host.Line("l1").FeatureLog.Last());
                host.Run("call c3 l1 in +49308006", "state c3 Alerting", "answer l1 1");
                Assert.Equal(enumCallStates.Connected, host.Host.Call("c3").State);
                // Once l1 is removed, button 1 on c4's popup should no longer answer it.
                host.Run("state c3 Idle", "call c4 l1 in +49308006", "state c4 Alerting", "line-remove l1", "answer l1 1");
                Assert.Equal(enumCallStates.Alerting, host.Host.Call("c4").State);
            }
        }

        [Fact]
        public void ConnectedFmcCallToAMobileQueuesOnePushNotification()
        {
            using (var host = Popups("ToUser"))
            {
                // The count is taken first so that only pushes queued by this script are looked
                // at.
                var before = host.Host.Push.Queued.Count;
                // lf gets a mobile FMC target. c1 connects, is held and connects again, and c2
                // connects on l2. Exactly one push, naming c1's number and the mobile, is
                // expected.
                host.Run("fmc lf mobile +491708001", "call c1 lf in +49308007", "state c1 Alerting", "state c1 Connected", "state c1 Onhold", "state c1 Connected",
                    "call c2 l2 in +49308008", "state c2 Alerting", "state c2 Connected");
                var push = Assert.Single(host.Host.Push.Queued.Skip(before));
                Assert.Contains("number=+49308007 type=ATA devices=+491708001", push);
            }
        }
    }
}
