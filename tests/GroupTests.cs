/*
 * Tests BluOSInfo and BluOSGroup by sending text commands through a Rig and matching the lines it
 * prints. The fake players record each HTTP path the group's leader is sent. PlayerRegistry slots
 * are looked up by name rather than assumed, because other tests' players may share the registry.
 * Read runs one query and returns what follows the module and function names in its printed
 * answer.
 */
using System.Linq;
using FakeBluOS;
using solriRo;
using Xunit;

namespace BluOS.Tests
{
    /// <summary>
    /// The player list and groups over the registry that every client fills. The registry's
    /// slots are shared, so these run one after another.
    /// </summary>
    public class GroupTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets a fresh Rig and its
        /// own printed lines.
        /// </summary>
        private readonly Rig rig = new Rig();

        /// <summary>
        /// Fake players with clients named after them, followed until their SyncStatus has come.
        /// </summary>
        private FakePlayer[] Players(params string[] names)
        {
            // Each client is named after its player, so the client name is also the prefix of that
            // client's printed lines.
            FakePlayer[] players = names.Select(name => rig.Follow(name, name)).ToArray();
            foreach (string name in names)
            {
                rig.WaitFor(name + " UpdateDeviceInfo 0");
            }
            return players;
        }

        private string Read(string line)
        {
            // Marking the count first keeps an older answer to the same function from being
            // returned.
            int mark = rig.Count;
            rig.Run(line);
            string[] words = line.Split(' ');
            // For "info GetPlayerNameByIndex 3", it waits for "info GetPlayerNameByIndex " and
            // drops 4 + 20 + 2 = 26 characters, leaving only the answer, such as "InfoTwo".
            return rig.WaitFor(words[0] + " " + words[1] + " ", mark).Substring(words[0].Length + words[1].Length + 2);
        }

        [Fact]
        public void InfoListsPlayersBySlotMovesANamedOneAndSeesItGoOffline()
        {
            // The info module is initialised and has printed once before any player appears.
            rig.Run("new BluOSInfo info", "info Initialise");
            rig.WaitFor("info UpdateSystemInformation");
            FakePlayer[] players = Players("InfoOne", "InfoTwo");
            int slot = PlayerRegistry.IndexOfPlayerNamed("InfoTwo");
            Assert.Equal("InfoTwo", Read("info GetPlayerNameByIndex " + slot));
            Assert.Equal("1", Read("info GetPlayerOnlineStateByIndex " + slot));
            // The check uses at least two, because players from other tests may also be counted.
            Assert.True(int.Parse(Read("info PlayerCount")) >= 2);

            // IdentifySlotByName moves the already registered InfoTwo into slot 0.
            rig.Run("info IdentifySlotByName 0 InfoTwo");
            Assert.Equal("InfoTwo", Read("info GetPlayerNameByIndex 0"));
            // A player that registers later goes to the slot named for it.
            rig.Run("info IdentifySlotByName 40 InfoLate");
            Players("InfoLate");
            Assert.Equal("InfoLate", Read("info GetPlayerNameByIndex 40"));

            int mark = rig.Count;
            // Disposing the fake player takes it offline. Its client reports connection state 0,
            // and the info module refreshes before slot 0 is read.
            players[1].Dispose();
            rig.WaitFor("InfoTwo UpdateConnectionState 0", mark);
            rig.WaitFor("info UpdateSystemInformation", mark);
            Assert.Equal("0", Read("info GetPlayerOnlineStateByIndex 0"));
            // A new player on the same port brings the client back online.
            new FakePlayer("InfoTwo", players[1].Port, null);
            rig.WaitFor("InfoTwo UpdateConnectionState 1", mark);
        }

        [Fact]
        public void GroupAddsAMemberFollowsTheLeaderAndSendsItTransportAndVolume()
        {
            // Rig.Player gives the leader a zone, and so a port, that no other test uses.
            FakePlayer lead = Rig.Player("GroupLead", out int zone);
            rig.Run("new BluOSGroup grp", "grp Initialise 127.0.0.1 " + zone, "new BluOSClient GroupLead", "GroupLead Initialise 0 0 127.0.0.1 " + zone + " enGB");
            FakePlayer member = Players("GroupMember")[0];
            rig.WaitFor("GroupLead UpdateDeviceInfo 0");
            // The group's master takes the name of the leader's client once the leader's device
            // info has come.
            Assert.Equal("GroupLead", Read("grp GroupMaster"));

            int slot = PlayerRegistry.IndexOfPlayerNamed("GroupMember");
            int mark = rig.Count;
            // AddPlayer only stages the member, and ConfigureGroup sends it. With one member, the
            // singular slave= and port= form is used.
            rig.Run("grp AddPlayer " + slot, "grp ConfigureGroup");
            Rig.WaitForRequest(lead, "/AddSlave?slave=127.0.0.1&port=" + member.Port);
            rig.WaitFor("grp UpdateGroupInformation", mark);
            Assert.Equal("1", Read("grp GroupIsActive"));
            Assert.Equal("2", Read("grp GroupSize"));
            Assert.Equal("GroupLead+GroupMember", Read("grp GroupName"));
            Assert.Equal("1", Read("grp IsPlayerInGroup " + slot));

            rig.Run("grp Play", "grp Pause", "grp SkipFwd", "grp SkipBack", "grp VolUp", "grp VolDown", "grp Mute 1");
            // Each transport command goes to the leader. SkipFwd becomes /Skip and SkipBack
            // becomes /Back, while volume steps are ±2 dB and carry tell_slaves=1.
            foreach (string path in new[] { "/Play", "/Pause", "/Skip", "/Back", "/Volume?tell_slaves=1&db=2", "/Volume?tell_slaves=1&db=-2", "/Volume?tell_slaves=1&mute=1" })
            {
                Rig.WaitForRequest(lead, path);
            }

            mark = rig.Count;
            rig.Run("grp DissolveGroup");
            // Dissolving the group sends a RemoveSlave request for the member.
            Rig.WaitForRequest(lead, "/RemoveSlave?slave=127.0.0.1&port=" + member.Port);
            rig.WaitFor("grp UpdateGroupInformation", mark);
            Assert.Equal("0", Read("grp GroupIsActive"));
        }

        [Fact]
        public void GroupSendsEachStagedMemberOnceNeverTheLeaderAndListsSeveralInOneRequest()
        {
            FakePlayer lead = Rig.Player("RuleLead", out int zone);
            rig.Run("new BluOSGroup grp", "grp Initialise 127.0.0.1 " + zone, "new BluOSClient RuleLead", "RuleLead Initialise 0 0 127.0.0.1 " + zone + " enGB");
            FakePlayer[] members = Players("RuleOne", "RuleTwo");
            rig.WaitFor("RuleLead UpdateDeviceInfo 0");
            string one = PlayerRegistry.IndexOfPlayerNamed("RuleOne").ToString();
            string two = PlayerRegistry.IndexOfPlayerNamed("RuleTwo").ToString();

            int mark = rig.Count;
            // The first member is staged twice and the leader once. The one request lists the two
            // members once each, without the leader, using the plural comma-separated form.
            rig.Run("grp AddPlayer " + one, "grp AddPlayer " + one, "grp AddPlayer " + PlayerRegistry.IndexOfPlayerNamed("RuleLead"), "grp AddPlayer " + two, "grp ConfigureGroup");
            Rig.WaitForRequest(lead, "/AddSlave?slaves=127.0.0.1,127.0.0.1&ports=" + members[0].Port + "," + members[1].Port);
            rig.WaitFor("grp UpdateGroupInformation", mark);
            // Size 3 is the leader plus the two members.
            Assert.Equal("3", Read("grp GroupSize"));

            rig.Run("grp RemovePlayer " + two, "grp ConfigureGroup");
            Rig.WaitForRequest(lead, "/RemoveSlave?slave=127.0.0.1&port=" + members[1].Port);
            // Only one AddSlave request is ever sent, so configuring after the removal does not
            // add the remaining member again.
            Assert.Single(lead.Requests, request => request.StartsWith("/AddSlave"));
        }
    }
}
