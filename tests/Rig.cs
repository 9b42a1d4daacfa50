using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Example;
using FakeBluOS;
using Xunit;

// The tests mostly wait on the players' one-second command gate, so more of them may wait at once.
[assembly: CollectionBehavior(MaxParallelThreads = 4)]

namespace BluOS.Tests
{
    /// <summary>
    /// The example host, with what it prints kept as lines, and fake players on ports of their own.
    /// </summary>
    internal sealed class Rig : TextWriter
    {
        private static int lastZone = 20;
        private static int lastId;
        private readonly List<string> lines = new List<string>();
        private readonly Host host;

        public Rig()
        {
            host = new Host(this);
        }

        public override Encoding Encoding { get { return Encoding.UTF8; } }

        public override void WriteLine(string value)
        {
            lock (lines)
            {
                lines.Add(value);
            }
        }

        public int Count
        {
            get { lock (lines) { return lines.Count; } }
        }

        public string[] Since(int from)
        {
            lock (lines)
            {
                return lines.Skip(from).ToArray();
            }
        }

        /// <summary>
        /// Starts a fake player on a port no other test uses; its zone is the port offset.
        /// </summary>
        public static FakePlayer Player(string name, out int zone)
        {
            zone = Interlocked.Increment(ref lastZone);
            return new FakePlayer(name, 11000 + zone, null);
        }

        /// <summary>
        /// Starts a fake player and a client module that follows it by address.
        /// </summary>
        public FakePlayer Follow(string client, string name)
        {
            int zone;
            FakePlayer player = Player(name, out zone);
            Run("new BluOSClient " + client, client + " Initialise 0 0 127.0.0.1 " + zone + " enGB");
            return player;
        }

        public void Run(params string[] commands)
        {
            foreach (string command in commands)
            {
                host.Run(command);
            }
        }

        /// <summary>
        /// The first printed line from index <paramref name="from"/> on that holds the text.
        /// </summary>
        public string WaitFor(string text, int from = 0)
        {
            return Wait(() => { lock (lines) { return lines.Skip(from).FirstOrDefault(line => line.Contains(text)); } }, "a line with " + text);
        }

        /// <summary>
        /// Sends a JSON-RPC request through the client module's CrpcMessageIn and waits for its reply.
        /// </summary>
        public JsonNode Crpc(string client, string method, string parameters)
        {
            int id = Interlocked.Increment(ref lastId);
            Run(client + " CrpcMessageIn {\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"" + method + "\",\"params\":[" + parameters + "]}");
            string reply = WaitFor("\"id\":" + id + ",");
            return JsonNode.Parse(reply.Substring(reply.IndexOf('{')));
        }

        /// <summary>
        /// The CRPC name under which the client module's media player object was added.
        /// </summary>
        public string PlayerObject(string client)
        {
            string line = WaitFor(client + " CrpcMessageOut {\"jsonrpc\":\"2.0\",\"method\":\"BluOSPlayer-");
            return line.Substring(line.IndexOf("BluOSPlayer-"), "BluOSPlayer-000".Length);
        }

        public static string WaitForRequest(FakePlayer player, string path)
        {
            return Wait(() => { lock (player.Requests) { return player.Requests.FirstOrDefault(request => request == path); } }, "request " + path);
        }

        public static T Wait<T>(Func<T> probe, string what) where T : class
        {
            DateTime end = DateTime.Now.AddSeconds(40);
            T found;
            while ((found = probe()) == null)
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("Waited in vain for " + what);
                }
                Thread.Sleep(50);
            }
            return found;
        }
    }
}
