using System;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Journal;
using CALBEREL.Atlas.MessageStore.MailTemplates;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.TelephonyJournal.MissedCallAlert;
using Xunit;

namespace TelephonyJournal.Tests
{
    [Collection("module")]
    public class MissedCallTests
    {
        /// <summary>
        /// Queues the entry on a worker of its own that waits 0 s, past the checks NewJRNEntryCall
        /// makes before queuing (licence, partner number, direction, internal calls, state).
        /// </summary>
        static void QueueBehindLicenceCheck(RunningHost a_host, string a_user, EfJournalEntry a_entry, string a_contact)
        {
            // Templates are reloaded before the worker is built, because the subject and body come
            // from them.
            var templates = new MailTemplateLoader("MissedCallMailConfig");
            templates.Reload();
            var worker = new MissedCallMailSenderWorker(a_host.Host.Module, templates, 0);
            worker.StartWorker();
            // A null contact name is passed on as null, not looked up.
            worker.AddJRNEntryToQueue(a_host.Host.UserGuid(a_user), a_entry, a_contact == null ? null : a_host.Host.Contact(a_contact));
            // Returns after 1 s even when no mail arrives, so tests that expect no mail pass once
            // the wait runs out.
            RunningHost.Until(() => a_host.Host.Mail.Outbox.Any(x => x.To == $"{a_user}@example.org"), 1);
            // The worker is stopped so it does not outlive the test.
            worker.StopWorker();
        }

        [Fact]
        public void MissedCallFromAContactBecomesOneMailToTheUser()
        {
            using (var host = new RunningHost())
            {
                // lang=de selects the German template, which is why the subject below is German.
                host.Run("user u7 Anna Berg 207 email=u7@example.org lang=de", "vline v7 u7", "wait 0.5", "line l7 v7 207", "notify u7 email=on",
                    "contact k7 sn=Meyer givenName=Paul company=ACME telephoneNumber=+49307001", "wait 0.5",
                    "call c1 l7 in +49307001", "forwarded c1 +49307002", "state c1 Alerting", "state c1 Idle");
                var missed = Assert.Single(host.Settled());
                QueueBehindLicenceCheck(host, "u7", missed, "k7");
                var mail = Assert.Single(host.Host.Mail.Outbox, x => x.To == "u7@example.org");
                Assert.Equal("Verpasster Anruf von Meyer, Paul (+49307001)", mail.Subject);
                // The time is formatted in local short form, so this check follows the machine's
                // time zone and culture.
                Assert.Contains($"um {missed.TimeStarted.ToLocalTime().ToShortTimeString()}", mail.Body);
                Assert.Contains("Firma: ACME", mail.Body);
                Assert.Contains("Anruf: from +49307001, forwarded by +49307002", mail.Body);
            }
        }

        [Fact]
        public void AnsweredCallsAndLanguagesWithoutTemplateSendNothing()
        {
            using (var host = new RunningHost())
            {
                // u8's French has no template and u9's call is answered, so neither may produce a
                // mail.
                host.Run("user u8 Anna Berg 208 email=u8@example.org lang=fr", "user u9 Bernd Kurz 209 email=u9@example.org lang=en",
                    "vline v8 u8", "vline v9 u9", "wait 0.5", "line l8 v8 208", "line l9 v9 209", "notify u8 email=on", "notify u9 email=on", "wait 0.5",
                    "call c1 l8 in +49307003", "state c1 Alerting", "state c1 Idle", "call c2 l9 in +49307004", "state c2 Alerting", "state c2 Connected", "state c2 Idle");
                var entries = host.Settled();
                // Relies on the journal listing c1's entry before c2's.
                QueueBehindLicenceCheck(host, "u8", entries[0], null);
                QueueBehindLicenceCheck(host, "u9", entries[1], null);
                Assert.DoesNotContain(host.Host.Mail.Outbox, x => x.To == "u8@example.org" || x.To == "u9@example.org");
            }
        }

        [Fact]
        public void ConfigManagerOfTheModuleAnswersForUsersAndRefusesReservedIds()
        {
            using (var host = new RunningHost())
            {
                host.Run("user u6 Bernd Kurz 206 email=u6@example.org lang=de", "notify u6 email=on");
                var manager = Assert.IsType<MissedCallConfigManager>(host.Host.Module.GetObject("MissedCallAlertConfigManager"));
                var user = host.Host.UserGuid("u6");
                Assert.Equal("Bernd Kurz", manager.GetUserName(user));
                Assert.Equal("u6@example.org", manager.GetUserEMail(user));
                Assert.Equal("de", manager.GetUserLanguage(user));
                Assert.True(manager.GetUserConfig(user).NotificationEMail);
                // A reserved id throws MissedCallAlertInvalidUserGuidException.
                Assert.Throws<MissedCallAlertInvalidUserGuidException>(() => manager.GetUserEMail(new ATGuid("00000000-0000-0000-0000-000000000003")));
            }
        }

        /// <summary>
        /// Without a_seconds the connected time stays unset, which is what makes the connection
        /// count as unknown below.
        /// </summary>
        static EfJournalEntry Entry(ATComStateEnum a_state, int? a_seconds = null)
        {
            var entry = new EfJournalEntry(Guid.NewGuid(), EfComTypeEnum.Call) { ComState = (int)a_state };
            if (a_seconds.HasValue)
                entry.SetSecondsConnected(TimeSpan.FromSeconds(a_seconds.Value), true);
            return entry;
        }

        [Fact]
        public void MissedCallClassificationFollowsStateConnectionAndUserSettings()
        {
            // GoneDead and OutgoingConnected count as missed, but OutgoingConnected is not a real
            // missed call.
            Assert.True(Entry(ATComStateEnum.GoneDead).IsMissedCall());
            Assert.True(Entry(ATComStateEnum.OutgoingConnected).IsMissedCall());
            Assert.False(Entry(ATComStateEnum.RedirectionBusy).IsMissedCall());
            Assert.False(Entry(ATComStateEnum.CallAnswered).IsMissedCall());
            Assert.False(Entry(ATComStateEnum.OutgoingConnected).IsRealMissedCall());

            // The result is null when the connected time is unknown; OtherTeamOrBusyConnected is
            // false even with 5 s connected.
            Assert.Null(Entry(ATComStateEnum.OutgoingNotConnect).IsOtherMissedCallTargetConnect());
            Assert.True(Entry(ATComStateEnum.OutgoingNotConnect, 5).IsOtherMissedCallTargetConnect());
            Assert.False(Entry(ATComStateEnum.OtherTeamOrBusyConnected, 5).IsOtherMissedCallTargetConnect());

            var config = new CCRegistryTemplateTelephony();
            // With the default config an unknown connection counts as another missed call and a
            // connected target does not; NotificationDeactivatedForPickedUpCalls turns off the
            // unknown case too.
            Assert.True(Entry(ATComStateEnum.OutgoingNotConnect).IsOtherMissedCall(config));
            Assert.False(Entry(ATComStateEnum.OutgoingNotConnect, 5).IsOtherMissedCall(config));
            Assert.False(Entry(ATComStateEnum.RedirectionBusy).IsOtherMissedCall(config));
            config.NotificationDeactivatedForPickedUpCalls = true;
            Assert.False(Entry(ATComStateEnum.OutgoingNotConnect).IsOtherMissedCall(config));
        }

        [Fact]
        public void CallHistoryIsWrappedWhenTheTargetsConnectionIsKnown()
        {
            // The Incoming flag is what makes the history read "from".
            var serial = new ATTCallSerial(enumCallNumberFormat.IncludeNatPrefix) { Flags = enumCallStateFlags.Incoming };
            serial.SetCallParty(new ATTCallNumber("+49307005"), enumCallNumbers.Partner);
            var connected = Entry(ATComStateEnum.OutgoingNotConnect, 5);
            connected.CallSerial = serial;
            // Zero connected seconds count as not connected.
            var notConnected = Entry(ATComStateEnum.OutgoingConnected, 0);
            notConnected.CallSerial = serial;
            var unknown = Entry(ATComStateEnum.GoneDead);
            unknown.CallSerial = serial;
            Assert.Equal("Transferred and connected: from +49307005", connected.FormatCallHistory("en"));
            Assert.Equal("Transferred, not connected: from +49307005", notConnected.FormatCallHistory("en"));
            Assert.Equal("from +49307005", unknown.FormatCallHistory("en"));
            // An entry without a call serial has an empty history.
            Assert.Equal(string.Empty, Entry(ATComStateEnum.GoneDead).FormatCallHistory("en"));
        }

        [Fact]
        public void PlaceholdersPreferTheCallsNumberAndFallBackToUnknown()
        {
            using (var host = new RunningHost())
            {
                // With neither a serial nor a partner id, every number and name placeholder is
                // "[Unknown]", the company is empty and the redirection name is left out.
                var entry = Entry(ATComStateEnum.GoneDead);
                var placeholders = MissedCallMailCreator.CreatePlaceholderDict(host.Host.UserGuid("u1"), entry, null);
                Assert.Equal("[Unknown]", placeholders["{PartnerNumber}"]);
                Assert.Equal("[Unknown]", placeholders["{PartnerName}"]);
                Assert.Equal("[Unknown]", placeholders["{CalledNumber}"]);
                Assert.Equal("Anna Berg", placeholders["{UserName}"]);
                Assert.Equal(string.Empty, placeholders["[XPDB_Company]"]);
                Assert.False(placeholders.ContainsKey("{RedirectionName}"));
                // The serial's partner number wins over PartnerComId.
                entry.PartnerComId = "tel:+49307006";
                entry.CallSerial = new ATTCallSerial(enumCallNumberFormat.IncludeNatPrefix);
                entry.CallSerial.SetCallParty(new ATTCallNumber("+49307007"), enumCallNumbers.Partner);
                placeholders = MissedCallMailCreator.CreatePlaceholderDict(host.Host.UserGuid("u1"), entry, null);
                Assert.Equal("+49307007", placeholders["{PartnerNumber}"]);
                Assert.Equal("+49307007", placeholders["[XPCALL_Callno]"]);
                // A PartnerContactDbSource outside the known sources throws instead of producing
                // placeholders.
                entry.PartnerContactDbSource = 7;
                Assert.Throws<ArgumentOutOfRangeException>(() => MissedCallMailCreator.CreatePlaceholderDict(host.Host.UserGuid("u1"), entry, null));
            }
        }
    }
}
