/*
 * Tests BluOsDeviceState's parsing of the player's status XML, built from a template where only a
 * few fields can be changed. Each test makes its own state, bound to a loopback address and port
 * 11000, so no state is shared between tests. The tests check which change flags each parse
 * raises, how device numbers and words map to module values, and how a rejected or malformed
 * status affects the values already held.
 */
using System;
using System.Linq;
using Crestron.SimplSharp;
using solriRo;
using Xunit;
using Flags = solriRo.BluOsDeviceState.ChangeFlags;

namespace BluOS.Tests
{
    /// <summary>
    /// The status parser that following a player, its direct controls and its position rest on.
    /// </summary>
    public class DeviceStateTests
    {
        /// <summary>
        /// Title1 defaults to "A" and title2 is empty, while title3 holds "C". The first test shows
        /// that the second title line is then taken from title3.
        /// </summary>
        private static string Status(string state = "play", int volume = 50, int repeat = 2, string title = "A")
        {
            return "<status etag=\"1\"><state>" + state + "</state><volume>" + volume + "</volume><db>-30</db><mute>0</mute>"
                + "<repeat>" + repeat + "</repeat><shuffle>0</shuffle><secs>10</secs><totlen>100</totlen><title1>" + title + "</title1>"
                + "<title2></title2><title3>C</title3><image>/a.png</image><pid>1</pid><prid>1</prid><sid>1</sid></status>";
        }

        private static BluOsDeviceState Parsed(string text)
        {
            BluOsDeviceState state = new BluOsDeviceState(IPAddress.Parse("127.0.0.1"), 11000);
            state.ParseStatus(text);
            return state;
        }

        [Fact]
        public void TheFirstStatusFlagsEverythingAndLaterOnesOnlyWhatChanged()
        {
            BluOsDeviceState state = Parsed(Status());
            // Aggregate ORs every defined flag together, and None adds nothing. The first parse is
            // therefore expected to raise every flag at once.
            Assert.Equal(Enum.GetValues<Flags>().Aggregate((all, flag) => all | flag), state.GetChangeFlags());
            Assert.Equal("A", state.GetTitleLine1());
            Assert.Equal("C", state.GetTitleLine2());
            Assert.Equal("http://127.0.0.1:11000/a.png", state.GetImageUrl());

            // An identical status leaves no flags, so the flags describe only the latest parse and
            // do not pile up across parses.
            state.ParseStatus(Status());
            Assert.Equal(Flags.None, state.GetChangeFlags());

            state.ParseStatus(Status(volume: 20, title: "B"));
            // Only volume and title1 differ from the previous status, so exactly Volume and Line1
            // are raised.
            Assert.Equal(Flags.Volume | Flags.Line1, state.GetChangeFlags());

            // After ForceRefresh, an unchanged status raises every flag again, as the first parse
            // did.
            state.ForceRefresh();
            state.ParseStatus(Status(volume: 20, title: "B"));
            Assert.Equal(Enum.GetValues<Flags>().Aggregate((all, flag) => all | flag), state.GetChangeFlags());
        }

        [Fact]
        public void VolumeRepeatAndStateAreMappedFromTheDevicesNumbersAndWords()
        {
            // Volume 0..100 is scaled to 0..65535 and truncated: 50 * 65535 / 100 = 32767.5, which
            // reads as 32767.
            Assert.Equal(32767, Parsed(Status(volume: 50)).GetVolume());
            Assert.Equal(65535, Parsed(Status(volume: 100)).GetVolume());
            // The device's repeat numbers are mapped as follows: 0 is track, 1 is playlist and 2
            // is off.
            Assert.Equal(BluOsDeviceState.RepeatMode.RepeatTrack, Parsed(Status(repeat: 0)).GetRepeatMode());
            Assert.Equal(BluOsDeviceState.RepeatMode.RepeatPlayList, Parsed(Status(repeat: 1)).GetRepeatMode());
            Assert.Equal(BluOsDeviceState.RepeatMode.RepeatOff, Parsed(Status(repeat: 2)).GetRepeatMode());
            Assert.Equal(BluOsDeviceState.PlayerState.Connect, Parsed(Status(state: "connecting")).GetPlayerState());
            Assert.Equal(BluOsDeviceState.PlayerState.Stream, Parsed(Status(state: "stream")).GetPlayerState());

            BluOsDeviceState state = Parsed(Status());
            // Volume 30 gives 30 * 65535 / 100 = 19660.5, which reads as 19660. The db value -12.7
            // reads as -12, and the mute change raises Mute.
            state.ParseVolumeStatus("<volume db=\"-12.7\" mute=\"1\">30</volume>");
            Assert.Equal(Flags.Volume | Flags.Mute, state.GetChangeFlags());
            Assert.Equal(19660, state.GetVolume());
            Assert.Equal(-12, state.GetDbLevel());
            Assert.True(state.IsMuted());
            // A volume of -1 reads as 0 and marks the volume fixed. Mute stays 1 and the db change
            // raises no flag, so only Volume is reported.
            state.ParseVolumeStatus("<volume db=\"-60\" mute=\"1\">-1</volume>");
            Assert.Equal(Flags.Volume, state.GetChangeFlags());
            Assert.Equal(0, state.GetVolume());
            Assert.True(state.IsVolumeFixed());
        }

        [Fact]
        public void ARejectedStatusKeepsTheValuesFromTheRejectedOneOn()
        {
            BluOsDeviceState state = Parsed(Status());

            // The unknown state word "warp" rejects the whole status, so the volume of 10 it
            // carries is not taken either.
            state.ParseStatus(Status(state: "warp", volume: 10));
            Assert.Equal(Flags.None, state.GetChangeFlags());
            Assert.Equal(BluOsDeviceState.PlayerState.Play, state.GetPlayerState());
            Assert.Equal(32767, state.GetVolume());

            // Repeat 7 is out of range. The volume, which comes before repeat in the text, is
            // still taken and flagged, but title1, which comes after it, is not.
            state.ParseStatus(Status(volume: 10, repeat: 7, title: "B"));
            Assert.Equal(Flags.Volume, state.GetChangeFlags());
            Assert.Equal("A", state.GetTitleLine1());

            // Text that is no XML still offers back, skip, repeat and shuffle, as no stream is named.
            state.ParseStatus(Status(volume: 10).Replace("</status>", "<streamUrl>Radio</streamUrl></status>"));
            // Naming a streamUrl withdraws every action.
            Assert.Equal(BluOsDeviceState.ActionFlags.None, state.GetActionFlags());
            state.ParseStatus("not xml");
            // Unparseable text changes only the actions; all other values stay as they were.
            Assert.Equal(Flags.Actions, state.GetChangeFlags());
            Assert.Equal(BluOsDeviceState.ActionFlags.BackSong | BluOsDeviceState.ActionFlags.SkipSong
                | BluOsDeviceState.ActionFlags.CanRepeat | BluOsDeviceState.ActionFlags.CanShuffle, state.GetActionFlags());

            // A value that holds an element reads as 0, and the rest of the status still counts.
            state.ParseStatus(Status(volume: 10, title: "D").Replace("<db>-30</db>", "<db><x/></db>"));
            // The db level reads as 0, and the title that follows it in the same status is still
            // applied.
            Assert.Equal(0, state.GetDbLevel());
            Assert.Equal("D", state.GetTitleLine1());
        }
    }
}
