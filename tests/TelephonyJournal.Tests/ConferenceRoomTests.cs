/*
 * Checks the journal entries written for users in conference rooms, on a host where u1 and u2 have
 * conference lines. A user gets an entry on leaving or hiding a room, with one child per other
 * member. The tests check how each partner is identified and which partner origin the entry gets.
 */
using System;
using System.Linq;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Journal;
using Xunit;

namespace TelephonyJournal.Tests
{
    [Collection("module")]
    public class ConferenceRoomTests
    {
        /// <summary>u1 and u2 with open conference lines; u3 is a service account.</summary>
        static RunningHost Conferencing()
        {
            var host = new RunningHost();
            host.Run("user u2 Bernd Kurz 202", "user u3 Konto Dienst 203 xmpp=dienst@example.org email=dienst@example.org service",
                "vline vc1 u1 VLTYPE_CONFERENCE", "vline vc2 u2 VLTYPE_CONFERENCE", "wait 0.5", "confline cf1 vc1", "confline cf2 vc2", "wait 0.5");
            return host;
        }

        /// <summary>
        /// Fails unless exactly one settled entry belongs to the user, so it also proves no second
        /// entry was written.
        /// </summary>
        static EfJournalEntry EntryOf(RunningHost a_host, string a_user) => Assert.Single(a_host.Settled(), x => x.FkUserProxyGuid == a_host.Host.UserGuid(a_user).Guid);

        [Fact]
        public void LeavingUserGetsOneEntryWithAChildPerOtherMember()
        {
            using (var host = Conferencing())
            {
                // Only m2 leaves, so u2 gets an entry and u1, still in the room, gets none; the
                // children are u1 and the outside caller, in member order.
                host.Run("room r1 Weekly", "member m1 r1 user=u1 organizer", "member m2 r1 user=u2", "member m3 r1 name=\"Outside Caller\" number=+49304001", "wait 1", "leave m2");
                var entry = EntryOf(host, "u2");
                Assert.Equal(EfComTypeEnum.Conference, entry.ComType);
                Assert.Equal((int)EfJournaleComStateEnum.OutgoingCallAnswered, entry.ComState);
                Assert.Equal(2, entry.ChildrenJournalEntries.Count);
                var user = entry.ChildrenJournalEntries[0];
                Assert.Equal(host.Host.UserGuid("u1").Guid, user.FkPartnerUserContact);
                Assert.Equal((int)JournalContactSourceEnum.XPhoneUserContact, user.PartnerContactDbSource);
                Assert.Equal("Outside Caller", entry.ChildrenJournalEntries[1].PartnerJournalContact.DisplayName);
                Assert.Equal((int)EfJournalEntryPartnerOriginEnum.LDAP, entry.PartnerOrigin);
                Assert.DoesNotContain(host.Settled(), x => x.FkUserProxyGuid == host.Host.UserGuid("u1").Guid);
            }
        }

        [Fact]
        public void PartnersAreIdentifiedByDirectoryAccountDatabaseOrName()
        {
            using (var host = Conferencing())
            {
                var constXmpp = Guid.NewGuid() + "@conference.example.org";
                // Meyer is found by the directory entry meyer4 and takes its SIP address and both
                // mails from database member dbm; dbg's name is used, but its address, whose local
                // part is a guid, gives no SIP address; m5 has only a number and gets no contact.
                host.Run("contact k1 sn=Meyer givenName=Paul telephoneNumber=+49304002 entryID=meyer4", "room r1 Support db=d1",
                    "dbmember d1 dbm xmpp=paul@example.org mail=p1@acme.example,p2@acme.example", "dbmember d1 dbg name=\"Guest of the invitation\" xmpp=" + constXmpp,
                    "member m1 r1 user=u1", "member m2 r1 dn=meyer4 name=Meyer number=+49304002 db=dbm", "member m3 r1 user=u3",
                    "member m4 r1 name=Guest number=+49304003 db=dbg", "member m5 r1 number=+49304004", "wait 0.5", "hide m1");
                // Keyed by number, so each member here needs a distinct one or ToDictionary
                // throws.
                var children = EntryOf(host, "u1").ChildrenJournalEntries.ToDictionary(x => x.PartnerCallNumber.DisplayNumber);
                var meyer = children["+49304002"].PartnerJournalContact;
                Assert.Equal("Meyer, Paul", meyer.DisplayName);
                Assert.Equal("paul@example.org", meyer.SipAddress);
                Assert.Equal(new[] { "p1@acme.example", "p2@acme.example" }, new[] { meyer.EMail1, meyer.EMail2 });
                var account = children["203"].PartnerJournalContact;
                // The service account u3 is named last name first and keeps its XMPP address.
                Assert.Equal("Dienst, Konto", account.DisplayName);
                Assert.Equal("dienst@example.org", account.XmppAddress);
                var guest = children["+49304003"].PartnerJournalContact;
                Assert.Equal("Guest of the invitation", guest.DisplayName);
                Assert.Null(guest.SipAddress);
                Assert.Null(children["+49304004"].FkPartnerJournalContact);
            }
        }

        [Fact]
        public void ConferenceOfUsersOnlyOrAloneComesFromThePluginDatabase()
        {
            using (var host = Conferencing())
            {
                // u1 leaves the room where it is alone, and u2 leaves the room it shares only with
                // u1; u1 stays in r2, so EntryOf still finds one entry for u1.
                host.Run("room r1 Alone", "member m1 r1 user=u1", "room r2 Pair", "member n1 r2 user=u2", "member n2 r2 user=u1", "wait 0.5", "leave m1", "leave n1");
                Assert.Equal((int)EfJournalEntryPartnerOriginEnum.PluginDB, EntryOf(host, "u1").PartnerOrigin);
                Assert.Equal((int)EfJournalEntryPartnerOriginEnum.PluginDB, EntryOf(host, "u2").PartnerOrigin);
                // A user alone in a room gets no children.
                Assert.Null(EntryOf(host, "u1").ChildrenJournalEntries);
            }
        }
    }
}
