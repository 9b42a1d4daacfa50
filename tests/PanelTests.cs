/*
 * Tests act as a touch panel by sending JSON-RPC requests to client "k" through Rig.Crpc, reading
 * each reply and the events printed as CrpcMessageOut lines. The constructor follows one fake
 * player, finds the CRPC name of its media player object and waits for the home menu to load. It
 * then gets a menu instance for the key "panel-a". Call returns a reply's result, and Titles
 * returns the L1 text of a range of rows, numbered from 1, through GetData.
 */
using System.Linq;
using System.Text.Json.Nodes;
using FakeBluOS;
using Xunit;

namespace BluOS.Tests
{
    /// <summary>
    /// A touch panel's CRPC messages through CrpcMessageIn, the answers out through CrpcMessageOut.
    /// </summary>
    public class PanelTests
    {
        private readonly Rig rig = new Rig();
        private readonly FakePlayer player;
        private readonly string mediaPlayer;
        private readonly string menu;

        public PanelTests()
        {
            player = rig.Follow("k", "Panel");
            // This is the media player object's name as first announced in a CrpcMessageOut line.
            mediaPlayer = rig.PlayerObject("k");
            // The player is named by its SyncStatus, and its services are loaded when the home menu lists them.
            rig.WaitFor("k UpdateDeviceInfo 0");
            // The home menu has loaded once it lists QuickList and BackToTop and counts six items.
            rig.WaitFor("\"ListSpecificFunctions\":[\"QuickList\",\"BackToTop\"],\"ItemCnt\":6");
            // Every menu call in the tests is prefixed with this instance name.
            menu = (string)Call(mediaPlayer + ".GetMenu", "\"panel-a\"")["instanceName"];
        }

        private JsonNode Call(string method, string parameters = "")
        {
            return rig.Crpc("k", method, parameters)["result"];
        }

        private string[] Titles(int item, int count)
        {
            return Call(menu + ".GetData", item + "," + count).AsArray().Select(row => (string)row["L1"]).ToArray();
        }

        [Fact]
        public void MediaPlayerMembersReachThePlayerAndStateComesBackAsEvents()
        {
            // The same panel key returns the same menu instance, and another key returns a
            // different one.
            Assert.Equal(menu, (string)Call(mediaPlayer + ".GetMenu", "\"panel-a\"")["instanceName"]);
            Assert.NotEqual(menu, (string)Call(mediaPlayer + ".GetMenu", "\"panel-b\"")["instanceName"]);
            Assert.Equal("Panel", (string)Call(mediaPlayer + ".PlayerName"));

            foreach (string action in new[] { "Play", "Pause", "NextTrack", "PreviousTrack", "Shuffle", "Repeat", "ThumbsUp", "Rewind", "Ffwd", "ThumbsDown" })
            {
                // Each action answers true. Rewind and Ffwd become seeks, ThumbsUp becomes /Love
                // and ThumbsDown becomes /Ban.
                Assert.True((bool)Call(mediaPlayer + "." + action));
            }
            // Seek answers with the position it was given.
            Assert.Equal(30, (int)Call(mediaPlayer + ".Seek", "30"));

            Rig.WaitForRequest(player, "/Play?seek=30");
            // After the status polls are dropped, Skip(3) passes over the three requests sent
            // before the test's actions. Take(7) then covers Play through ThumbsUp.
            Assert.Equal(new[] { "/Play", "/Pause", "/Skip", "/Back", "/Shuffle?state=1", "/Repeat?state=1", "/Love" },
                player.Requests.Where(request => !request.StartsWith("/Status") && !request.StartsWith("/SyncStatus")).Skip(3).Take(7));
            // The three seeks are Rewind, Ffwd and Seek 30.
            Assert.Equal(3, player.Requests.Count(request => request.StartsWith("/Play?seek=")));
            Assert.Contains("/Ban", player.Requests);
            rig.WaitFor(mediaPlayer + ".StateChanged\",\"params\":{\"PlayerState\":\"playing\"");
            // After /Love, the rating comes back as an event with current 1.
            rig.WaitFor("\"Rating\":{\"system\":1,\"current\":1}");
        }

        [Fact]
        public void MenuOpensPresetsAndPlaysOne()
        {
            Assert.Equal(new[] { "My Presets", "Radio", "Library", "Podcasts", "Bluetooth" }, Titles(1, 5));
            // The menu reports itself unavailable while it is at the top level.
            Assert.False((bool)Call(menu + ".IsMenuAvailable"));

            int mark = rig.Count;
            Call(menu + ".ActionsAvailable", "[\"Select\"]");
            Assert.True((bool)Call(menu + ".Select", "1"));
            // The actions registered before the Select are echoed back as an event.
            rig.WaitFor("\"ActionsAvailable\":[\"Select\"]", mark);
            Assert.True((bool)Call(menu + ".IsMenuAvailable"));
            Assert.Equal(new[] { "1: Jazz FM", "2: Classic Rock", "3: Smooth Jazz" }, Titles(1, 3));
            Call(menu + ".Select", "2");
            // Selecting the second preset sends /Preset?id=2.
            Rig.WaitForRequest(player, "/Preset?id=2");

            Assert.True((bool)Call(menu + ".Back"));
            Call(menu + ".Select", "1");
            // BackToTop returns to the top level, where the menu is again unavailable.
            Assert.True((bool)Call(menu + ".BackToTop"));
            Assert.False((bool)Call(menu + ".IsMenuAvailable"));
            Assert.True((bool)Call(menu + ".Reset"));

            rig.Run("k SetLanguage de");
            // After SetLanguage de, the same row reads in German.
            Assert.Equal(new[] { "Meine Presets" }, Titles(1, 1));
        }

        [Fact]
        public void MenuShowsThePlayQueueInRangesPlaysARowAndClearsItOnConfirmation()
        {
            Assert.True((bool)Call(menu + ".QuickList"));
            // The queue rows are not loaded yet, so the first read shows a placeholder. The
            // ListChanged event below reports rows 1 to 20 as filled.
            Assert.Equal(new[] { "Loading..." }, Titles(1, 1));
            rig.WaitFor(menu + ".ListChanged\",\"params\":{\"item\":1,\"count\":20}");
            // Row 21 is not loaded until the second range, rows 21 to 25, arrives.
            Assert.Equal(new[] { "Track 20", "Loading..." }, Titles(20, 2));
            rig.WaitFor(menu + ".ListChanged\",\"params\":{\"item\":21,\"count\":5}");
            Assert.Equal(new[] { "Track 21", "Track 22" }, Titles(21, 2));
            // Rows past the end are asked for once, not again and again.
            Titles(25, 3);
            System.Threading.Thread.Sleep(2500);
            // Only one request starts at 25, even after 2.5 s.
            Assert.Single(player.Requests, request => request.StartsWith("/Playlist?start=25"));
            Call(menu + ".Select", "3");
            // Row 3 plays queue id 2.
            Rig.WaitForRequest(player, "/Play?id=2");

            Assert.True((bool)Call(menu + ".Advanced"));
            Assert.Equal(new[] { "Clear" }, Titles(1, 1));
            Call(menu + ".Select", "1");
            rig.WaitFor(menu + ".StatusMsgMenuChanged\",\"params\":{\"message\":\"This will clear the now playing queue.");
            // Answering 2 to the confirmation sends /Clear and closes the menu.
            Assert.True((bool)Call(menu + ".StatusMsgResponseMenu", "2,\"\",false"));
            Rig.WaitForRequest(player, "/Clear");
            Assert.False((bool)Call(menu + ".IsMenuAvailable"));
        }

        [Fact]
        public void MenuBrowsesAServiceSearchesItAndActsOnItsItems()
        {
            int mark = rig.Count;
            // Row 2 is Radio. Its five stations come back and are browsed with the URL-encoded key
            // Radio:/1.
            Call(menu + ".Select", "2");
            rig.WaitFor(menu + ".StateChanged\",\"params\":{\"Subtitle\":\"\",\"ItemCnt\":5", mark);
            Assert.Equal(new[] { "Jazz FM", "Classic Rock", "Smooth Jazz", "News Talk", "Chill Beats" }, Titles(1, 5));
            Assert.Contains("/Browse?key=Radio%3A%2F1", player.Requests);

            mark = rig.Count;
            // Find answers with item 1 and narrows the list to the two matching rows.
            Assert.Equal(1, (int)Call(menu + ".Find", "\"jazz\"")["item"]);
            rig.WaitFor("\"ItemCnt\":2", mark);
            Assert.Equal(new[] { "Jazz FM", "Smooth Jazz" }, Titles(1, 2));

            mark = rig.Count;
            // Holding row 2 (Smooth Jazz) opens its actions, and choosing Play now sends /Add with
            // playnow=1 and its title.
            Call(menu + ".PressAndHold", "2");
            rig.WaitFor("\"ItemCnt\":2", mark);
            Assert.Equal(new[] { "Play now", "Add to queue" }, Titles(1, 2));
            Call(menu + ".Select", "1");
            Rig.WaitForRequest(player, "/Add?playnow=1&title=Smooth%20Jazz");

            Call(menu + ".BackToTop");
            mark = rig.Count;
            Call(menu + ".Select", "4");
            // Row 4 is Podcasts, whose browse key fails. The error is shown as a message and as a
            // single row, and answering 1 dismisses it.
            rig.WaitFor(menu + ".StatusMsgMenuChanged\",\"params\":{\"message\":\"Unknown browse key: Podcasts:\"", mark);
            Assert.Equal(new[] { "An error has occurred" }, Titles(1, 1));
            Call(menu + ".StatusMsgResponseMenu", "1,\"\",false");

            mark = rig.Count;
            // Row 3 is Library. Selecting its first item opens a folder that offers PlayAll, which
            // adds the album to play now.
            Call(menu + ".Select", "3");
            rig.WaitFor("\"Subtitle\":\"\",\"ItemCnt\":2", mark);
            mark = rig.Count;
            Call(menu + ".Select", "1");
            rig.WaitFor("\"ListSpecificFunctions\":[\"PlayAll\"", mark);
            Call(menu + ".PlayAll");
            Rig.WaitForRequest(player, "/Add?playnow=1&album=Blue%20Train");

            // A folder whose pages outlast the wait for it is finished once, by the wait.
            Call(menu + ".BackToTop");
            mark = rig.Count;
            Call(menu + ".Select", "6");
            rig.WaitFor(menu + ".StateChanged\",\"params\":{\"Subtitle\":\"\",\"ItemCnt\":", mark);
            mark = rig.Count;
            System.Threading.Thread.Sleep(5000);
            // After five more seconds, no second StateChanged with a count has arrived.
            Assert.DoesNotContain(rig.Since(mark), line => line.Contains(menu + ".StateChanged") && line.Contains("\"ItemCnt\""));
        }

        [Fact]
        public void RequestsOutsideTheRulesAreClampedRefusedOrAnsweredWithAnError()
        {
            // A count of 250 is clamped to 100 rows, and a negative count gives no rows.
            Assert.Equal(100, Call(menu + ".GetData", "1,250").AsArray().Count);
            Assert.Empty(Call(menu + ".GetData", "1,-5").AsArray());
            // At the top level, Back answers false and Find answers null.
            Assert.False((bool)Call(menu + ".Back"));
            Assert.Null(Call(menu + ".Find", "\"jazz\""));

            // An unknown member or an unknown object answers with JSON-RPC error -32601, and
            // Select without its argument answers with -32602.
            Assert.Equal(-32601, (int)rig.Crpc("k", menu + ".Nothing", "")["error"]["code"]);
            Assert.Equal(-32601, (int)rig.Crpc("k", "Nobody-000.Play", "")["error"]["code"]);
            Assert.Equal(-32602, (int)rig.Crpc("k", menu + ".Select", "")["error"]["code"]);
        }
    }
}
