/*
 * Tests start a fake player and a client "k" that follows it by address through Rig.Follow, then
 * issue S+ functions as text commands. They wait for the printed Update lines and check the HTTP
 * paths the fake player recorded. The cases are losing and regaining the player, the direct
 * controls, the position counter, and naming the player through SyncStatus.
 */
using FakeBluOS;
using solriRo;
using Xunit;

namespace BluOS.Tests
{
    /// <summary>
    /// One player followed by address and driven by the S+ functions.
    /// </summary>
    public class PlayerTests
    {
        [Fact]
        public void FollowsAPlayerByAddressAndReportsWhenItGoesAway()
        {
            Rig rig = new Rig();
            FakePlayer player = rig.Follow("k", "Follow");

            rig.WaitFor("k UpdateConnectionState 1");
            rig.WaitFor("k UpdateDeviceState 1");
            // The fake player starts at volume 30, which reads as 30 * 65535 / 100 = 19660.
            rig.WaitFor("k UpdateDeviceVolume 19660");
            rig.WaitFor("k UpdateDeviceRepeat 2");
            rig.WaitFor("k UpdateDeviceLength 181");
            rig.WaitFor("k UpdateDeviceLine1 Track 1");
            // The artwork URL is built from the followed address and port.
            rig.WaitFor("k UpdateDeviceUrl http://127.0.0.1:" + player.Port + "/Artwork?title=Track%201");
            rig.WaitFor("StateChanged\",\"params\":{\"PlayerState\":\"paused\"");
            rig.Run("k DirectVolume 0");
            // Level 0 is sent as volume 0.
            Rig.WaitForRequest(player, "/Volume?level=0");

            int mark = rig.Count;
            // Disposing the player makes the client report offline and show the panel's reconnect
            // message.
            player.Dispose();
            rig.WaitFor("k UpdateConnectionState 0", mark);
            rig.WaitFor("StatusMsgChanged\",\"params\":{\"message\":\"Offline. Trying to connect...\"", mark);
            // A level that could not be sent is sent when asked for again.
            rig.Run("k DirectVolume 32768");
            // The pause gives the failed send time to happen while the player is down.
            System.Threading.Thread.Sleep(500);

            mark = rig.Count;
            // A new player on the same port lets the client reconnect.
            player = new FakePlayer("Follow", player.Port, null);
            rig.WaitFor("k UpdateConnectionState 1", mark);
            rig.Run("k DirectVolume 32768");
            // 32768 * 100 / 65535 is just over 50, so level 50 is sent.
            Rig.WaitForRequest(player, "/Volume?level=50");
        }

        [Fact]
        public void DirectControlsReachThePlayerAndComeBackThroughTheStatus()
        {
            Rig rig = new Rig();
            FakePlayer player = rig.Follow("k", "Direct");
            // The presets are loaded before the first SyncStatus is asked for.
            rig.WaitFor("k UpdateDeviceInfo 0");

            rig.Run("k DirectVolume 32768");
            // Level 50 returns through the status as 50 * 65535 / 100, truncated to 32767.
            rig.WaitFor("k UpdateDeviceVolume 32767");
            rig.Run("k DirectMute 1");
            rig.WaitFor("k UpdateDeviceMute 1");
            rig.Run("k DirectRepeat 1", "k DirectShuffle 1");
            rig.WaitFor("k UpdateDeviceRepeat 1");
            rig.WaitFor("k UpdateDeviceShuffle 1");
            rig.Run("k DirectSkipFwd");
            rig.WaitFor("k UpdateDeviceLine1 Track 2");
            rig.Run("k DirectSkipBack");
            Rig.WaitForRequest(player, "/Back");
            // Only preset 2 reaches the player, as the request list below shows.
            rig.Run("k RecallPreset 9", "k RecallPreset 2");
            rig.WaitFor("k UpdateDeviceLine1 Classic Rock");
            // CallUrl sends the path as given, and id 4 plays Track 5.
            rig.Run("k CallUrl /Play?id=4");
            rig.WaitFor("k UpdateDeviceLine1 Track 5");
            rig.Run("k DirectPause", "k DirectPlay", "k DirectStop");
            rig.WaitFor("k UpdateDeviceState 2");

            // GetRange(3, 11) passes over the three requests sent before the test's commands.
            Assert.Equal(new[] { "/Volume?level=50", "/Volume?mute=1", "/Repeat?state=1", "/Shuffle?state=1", "/Skip", "/Back",
                                 "/Preset?id=2", "/Play?id=4", "/Pause", "/Play", "/Stop" },
                player.Requests.FindAll(request => !request.StartsWith("/Status") && !request.StartsWith("/SyncStatus")).GetRange(3, 11));
        }

        [Fact]
        public void PositionTicksEverySecondUpToTheTrackLengthAndStopsOnPause()
        {
            Rig rig = new Rig();
            FakePlayer player = rig.Follow("k", "Ticking");
            rig.WaitFor("k UpdateDeviceLength 181");

            rig.Run("k DirectPlay");
            // Playing starts the position counting up from the status value.
            rig.WaitFor("k UpdateDevicePosition 2");
            rig.Run("k CallUrl /Play?seek=179");
            rig.WaitFor("k UpdateDevicePosition 181");
            // The next position line after reaching 181 is 181 again, so the count stops at the
            // track length.
            Assert.Equal("k UpdateDevicePosition 181", rig.WaitFor("k UpdateDevicePosition", rig.Count));

            rig.Run("k DirectPause");
            rig.WaitFor("k UpdateDeviceState 1");
            // After a 1.5 s settle, no position lines may come for 2 s while paused.
            System.Threading.Thread.Sleep(1500);
            int paused = rig.Count;
            System.Threading.Thread.Sleep(2000);
            Assert.DoesNotContain(rig.Since(paused), line => line.StartsWith("k UpdateDevicePosition"));

            // A stream reports no length: its position counts on.
            rig.Run("k RecallPreset 2");
            rig.WaitFor("k UpdateDeviceState 3", paused);
            // The stream's position is expected to reach 2 after the preset is played.
            rig.WaitFor("k UpdateDevicePosition 2", paused);
        }

        [Fact]
        public void SyncStatusNamesThePlayerAndEntersItInTheRegistry()
        {
            Rig rig = new Rig();
            FakePlayer player = rig.Follow("k", "Named");
            rig.WaitFor("k UpdateDeviceInfo 0");

            rig.Run("k SpPlayerName", "k SpPlayerIconUrl");
            rig.WaitFor("k SpPlayerName Named");
            // The icon URL is built from the followed address and port, and it also reaches the
            // panel as an event.
            rig.WaitFor("k SpPlayerIconUrl http://127.0.0.1:" + player.Port + "/images/players/N100_nt.png");
            rig.WaitFor("PlayerIconURL\":\"http://127.0.0.1:" + player.Port);
            Assert.NotNull(PlayerRegistry.FindPlayer(true, "127.0.0.1", (ushort)player.Port));
            // The lowercase "named" still finds the player, so lookup by name ignores case.
            Assert.True(PlayerRegistry.IndexOfPlayerNamed("named") >= 0);
        }
    }
}
