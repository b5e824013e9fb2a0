/*
 * Checks how a CTI conference on line l1 is journaled. Conference plays two calls, then a master
 * call flagged MasterCall with both calls flagged ChildCall, and returns the settled entries. The
 * tests read those entries with and without SetCtiConference.
 */
using System.Linq;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Journal;
using Xunit;

namespace TelephonyJournal.Tests
{
    [Collection("module")]
    public class CtiConferenceTests
    {
        /// <summary>c1 talks 4 s and c2 1 s before both join the owner's conference for 4 s.</summary>
        static EfJournalEntry[] Conference(RunningHost a_host)
        {
            a_host.Run("contact k1 sn=Roth telephoneNumber=+49303001",
                "call c1 l1 in +49303001 ago=70", "state c1 Alerting", "state c1 Connected", "wait 3",
                "call c2 l1 out +49303002", "state c2 Ringback", "state c2 Connected", "wait 1",
                "call cm l1 out", "state cm Connected +MasterCall", "flags c1 +ChildCall", "flags c2 +ChildCall", "wait 4",
                "state c1 Idle", "state c2 Idle", "state cm Idle");
            return a_host.Settled();
        }

        [Fact]
        public void MasterAndLegsBecomeOneConferenceEntryWithAChildPerLegAndLongLegsKeepTheirTimeOutside()
        {
            using (var host = new RunningHost())
            {
                var entries = Conference(host);
                var parent = entries.Single(x => x.ComType == EfComTypeEnum.CtiConference);
                // The parent's connected time covers only the 4 s in conference, and each leg
                // becomes a child with state 161.
                Assert.Equal(160, parent.ComState);
                Assert.True(parent.SecondsConnected >= 4 && parent.SecondsConnected <= 5);
                Assert.Equal(2, parent.ChildrenJournalEntries.Count);
                Assert.All(parent.ChildrenJournalEntries, x => Assert.Equal(161, x.ComState));
                var known = parent.ChildrenJournalEntries.Single(x => x.PartnerCallNumber.DisplayNumber == "+49303001");
                Assert.Equal("Roth", known.PartnerJournalContact.DisplayName);
                // ago=70 on c1 becomes the child's response time.
                Assert.Equal(70, known.ResponceTimeInSeconds);
                // c1 talked 3 + 1 s before the conference and keeps a separate entry of that
                // length; c2, with 1 s, gets none.
                var leg = Assert.Single(entries, x => x.ComType != EfComTypeEnum.CtiConference);
                Assert.Equal("+49303001", leg.PartnerCallNumber.DisplayNumber);
                Assert.True(leg.SecondsConnected >= 4 && leg.SecondsConnected <= 5);
            }
        }

        [Fact]
        public void WithoutCtiConferenceEveryCallIsAPlainEntryWithItsWholeTime()
        {
            using (var host = new RunningHost("config TelephonyJournal SetCtiConference=false"))
            {
                var entries = Conference(host);
                Assert.Equal(3, entries.Length);
                Assert.DoesNotContain(entries, x => x.ComType == EfComTypeEnum.CtiConference);
                // With the setting off, c1 keeps its whole 3 + 1 + 4 s.
                Assert.True(entries.Single(x => x.PartnerCallNumber.DisplayNumber == "+49303001").SecondsConnected >= 8);
            }
        }
    }
}
