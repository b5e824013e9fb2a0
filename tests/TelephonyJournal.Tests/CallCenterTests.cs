/*
 * Runs queue calls through a host with two agents, u1 and u2, and checks the call-center entries
 * the journal module writes for them. Agents builds each host, and States and MissedThenAnswered
 * read its settled entries back. The tests cover which agents get which state under each control
 * value and queue pattern, and how missed queue calls get follow-ups.
 */
using System.Linq;
using System.Xml.Linq;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Journal;
using CALBEREL.Atlas.Loader;
using Xunit;

namespace TelephonyJournal.Tests
{
    [Collection("module")]
    public class CallCenterTests
    {
        /// <summary>
        /// Adds u2 with number 202 next to u1, so each queue call has two agents; the caller
        /// disposes the host.
        /// </summary>
        static RunningHost Agents(params string[] a_config)
        {
            var host = new RunningHost(a_config);
            host.Run("user u2 Bernd Kurz 202");
            return host;
        }

        /// <summary>
        /// Sorted "agent ComState" strings for one caller's settled entries, so asserts don't
        /// depend on settling order; any user other than u1 is labelled u2.
        /// </summary>
        static string[] States(RunningHost a_host, string a_caller) => a_host.Settled().Where(x => x.PartnerCallNumber.DisplayNumber == a_caller)
            .Select(x => $"{(x.FkUserProxyGuid == a_host.Host.UserGuid("u1").Guid ? "u1" : "u2")} {(ATComStateEnum)x.ComState}").OrderBy(x => x).ToArray();

        [Fact]
        public void AnsweredQueueCallGivesSuccessToTheAgentAndOtherAgentToTheRest()
        {
            using (var host = Agents())
            {
                // k1 shares the caller's number, so the answered entry names Meyer; with
                // QueueLooping the agent who did not answer gets OtherAgent, and talk=20 gives 20
                // connected seconds.
                host.Run("contact k1 sn=Meyer telephoneNumber=+49305001", "queuecall q1 queue=Sales number=500 caller=+49305001 agents=u1,u2 connected=u2 talk=20 control=QueueLooping");
                Assert.Equal(new[] { "u1 Cms_CallCenterOtherAgent", "u2 Cms_CallCenterSuccess" }, States(host, "+49305001"));
                var success = host.Settled().Single(x => x.ComState == (int)ATComStateEnum.Cms_CallCenterSuccess);
                Assert.Equal(20, success.SecondsConnected);
                Assert.Equal("Meyer", success.PartnerJournalContact.DisplayName);
            }
        }

        [Fact]
        public void JournalControlDecidesWhichAgentsGetEntries()
        {
            // ^Supp matches the queue Support but not Sales, which is what separates q3 from q2.
            using (var host = Agents("config TelephonyJournal CallCenterJournalControlAnsweredCallForAllAgents=^Supp"))
            {
                host.Run("queuecall q1 queue=Sales number=500 caller=+49305002 agents=u1,u2 connected=u1",
                    "queuecall q2 queue=Sales number=500 caller=+49305003 agents=u1,u2 connected=u1 control=AgentConnectedLooping",
                    "queuecall q3 queue=Support number=510 caller=+49305004 agents=u1,u2 connected=u1 control=AgentConnectedLooping",
                    "queuecall q4 queue=Sales number=500 caller=+49305005 agents=u1,u2",
                    "queuecall q5 queue=Sales number=500 caller=+49305006 agents=u1,u2 control=NoAgentConnectedLooping",
                    "queuecall q6 queue=Sales number=500 caller=202 agents=u1,u2 control=NoAgentConnectedLooping",
                    "queuecall q7 queue=Sales number=500 caller=+49305007 agents=u1,u2 control=NoAgentConnectedLooping changed=CallInfoState");
                // No control value (q1, q4) or changed=CallInfoState (q7) writes nothing;
                // AgentConnectedLooping gives the connected agent Success and the others
                // OtherAgent only when the queue matches the pattern; NoAgentConnectedLooping
                // gives each agent Missed, except u2 when the caller 202 is u2's own number.
                Assert.Empty(States(host, "+49305002"));
                Assert.Equal(new[] { "u1 Cms_CallCenterSuccess" }, States(host, "+49305003"));
                Assert.Equal(new[] { "u1 Cms_CallCenterSuccess", "u2 Cms_CallCenterOtherAgent" }, States(host, "+49305004"));
                Assert.Empty(States(host, "+49305005"));
                Assert.Equal(new[] { "u1 Cms_CallCenterMissed", "u2 Cms_CallCenterMissed" }, States(host, "+49305006"));
                Assert.Equal(new[] { "u1 Cms_CallCenterMissed" }, States(host, "202"));
                Assert.Empty(States(host, "+49305007"));
                // Init rereads the pattern: Support no longer matches.
                var config = XDocument.Load(ATLoaderServices.ConfigFilePath);
                config.Root.Element("TelephonyJournal").SetAttributeValue("CallCenterJournalControlAnsweredCallForAllAgents", "^Sal");
                config.Save(ATLoaderServices.ConfigFilePath);
                host.Host.Module.Init();
                host.Run("queuecall q8 queue=Support number=510 caller=+49305011 agents=u1,u2 connected=u1 control=AgentConnectedLooping");
                Assert.Equal(new[] { "u1 Cms_CallCenterSuccess" }, States(host, "+49305011"));
            }
        }

        /// <summary>Both agents miss a queue call; then u1 answers a call of the same caller.</summary>
        static EfJournalEntry[] MissedThenAnswered(RunningHost a_host, string a_caller)
        {
            // Both agents miss the queue call, then line l1 answers the same caller directly; u1's
            // missed entry is sorted first so the asserts can index it.
            a_host.Run($"queuecall q1 queue=Sales number=500 caller={a_caller} agents=u1,u2 control=NoAgentConnectedLooping",
                $"call c1 l1 in {a_caller}", "state c1 Alerting", "state c1 Connected", "wait 1", "state c1 Idle");
            return a_host.Settled().Where(x => x.ComState == (int)ATComStateEnum.Cms_CallCenterMissed).OrderBy(x => x.FkUserProxyGuid == a_host.Host.UserGuid("u1").Guid ? 0 : 1).ToArray();
        }

        [Fact]
        public void AnsweredCallFollowsUpMissedQueueCallsAsTheFlagsAllow()
        {
            using (var host = Agents())
            {
                var missed = MissedThenAnswered(host, "+49305008");
                Assert.All(missed, x => Assert.Single(x.CallSerial.FollowUp));
                // u2's follow-up names the user who answered.
                Assert.Contains("Anna Berg", missed[1].CallSerial.FollowUp[0].ToString());
            }
            using (var host = Agents("config TelephonyJournal UpdateRecentCalls=0x7F"))
            {
                var missed = MissedThenAnswered(host, "+49305009");
                // 0x7F lacks bit 0x80 and leaves only u1's own missed entry followed up; 0xDF
                // lacks bit 0x20 and stops both.
                Assert.Single(missed[0].CallSerial.FollowUp);
                Assert.Empty(missed[1].CallSerial.FollowUp);
            }
            using (var host = Agents("config TelephonyJournal UpdateRecentCalls=0xDF"))
            {
                Assert.All(MissedThenAnswered(host, "+49305010"), x => Assert.Empty(x.CallSerial.FollowUp));
            }
        }

        [Fact]
        public void AnsweredAnonymousCallFollowsUpNoMissedAnonymousQueueCall()
        {
            using (var host = Agents())
            {
                // An empty caller still gives both agents Missed, but the anonymous answered call
                // follows up neither.
                var missed = MissedThenAnswered(host, "");
                Assert.Equal(2, missed.Length);
                Assert.All(missed, x => Assert.Empty(x.CallSerial.FollowUp));
            }
        }
    }
}
