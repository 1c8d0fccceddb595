/*
 * Checks how setting and querying loopback exemptions behave: a set adds an exemption, other SIDs
 * are kept, and null or malformed SIDs are ignored.
 */
using Quavilor.SecondScreen.Network.LocalHost;
using Xunit;

namespace Quavilor.SecondScreen.Network.Tests
{
    // The exemption list is the firewall's, one for the process, so each test uses SIDs of its own.
    public class LoopbackExemptionTests
    {
        /// <summary>
        /// These SIDs use the S-1-15-2 form of app container SIDs, with seven numeric
        /// sub-authorities.
        /// </summary>
        private const string AppContainerSid = "S-1-15-2-1000000001-2000000001-3000000001-4000000001-1100000001-2200000001-3300000001";

        [Fact]
        public void SetLoopbackExemption_ExemptsTheAppContainer()
        {
            using (LoopbackExemption loopbackExemption = new LoopbackExemption())
            {
                // The false reading before the set shows that the exemption comes from this call
                // and was not already present.
                Assert.False(loopbackExemption.IsLoopbackExempted(AppContainerSid));

                loopbackExemption.SetLoopbackExemption(AppContainerSid);

                Assert.True(loopbackExemption.IsLoopbackExempted(AppContainerSid));
            }
        }

        [Fact]
        public void SetLoopbackExemption_KeepsExistingExemptions()
        {
            const string firstSid = "S-1-15-2-1000000002-2000000002-3000000002-4000000002-1100000002-2200000002-3300000002";
            const string secondSid = "S-1-15-2-1000000003-2000000003-3000000003-4000000003-1100000003-2200000003-3300000003";
            using (LoopbackExemption loopbackExemption = new LoopbackExemption())
            {
                // Setting a second SID and then repeating the first must neither replace nor drop
                // either entry. Both are still exempted afterwards.
                loopbackExemption.SetLoopbackExemption(firstSid);
                loopbackExemption.SetLoopbackExemption(secondSid);
                loopbackExemption.SetLoopbackExemption(firstSid);

                Assert.True(loopbackExemption.IsLoopbackExempted(firstSid));
                Assert.True(loopbackExemption.IsLoopbackExempted(secondSid));
            }
        }

        [Fact]
        public void NullOrInvalidSid_IsNotExemptedAndChangesNothing()
        {
            const string keptSid = "S-1-15-2-1000000004-2000000004-3000000004-4000000004-1100000004-2200000004-3300000004";
            // This has the app container prefix, but its sub-authorities are not numbers, so it is
            // not a valid SID.
            const string invalidSid = "S-1-15-2-not-a-sid";
            using (LoopbackExemption loopbackExemption = new LoopbackExemption())
            {
                loopbackExemption.SetLoopbackExemption(keptSid);

                // Neither call may throw or disturb the existing list, which the final assertion
                // on keptSid confirms.
                loopbackExemption.SetLoopbackExemption(null);
                loopbackExemption.SetLoopbackExemption(invalidSid);

                Assert.False(loopbackExemption.IsLoopbackExempted(null));
                Assert.False(loopbackExemption.IsLoopbackExempted(invalidSid));
                Assert.True(loopbackExemption.IsLoopbackExempted(keptSid));
            }
        }
    }
}
