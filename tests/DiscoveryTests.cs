/*
 * Tests BluOsDiscovery's handling of LSDP replies by calling its private static ProcessPacket
 * through reflection, as if a packet had arrived. Each packet is a FakePlayer announcement with
 * chosen bytes overwritten. Subscribe runs on a worker task, and packets are fed only after the
 * client shows up in the private static "clients" dictionary. The test then checks how often the
 * callback ran and which address it reports.
 */
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using FakeBluOS;
using solriRo;
using Xunit;
using Zenvatix.SimplSharp.BluOS;

namespace BluOS.Tests
{
    /// <summary>
    /// The LSDP packet rules that finding a player by name rests on.
    /// </summary>
    public class DiscoveryTests
    {
        private static void Receive(byte[] packet)
        {
            // The whole array is passed as the received length.
            typeof(BluOsDiscovery).GetMethod("ProcessPacket", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { packet, packet.Length });
        }

        /// <summary>
        /// Byte 19 takes lastOctet. When offset is 0, byte 0 is written back unchanged, so only a
        /// nonzero offset alters a byte.
        /// </summary>
        private static byte[] Packet(string name, byte lastOctet, int offset = 0, byte value = 0)
        {
            byte[] packet = FakePlayer.Announcement(name, 11000);
            packet[19] = lastOctet;
            packet[offset] = offset == 0 ? packet[0] : value;
            return packet;
        }

        [Fact]
        public async Task RepliesMatchTheNameLooselyNotifyOnceAndDropOtherAddressLengths()
        {
            int calls = 0;
            DeviceInfo heard = null;
            BluOSClient client = new BluOSClient();
            // The name is given with extra spaces and mixed case, yet the reply " rule PLAYER" is
            // expected to match it.
            Task subscribe = Task.Run(() => BluOsDiscovery.Subscribe(client, "  RULE Player ", info => { calls++; heard = info; }));
            // Once the binding is made the broadcasts begin; they go on for some ten seconds, and a
            // reply is handled at once.
            IDictionary bindings = (IDictionary)typeof(BluOsDiscovery).GetField("clients", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Rig.Wait polls every 50 ms, for up to 40 s, until the client is a key in the
            // dictionary.
            Rig.Wait(() => bindings.Contains(client) ? bindings : null, "the binding");
            Thread.Sleep(200);
            Stopwatch handling = Stopwatch.StartNew();
            Receive(Packet(" rule PLAYER", 10));
            // The reply must be handled within 5 s, well before Subscribe returns.
            Assert.InRange(handling.ElapsedMilliseconds, 0, 5000);
            Assert.Equal(1, calls);
            // This reply matches too but must not notify a second time. The packets with byte 8
            // set to 7 and byte 15 set to 16 must not notify either.
            Receive(Packet("Rule Player", 11));
            Receive(Packet("Rule Player", 12, 8, 7));
            Receive(Packet("Rule Player", 13, 15, 16));
            // Awaiting Subscribe lets its broadcast period end, so the final count covers every
            // reply handled.
            await subscribe;

            Assert.Equal(1, calls);
            Assert.Equal("127.0.0.11", heard.GetHostAddress().ToString());
        }
    }
}
