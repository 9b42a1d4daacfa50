/*
 * Runs the tests whose output lands on the console, one collection alone, with Console.Out swapped
 * for a synchronized StringWriter while each test runs. xUnit makes a new instance per test, so
 * the constructor swaps the writer and Dispose restores it. One test answers discovery for a fake
 * player and checks the row that ListDiscoveredDevices prints for it. The other turns on debug and
 * waits for a command's verbose line.
 */
using System;
using System.IO;
using System.Linq;
using FakeBluOS;
using Xunit;

namespace BluOS.Tests
{
    /// <summary>
    /// Console.Out belongs to the whole process, so this collection runs apart from the others,
    /// keeping their output out of caught.
    /// </summary>
    [CollectionDefinition("Console", DisableParallelization = true)]
    public class ConsoleCollection
    {
    }

    /// <summary>
    /// Finding a player by name and debug output, which print on the processor's console: run alone,
    /// with it caught.
    /// </summary>
    [Collection("Console")]
    public class ConsoleTests : IDisposable
    {
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter caught = new StringWriter();

        public ConsoleTests()
        {
            Console.SetOut(TextWriter.Synchronized(caught));
        }

        public void Dispose()
        {
            Console.SetOut(console);
        }

        [Fact]
        public void FindsAPlayerByNameAndListsThePlayersHeard()
        {
            int zone;
            FakePlayer player = Rig.Player("Lounge", out zone);
            FakePlayer.AnswerDiscovery();
            Rig rig = new Rig();
            rig.Run("new BluOSClient d", "d Initialise 0 0 LOUNGE " + zone + " enGB");

            rig.WaitFor("d UpdateConnectionState 1");
            rig.WaitFor("d UpdateDeviceLine1 Track 1");
            rig.Run("d ListDiscoveredDevices");
            string row = caught.ToString().Split('\n').Single(line => line.StartsWith(" Lounge "));
            // The expected MAC mirrors the fake announcement, whose last two bytes are the port,
            // so port 11000 (0x2AF8) is expected as 90:56:82:00:2A:F8.
            Assert.Equal(new[] { "Lounge", "N100", "4.2.0", "90:56:82:00:" + (player.Port >> 8).ToString("X2") + ":" + (player.Port & 255).ToString("X2"), "127.0.0.1", "Y" },
                row.Split('|').Select(column => column.Trim()));
        }

        [Fact]
        public void DebugPrintsVerboseLinesOnTheConsole()
        {
            Rig rig = new Rig();
            FakePlayer player = rig.Follow("k", "Verbose");
            rig.WaitFor("k UpdateConnectionState 1");

            rig.Run("k Debug 1", "k DirectPlay");
            Rig.Wait(() => caught.ToString().Contains("BluOS '127.0.0.1': '/Play' returned '") ? caught : null, "the verbose line");
            Assert.Contains("'127.0.0.1:" + player.Port + "' BluOS Debug: True", caught.ToString());
        }
    }
}
