/*
 * Discovers BluOS players on the local network and hands each subscriber the details of the player
 * whose name it asked for. Subscribe opens one shared UDP listener on port 11430 and records the
 * client's normalized name key and callback. It then either answers at once from the device table
 * or broadcasts a query to the subnet six times. Each datagram received is parsed by ProcessPacket
 * into name, MAC, IP, model and version, stored or updated in the device table keyed by normalized
 * name, and matched against the client bindings, so a binding's callback fires at most once from
 * there. Two locks keep listener setup apart from the shared device and client tables, which
 * PrintDeviceReport also reads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using solriRo;
using Zenvatix.SimplSharp.BluOS;

namespace solriRo
{
    /// <summary>
    /// <para>BluOS Controller Software Development Kit API Description V 2.2.0 - Page 30</para> 
    /// <para>1. LSDP sends a discovery packet to the network’s broadcast address on UDP port 11430</para> 
    /// <para> broadcast wave is iterative.</para> 
    /// </summary>
    static class BluOsDiscovery
    {
        /// <summary>
        /// Created by the first Subscribe whose setup succeeds and shared by every client. Later
        /// subscribers reuse it, and it is never torn down.
        /// </summary>
        static UDPServer listener;
        /// <summary>
        /// Off by default; when set, ProcessPacket and SendDiscoveryBroadcast print progress lines
        /// to the console.
        /// </summary>
        static bool debugLogging;
        static readonly string LogPrefix = "BluOS/Discovery";
        static readonly int DiscoveryPort = 11430;
        /// <summary>
        /// Byte positions in a received packet. MacOffset holds a length byte that must be 6,
        /// followed by six address bytes. IpOffset holds a length byte that must be 4, followed by
        /// four bytes. TxtOffset starts the length-prefixed key/value pairs.
        /// </summary>
        static readonly int MacOffset = 8;
        static readonly int IpOffset = 15;
        static readonly int TxtOffset = 24;

        /// <summary>
        /// Guards only the creation of the listener; registryLock guards devices and clients, and
        /// every read or write of those two tables in this class is made while it is held.
        /// </summary>
        static CCriticalSection listenerLock = new CCriticalSection();
        static CCriticalSection registryLock = new CCriticalSection();
        /// <summary>
        /// One sleep per broadcast. Six sends with base waits totalling 10,000 ms, each plus 0 to
        /// 249 ms of random jitter, mean SendDiscoveryBroadcast blocks its caller for about 10 to
        /// 11.5 seconds.
        /// </summary>
        static int[] retryDelays = new int[] { 1000, 1000, 1000, 2000, 2000, 3000 };
        /// <summary>
        /// Keyed by NormalizeName of the advertised name, so "Living Room " is stored under "living
        /// room"; entries are added or updated here, never removed.
        /// </summary>
        static Dictionary<string, DeviceInfo> devices = new Dictionary<string, DeviceInfo>();
        /// <summary>
        /// One binding per client; its key is compared against device keys, so both sides go
        /// through NormalizeName.
        /// </summary>
        static Dictionary<BluOSClient, ClientBinding> clients = new Dictionary<BluOSClient, ClientBinding>();

        ///<summary> 
        /// Return reporting state of the library.
		///</summary>
        public static bool IsDebugLogging()
        {
            return BluOsDiscovery.debugLogging;
        }
        /// <summary>
        /// Set reporting state of the library
        /// </summary>
        /// <param name="enabled">New value</param>
        public static void SetDebugLogging(bool enabled)
        {
            BluOsDiscovery.debugLogging = enabled;
        }
        ///<summary> 
        /// Register a client to discovery events, e.g when BluOS platform are broadcasting their LSDP packets on the network.
        /// A KeyValuePair is added or updated as the discovery information are available.
        ///</summary>
        ///<param name="client"> The BluOS message filter for discovery.</param>
        ///<param name="key"> The key corresponding to the BluOS message filter for discovery.</param>
        ///<param name="callback"> The <see cref="ItemCallback"/> object that represent the callback </param>
        public static void Subscribe(BluOSClient client, string key, ItemCallback callback)
        {
            try
            {
                listenerLock.Enter();
                // Only the first successful call creates the socket. The discovery port is passed
                // for both port arguments, and any result other than SOCKET_OK becomes an
                // exception so the catch below handles it.
                if (BluOsDiscovery.listener == null)
                {
                    BluOsDiscovery.listener = new UDPServer();
                    SocketErrorCodes result = BluOsDiscovery.listener.EnableUDPServer(IPAddress.Any, BluOsDiscovery.DiscoveryPort, BluOsDiscovery.DiscoveryPort);
                    if (result != SocketErrorCodes.SOCKET_OK)
                    {
                        throw new Exception(result.ToString());
                    }
                    // Arms the first asynchronous receive; OnDataReceived re-arms after each
                    // datagram, so one receive stays pending.
                    BluOsDiscovery.listener.ReceiveDataAsync(new UDPServerReceiveCallback(BluOsDiscovery.OnDataReceived));
                }
            }
            catch (Exception ex)
            {
                // This fails when something else already holds UDP port 11430. The client is then
                // not registered and no broadcast is sent, and the listener is dropped so that the
                // next Subscribe sets it up again.
                BluOsDiscovery.listener = null;
                ErrorLog.Error("Unable to create the BluOS LSDP listener - is it already running on another slot?: " + ex.Message);
                return;
            }
            finally
            {
                listenerLock.Leave();
            }
            // A null key skips NormalizeName and becomes the empty string below, which matches
            // only a device whose name normalizes to empty.
            string normalizedKey = key == null ? null : BluOsDiscovery.NormalizeName(key);
            try
            {
                registryLock.Enter();
                if (normalizedKey == null)
                {
                    normalizedKey = string.Empty;
                }
                // Either branch stores a fresh binding with notified false. Subscribing again
                // therefore replaces the key and callback and lets ProcessPacket notify this
                // client once more.
                if (clients.ContainsKey(client))
                {
                    ClientBinding binding = new ClientBinding();
                    binding.SetKey(normalizedKey);
                    binding.SetCallback(callback);
                    clients[client] = binding;
                }
                else
                {
                    ClientBinding binding = new ClientBinding();
                    binding.SetKey(normalizedKey);
                    binding.SetCallback(callback);
                    clients.Add(client, binding);
                }
            }
            finally
            {
                registryLock.Leave();
            }
            bool known;
            try
            {
                registryLock.Enter();
                // If the device is already known, the callback runs at once, still under
                // registryLock, and the binding's notified flag is not set. Otherwise a broadcast
                // goes out and the reply reaches the callback through ProcessPacket.
                known = devices.ContainsKey(normalizedKey);
                if (known)
                {
                    callback(devices[normalizedKey]);
                }
            }
            finally
            {
                registryLock.Leave();
            }
            if (!known)
            {
                // Sent after registryLock is released, so replies are handled while the six sends
                // and their sleeps go on.
                BluOsDiscovery.SendDiscoveryBroadcast();
            }
        }
        ///<summary> 
        ///This function allow to print to the Crestron Console the result of the BluOS discovery report, it reports the discovery content.
        ///</summary>
        public static void PrintDeviceReport()
        {
            try
            {
                registryLock.Enter();
                CrestronConsole.PrintLine("BluOS Device Discovery Report");
                // Returning here still runs the finally, so registryLock is released.
                if (BluOsDiscovery.listener == null)
                {
                    CrestronConsole.PrintLine("** Listener has not been registered **");
                    return;
                }
                CrestronConsole.PrintLine("-Name-----------------+-Model----+-Version--+-MAC------------------+-IP---------------+-REG-");
                foreach (DeviceInfo device in devices.Values)
                {
                    // A device is marked Y when any binding's key equals its normalized name, the
                    // same form Subscribe stored.
                    bool registered = false;
                    string name = BluOsDiscovery.NormalizeName(device.GetName());
                    foreach (ClientBinding binding in clients.Values)
                    {
                        if (binding.GetKey() == name)
                        {
                            registered = true;
                            break;
                        }
                    }
                    // Columns are padded to fixed widths to line up with the header; longer values
                    // are not cut and push the row out of line.
                    CrestronConsole.PrintLine(" {0,-20} | {1,-8} | {2,-8} | {3,-20} | {4,-16} |  {5}",
                        device.GetName(),
                        device.GetModel(),
                        device.GetVersion(),
                        device.GetMac(),
                        device.GetHostAddress().ToString(),
                        registered ? "Y" : "N");
                }
                CrestronConsole.PrintLine("----------------------+----------+----------+----------------------+------------------+-----");
            }
            finally
            {
                registryLock.Leave();
            }
        }
        ///<summary> 
        ///Lower the value in parameter.
        ///</summary>
        public static string NormalizeName(string value)
        {
            // Trims, then lower-cases; for example " Kitchen " becomes "kitchen".
            return value.Trim().ToLower();
        }
        private static void OnDataReceived(UDPServer server, int length)
        {
            // ProcessPacket catches its own errors, so the receive is re-armed even after a
            // malformed packet. IncomingDataBuffer can be longer than this datagram, which is why
            // length is passed along.
            BluOsDiscovery.ProcessPacket(server.IncomingDataBuffer, length);
            BluOsDiscovery.listener.ReceiveDataAsync(new UDPServerReceiveCallback(BluOsDiscovery.OnDataReceived));
        }
        private static void ProcessPacket(byte[] data, int length)
        {
            try
            {
                // Packets of 11 bytes or fewer are dropped silently. Anything longer but too short
                // for the fields read below throws and is logged by the outer catch.
                if (length > 11)
                {
                    // Only the bytes received count, so a read past them throws below rather than
                    // reading what a longer packet left in the reused buffer.
                    Array.Resize(ref data, length);
                    Dictionary<string, string> recDict = new Dictionary<string, string>();
                    // The six bytes after this length byte become the MAC as upper-case two-digit
                    // hex pairs joined by colons.
                    if (data[BluOsDiscovery.MacOffset] != 6)
                    {
                        return;
                    }
                    recDict.Add("MAC", string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                        data[BluOsDiscovery.MacOffset + 1],
                        data[BluOsDiscovery.MacOffset + 2],
                        data[BluOsDiscovery.MacOffset + 3],
                        data[BluOsDiscovery.MacOffset + 4],
                        data[BluOsDiscovery.MacOffset + 5],
                        data[BluOsDiscovery.MacOffset + 6]));
                    // The four bytes after this length byte form a dotted IPv4 string, later
                    // turned into an address by IPAddress.Parse.
                    if (data[BluOsDiscovery.IpOffset] != 4)
                    {
                        return;
                    }
                    recDict.Add("IP", string.Format("{0}.{1}.{2}.{3}",
                        data[BluOsDiscovery.IpOffset + 1],
                        data[BluOsDiscovery.IpOffset + 2],
                        data[BluOsDiscovery.IpOffset + 3],
                        data[BluOsDiscovery.IpOffset + 4]));
                    // Exactly four length-prefixed pairs are read: a length byte and that many
                    // UTF-8 bytes for the key, then the same for the value. For example,
                    // 4,"name",6,"Office" moves offset from 24 to 29 to 36. A zero key length ends
                    // the packet before the tables are touched, and a repeated key makes Add
                    // throw, which is logged.
                    int offset = BluOsDiscovery.TxtOffset;
                    for (int index = 0; index < 4; index++)
                    {
                        if (data[offset] == 0)
                        {
                            return;
                        }
                        string key = Encoding.UTF8.GetString(data, offset + 1, data[offset]);
                        offset = offset + 1 + data[offset];
                        recDict.Add(key, Encoding.UTF8.GetString(data, offset + 1, data[offset]));
                        offset += 1 + data[offset];
                    }
                    try
                    {
                        registryLock.Enter();
                        // name, model and version must be among the four pairs. A missing one
                        // throws KeyNotFoundException, which the outer catch logs, and in the
                        // update branch any fields set before that point stay changed.
                        string name = BluOsDiscovery.NormalizeName(recDict["name"]);
                        if (devices.ContainsKey(name))
                        {
                            if (BluOsDiscovery.IsDebugLogging())
                            {
                                CrestronConsole.PrintLine("{0}: Updating player info: {1} at {2}, {3}, {4}, {5}",
                                    LogPrefix,
                                    recDict["name"],
                                    recDict["IP"],
                                    recDict["MAC"],
                                    recDict["model"],
                                    recDict["version"]);
                            }
                            DeviceInfo existing = devices[name];
                            // Each field is written only when it differs from the stored value;
                            // the IP comparison uses IPAddress equality rather than the string
                            // form.
                            if (!existing.GetMac().Equals(recDict["MAC"]))
                            {
                                existing.SetMac(recDict["MAC"]);
                            }
                            IPAddress address = IPAddress.Parse(recDict["IP"]);
                            if (!existing.GetHostAddress().Equals(address))
                            {
                                existing.SetHostAddress(address);
                            }
                            if (!existing.GetModel().Equals(recDict["model"]))
                            {
                                existing.SetModel(recDict["model"]);
                            }
                            if (!existing.GetVersion().Equals(recDict["version"]))
                            {
                                existing.SetVersion(recDict["version"]);
                            }
                        }
                        else
                        {
                            if (BluOsDiscovery.IsDebugLogging())
                            {
                                CrestronConsole.PrintLine("{0}: Adding player info: {1} at {2}, {3}, {4}, {5}",
                                    LogPrefix,
                                    recDict["name"],
                                    recDict["IP"],
                                    recDict["MAC"],
                                    recDict["model"],
                                    recDict["version"]);
                            }
                            DeviceInfo device = new DeviceInfo();
                            device.SetName(recDict["name"]);
                            device.SetMac(recDict["MAC"]);
                            device.SetHostAddress(IPAddress.Parse(recDict["IP"]));
                            device.SetModel(recDict["model"]);
                            device.SetVersion(recDict["version"]);
                            devices.Add(name, device);
                        }
                        // Only bindings that match this device and have not yet been notified get
                        // the callback, which runs under registryLock. Later packets from the same
                        // device update the table without calling them again.
                        foreach (ClientBinding binding in clients.Values)
                        {
                            if (!binding.IsNotified() && binding.GetKey() == name && devices.ContainsKey(name))
                            {
                                binding.GetCallback()(devices[name]);
                                binding.SetNotified(true);
                            }
                        }
                    }
                    finally
                    {
                        registryLock.Leave();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Error("{0}: Error decoding discovery packet - {1}", LogPrefix, ex.Message);
            }
        }
        ///<summary> 
        /// The LSDP protocol packet (which includes hop-counter, cookie, source MAC and Request Field ID) will be broadcasted on the UDP port 11430 with a algorithm that iterate the wave. 
        ///Every time BluOS platforms will reply, the discovery content will be added or updated in the library.
        ///</summary>
        public static void SendDiscoveryBroadcast()
        {
            if (BluOsDiscovery.IsDebugLogging())
            {
                CrestronConsole.PrintLine("{0}: Sending discovery packet", LogPrefix);
            }
            string adapterAddress = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.ETHERNET_GET_IP_ADDRESS, 0);
            string[] octets = adapterAddress.Split('.');
            string adapterMask = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.ETHERNET_GET_SUBNET_MASK, 0);
            string[] maskOctets = adapterMask.Split('.');
            for (int index = 0; index < 4; index++)
            {
                try
                {
                    byte maskByte = byte.Parse(maskOctets[index]);
                    byte addressByte = byte.Parse(octets[index]);
                    addressByte = (byte)(addressByte & maskByte | ~maskByte);
                    octets[index] = addressByte.ToString();
                }
                catch (FormatException)
                {
                    // An octet that does not parse as a number falls back to 255.
                    octets[index] = "255";
                }
            }
            IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Parse(string.Join(".", octets)), BluOsDiscovery.DiscoveryPort);
            byte[] query = new byte[] {
                6,
                76,
                83,
                68,
                80,
                1,
                5,
                81,
                1,
                255,
                255
            };
            try
            {
                // Each pass sleeps first and then sends, so the first packet leaves after at least
                // one second. A send failure, including the case where no listener was ever
                // created, stops the remaining attempts and is logged.
                for (int attempt = 0; attempt < BluOsDiscovery.retryDelays.Length; attempt++)
                {
                    if (BluOsDiscovery.IsDebugLogging())
                    {
                        CrestronConsole.PrintLine("{0}: Sending discovery packet NOW", LogPrefix);
                    }
                    Random random = new Random();
                    CrestronEnvironment.Sleep(BluOsDiscovery.retryDelays[attempt] + random.Next(250));
                    BluOsDiscovery.listener.SendData(query, query.Length, remoteEndPoint);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Error("{0}: Error sending discovery packet - {1}", LogPrefix, ex.Message);
            }
        }
        /// <summary>
        /// Per-client subscription state: the normalized name key, the callback, and a notified
        /// flag that starts false and is set by ProcessPacket once the callback has run.
        /// </summary>
        private sealed class ClientBinding
        {
            bool notified;
            string key;
            ItemCallback callback;
            public ClientBinding()
            {
            }
            public bool IsNotified()
            {
                return notified;
            }
            public void SetNotified(bool value)
            {
                notified = value;
            }
            public string GetKey() { return this.key; }
            public void SetKey(string value) { this.key = value; }
            public ItemCallback GetCallback() { return this.callback; }
            public void SetCallback(ItemCallback value) { this.callback = value; }
        }
    }
}
