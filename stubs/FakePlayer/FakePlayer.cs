// Stand-in for a BluOS player (a device): an HTTP server on 127.0.0.1 that keeps its own state, lets
// the commands change it and builds every reply from it, in the form the library's parsers read.
// AnswerDiscovery answers LSDP queries on UDP 11430 for every fake player in this process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Crestron.SimplSharp;
using IPAddress = System.Net.IPAddress;
using IPEndPoint = System.Net.IPEndPoint;

namespace FakeBluOS
{
    public sealed class FakePlayer : IDisposable
    {
        private const int PageSize = 3;
        /// <summary>
        /// Like a player on a network, it takes a few milliseconds to answer.
        /// </summary>
        private static readonly TimeSpan AnswerTime = TimeSpan.FromMilliseconds(20);
        /// <summary>
        /// Like a slow online service, the Archive takes four seconds a page: each page comes within
        /// the library's wait for a reply, the whole folder not within its wait for a browse.
        /// </summary>
        private static readonly TimeSpan ArchiveTime = TimeSpan.FromSeconds(4);
        private const int PresetCount = 3;
        private static readonly List<FakePlayer> Players = new List<FakePlayer>();
        private static readonly string[] Stations = { "Jazz FM", "Classic Rock", "Smooth Jazz", "News Talk", "Chill Beats" };
        private static readonly string[] Albums = { "Blue Train", "Kind of Blue" };
        private static Socket discovery;

        public readonly string Name;
        public readonly int Port;
        /// <summary>Every path asked for, in order.</summary>
        public readonly List<string> Requests = new List<string>();

        private readonly object gate = new object();
        private readonly HttpListener listener = new HttpListener();
        private readonly TextWriter log;
        private TaskCompletionSource<bool> changed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly List<Song> queue = new List<Song>();
        private readonly List<string> slaves = new List<string>();
        private string master;
        /// <summary>
        /// Starts anywhere, as a restarted player's tag must not match the one a poll still holds.
        /// </summary>
        private int etag = Random.Shared.Next();
        private int queueId = 1;
        private string state = "pause";
        private int current;
        private Song stream;
        private double position;
        private DateTime since = DateTime.Now;
        private double decibels = -42;
        private bool mute;
        private int repeat = 2;
        private bool shuffle;
        private bool loved;

        public FakePlayer(string name, int port, TextWriter log)
        {
            Name = name;
            Port = port;
            this.log = log;
            // Every fake player starts with the same 25 made-up tracks, whereas a real player
            // starts with the queue it already holds; track 12, for instance, gets Artist 1 (1 +
            // 12 % 3), Album 2 (1 + 12 / 10) and a length of 192 seconds.
            for (int i = 1; i <= 25; i++)
            {
                queue.Add(new Song("Track " + i, "Artist " + (1 + i % 3), "Album " + (1 + i / 10), 180 + i));
            }
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            lock (Players)
            {
                Players.Add(this);
            }
            Task.Run(Serve);
        }

        public void Dispose()
        {
            lock (Players)
            {
                Players.Remove(this);
            }
            listener.Abort();
        }

        /// <summary>
        /// Answers each LSDP query on UDP 11430 with one announcement per fake player, broadcast on the
        /// adapter that the SDK stand-in's settings name.
        /// </summary>
        public static void AnswerDiscovery()
        {
            lock (Players)
            {
                if (discovery != null)
                {
                    return;
                }
                discovery = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                discovery.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                discovery.EnableBroadcast = true;
                discovery.Bind(new IPEndPoint(IPAddress.Any, 11430));
            }
            string[] address = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.ETHERNET_GET_IP_ADDRESS, 0).Split('.');
            string[] mask = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.ETHERNET_GET_SUBNET_MASK, 0).Split('.');
            IPEndPoint broadcast = new IPEndPoint(new IPAddress(Enumerable.Range(0, 4).Select(i => (byte)(byte.Parse(address[i]) | ~byte.Parse(mask[i]))).ToArray()), 11430);
            Task.Run(async delegate ()
            {
                byte[] buffer = new byte[1500];
                while (true)
                {
                    int length = await discovery.ReceiveAsync(buffer, SocketFlags.None);
                    // A query: header "LSDP", then a message of type 'Q'.
                    if (length > 7 && Encoding.ASCII.GetString(buffer, 1, 4) == "LSDP" && buffer[7] == 'Q')
                    {
                        List<FakePlayer> players;
                        lock (Players)
                        {
                            players = Players.ToList();
                        }
                        foreach (FakePlayer player in players)
                        {
                            discovery.SendTo(Announcement(player.Name, player.Port), broadcast);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Header, then an announcement: MAC, IPv4 address, class and four text records.
        /// </summary>
        public static byte[] Announcement(string name, int port)
        {
            List<byte> packet = new List<byte> { 6, (byte)'L', (byte)'S', (byte)'D', (byte)'P', 1, 0, (byte)'A' };
            // The MAC here is three fixed bytes, a zero and the two bytes of the port, so each
            // fake player in one process gets its own, whereas a real player announces its
            // hardware address; port 11000 (0x2AF8) gives 90:56:82:00:2A:F8.
            packet.AddRange(new byte[] { 6, 0x90, 0x56, 0x82, 0, (byte)(port >> 8), (byte)port });
            packet.AddRange(new byte[] { 4, 127, 0, 0, 1 });
            packet.AddRange(new byte[] { 1, 0, 1, 4 });
            // Model and firmware version are the same fixed strings for every fake player, whereas
            // a real player reports its own.
            foreach (string text in new[] { "name", name, "model", "N100", "version", "4.2.0", "port", port.ToString() })
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                packet.Add((byte)bytes.Length);
                packet.AddRange(bytes);
            }
            packet[6] = (byte)(packet.Count - 6);
            return packet.ToArray();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            System.Collections.Specialized.NameValueCollection query = context.Request.QueryString;
            lock (Requests)
            {
                Requests.Add(context.Request.Url.PathAndQuery);
            }
            if (log != null)
            {
                log.WriteLine("{0} <- {1}", Name, context.Request.Url.PathAndQuery);
            }
            await Task.Delay(path == "/Browse" && (query["key"] ?? "").StartsWith("Archive:") ? ArchiveTime : AnswerTime);
            XElement reply;
            if (path == "/Status")
            {
                Task wait;
                lock (gate)
                {
                    wait = query["etag"] == etag.ToString() ? changed.Task : Task.CompletedTask;
                }
                await Task.WhenAny(wait, Task.Delay(TimeSpan.FromSeconds(int.Parse(query["timeout"] ?? "0"))));
                lock (gate)
                {
                    reply = Status();
                }
            }
            else
            {
                lock (gate)
                {
                    reply = Command(path, query);
                }
            }
            try
            {
                context.Response.StatusCode = reply == null ? 404 : 200;
                context.Response.ContentType = "text/xml; charset=utf-8";
                byte[] body = Encoding.UTF8.GetBytes(reply == null ? "" : reply.ToString(SaveOptions.DisableFormatting));
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The caller went away.
            }
        }

        /// <summary>
        /// Carries out one command on the state; the reply, or null where the path is unknown.
        /// </summary>
        private XElement Command(string path, System.Collections.Specialized.NameValueCollection query)
        {
            switch (path)
            {
                case "/SyncStatus":
                    return SyncStatus();
                case "/Play":
                    if (query["seek"] != null)
                    {
                        position = int.Parse(query["seek"]);
                        since = DateTime.Now;
                    }
                    else if (query["id"] != null)
                    {
                        Select(int.Parse(query["id"]));
                    }
                    else if (query["input"] != null)
                    {
                        Tune(new Song(query["input"], "Input", "", 0));
                    }
                    Play();
                    break;
                case "/Pause":
                    position = Position();
                    state = state == "stop" ? state : "pause";
                    break;
                case "/Stop":
                    state = "stop";
                    position = 0;
                    break;
                case "/Back":
                    Select(Position() > 3 ? current : Math.Max(0, current - 1));
                    break;
                case "/Skip":
                case "/Ban":
                    Select(queue.Count == 0 ? 0 : (current + 1) % queue.Count);
                    break;
                case "/Love":
                    loved = !loved;
                    break;
                case "/Repeat":
                    repeat = int.Parse(query["state"]);
                    break;
                case "/Shuffle":
                    shuffle = query["state"] == "1";
                    break;
                case "/Volume":
                    return Volume(query);
                case "/Preset":
                    int id = int.Parse(query["id"]);
                    if (id < 1 || id > PresetCount)
                    {
                        return null;
                    }
                    Tune(new Song(Stations[id - 1], "Preset " + id, "", 0));
                    Play();
                    break;
                case "/Presets":
                    return new XElement("presets", Enumerable.Range(1, PresetCount).Select(i => new XElement("preset",
                        new XAttribute("id", i), new XAttribute("name", Stations[i - 1]), new XAttribute("image", "/images/preset" + i + ".png"))));
                case "/Playlist":
                    return Playlist(query);
                case "/Delete":
                    queue.RemoveAt(int.Parse(query["id"]));
                    current = Math.Min(current, Math.Max(0, queue.Count - 1));
                    queueId++;
                    break;
                case "/Clear":
                    queue.Clear();
                    current = 0;
                    stream = null;
                    state = "stop";
                    position = 0;
                    queueId++;
                    break;
                case "/Add":
                    Add(query["album"], query["title"], query["playnow"] == "1");
                    break;
                case "/Browse":
                    return Browse(query["key"] ?? "", query["q"]);
                case "/AddSlave":
                case "/RemoveSlave":
                    return Group(path == "/AddSlave", (query["slave"] ?? query["slaves"]).Split(','), (query["port"] ?? query["ports"]).Split(','));
                default:
                    return null;
            }
            Changed();
            return new XElement("state", state);
        }

        private void Changed()
        {
            etag++;
            changed.SetResult(true);
            changed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private Song NowPlaying()
        {
            return stream ?? (current < queue.Count ? queue[current] : null);
        }

        private double Position()
        {
            Song song = NowPlaying();
            double seconds = state == "play" ? position + (DateTime.Now - since).TotalSeconds : position;
            return song == null || song.Length == 0 ? 0 : Math.Min(seconds, song.Length);
        }

        private void Play()
        {
            if (NowPlaying() != null)
            {
                position = Position();
                since = DateTime.Now;
                state = stream != null ? "stream" : "play";
            }
        }

        private void Select(int index)
        {
            current = index;
            stream = null;
            state = state == "stream" ? "play" : state;
            position = 0;
            since = DateTime.Now;
            loved = false;
        }

        private void Tune(Song song)
        {
            stream = song;
            position = 0;
            loved = false;
        }

        private XElement Status()
        {
            Song song = NowPlaying();
            XElement status = new XElement("status", new XAttribute("etag", etag),
                new XElement("state", state),
                new XElement("volume", Level()),
                new XElement("db", decibels),
                new XElement("mute", mute ? 1 : 0),
                new XElement("repeat", repeat),
                new XElement("shuffle", shuffle ? 1 : 0),
                new XElement("secs", (int)Position()),
                new XElement("totlen", song == null ? 0 : song.Length),
                new XElement("title1", song == null ? "" : song.Title),
                new XElement("title2", song == null ? "" : song.Artist),
                new XElement("title3", song == null ? "" : song.Album),
                new XElement("image", song == null ? "" : "/Artwork?title=" + Uri.EscapeDataString(song.Title)),
                new XElement("canSeek", stream == null ? 1 : 0),
                new XElement("pid", queueId),
                new XElement("prid", 1),
                new XElement("sid", 1),
                new XElement("actions",
                    new XElement("action", new XAttribute("name", "love"), new XAttribute("url", "/Love"), new XAttribute("state", loved ? 1 : 0)),
                    new XElement("action", new XAttribute("name", "ban"), new XAttribute("url", "/Ban"))));
            if (stream != null)
            {
                status.Add(new XElement("streamUrl", "Fake:" + stream.Title));
            }
            return status;
        }

        /// <summary>
        /// Volume level 0-100 on a scale of 0.6 dB a step, from -60 dB.
        /// </summary>
        private int Level()
        {
            return (int)Math.Round((decibels + 60) / 0.6);
        }

        private XElement Volume(System.Collections.Specialized.NameValueCollection query)
        {
            if (query["level"] != null)
            {
                decibels = Math.Clamp(int.Parse(query["level"]), 0, 100) * 0.6 - 60;
            }
            if (query["db"] != null)
            {
                decibels = Math.Clamp(decibels + int.Parse(query["db"]), -60, 0);
            }
            if (query["mute"] != null)
            {
                mute = query["mute"] == "1";
            }
            if (query["tell_slaves"] == "1")
            {
                foreach (FakePlayer slave in Members())
                {
                    lock (slave.gate)
                    {
                        slave.decibels = decibels;
                        slave.mute = mute;
                        slave.Changed();
                    }
                }
            }
            Changed();
            return new XElement("volume", new XAttribute("db", decibels), new XAttribute("mute", mute ? 1 : 0), Level());
        }

        private XElement Playlist(System.Collections.Specialized.NameValueCollection query)
        {
            XElement playlist = new XElement("playlist", new XAttribute("id", queueId));
            if (query["length"] != null)
            {
                playlist.Add(new XElement("length", queue.Count));
                return playlist;
            }
            int start = int.Parse(query["start"] ?? "0");
            int end = Math.Min(int.Parse(query["end"] ?? (queue.Count - 1).ToString()), queue.Count - 1);
            for (int i = start; i <= end; i++)
            {
                playlist.Add(new XElement("song", new XAttribute("id", i), new XAttribute("songid", 1000 + i),
                    new XElement("title", queue[i].Title), new XElement("art", queue[i].Artist),
                    new XElement("alb", queue[i].Album), new XElement("fn", "Fake:" + queue[i].Title)));
            }
            return playlist;
        }

        /// <summary>
        /// Adds one song, or a whole album, to the end of the queue, and plays it at once if asked.
        /// </summary>
        private void Add(string album, string title, bool playNow)
        {
            int first = queue.Count;
            foreach (string song in title != null ? new[] { title } : AlbumSongs(album))
            {
                queue.Add(new Song(song, album == null ? "Radio" : "Artist 1", album ?? "", album == null ? 0 : 200));
            }
            queueId++;
            if (playNow)
            {
                Select(first);
                Play();
            }
        }

        private static string[] AlbumSongs(string album)
        {
            return Enumerable.Range(1, 4).Select(i => album + " " + i).ToArray();
        }

        /// <summary>
        /// The browse tree: services at the root, stations paged and searchable with a context menu
        /// each, albums that play as a whole, and a slow archive; an unknown key, such as the
        /// Podcasts service's, gets an error document.
        /// </summary>
        private XElement Browse(string key, string search)
        {
            string folder = key;
            int page = 0;
            int slash = key.LastIndexOf('/');
            if (slash > 0 && int.TryParse(key.Substring(slash + 1), out page))
            {
                folder = key.Substring(0, slash);
            }
            XElement browse = new XElement("browse");
            List<XElement> items;
            if (folder == "")
            {
                // The root is a fixed, made-up set of services and keys, whereas a real player
                // lists the services set up on it.
                items = new List<XElement>
                {
                    Item("Radio", "browseKey", "Radio:", "image", "/images/radio.png"),
                    Item("Library", "browseKey", "Library:", "image", "/images/library.png"),
                    Item("Podcasts", "browseKey", "Podcasts:", "image", "/images/podcasts.png"),
                    Item("Bluetooth", "playURL", "/Play?input=Bluetooth", "image", "/images/bluetooth.png"),
                    Item("Archive", "browseKey", "Archive:", "image", "/images/archive.png")
                };
            }
            else if (folder == "Archive:")
            {
                items = Enumerable.Range(1, 7).Select(i => Item("Reel " + i)).ToList();
            }
            else if (folder == "Radio:" || folder == "Radio:search")
            {
                browse.Add(new XAttribute("searchKey", "Radio:search"));
                items = Stations.Where(station => search == null || station.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(station => Item(station, "playURL", "/Add?playnow=1&title=" + Uri.EscapeDataString(station), "contextMenuKey", "Radio:menu:" + station, "image", "/images/radio.png"))
                    .ToList();
            }
            else if (folder.StartsWith("Radio:menu:"))
            {
                string station = Uri.EscapeDataString(folder.Substring("Radio:menu:".Length));
                items = new List<XElement>
                {
                    Item("Play now", "actionURL", "/Add?playnow=1&title=" + station),
                    Item("Add to queue", "actionURL", "/Add?playnow=0&title=" + station)
                };
            }
            else if (folder == "Library:")
            {
                items = Albums.Select(album => Item(album, "browseKey", "Library:" + album)).ToList();
            }
            else if (folder.StartsWith("Library:") && Albums.Contains(folder.Substring("Library:".Length)))
            {
                string album = Uri.EscapeDataString(folder.Substring("Library:".Length));
                browse.Add(new XAttribute("playURL", "/Add?playnow=1&album=" + album));
                items = AlbumSongs(folder.Substring("Library:".Length))
                    .Select(song => Item(song, "playURL", "/Add?playnow=1&album=" + album + "&title=" + Uri.EscapeDataString(song)))
                    .ToList();
            }
            else
            {
                return new XElement("error", new XElement("message", "Unknown browse key"), new XElement("detail", key));
            }
            // The root is one page, as the services list reads no further pages.
            int size = folder == "" ? items.Count : PageSize;
            browse.Add(items.Skip(page * size).Take(size));
            if (items.Count > (page + 1) * size)
            {
                browse.Add(new XAttribute("nextKey", folder + "/" + (page + 1)));
            }
            return browse;
        }

        private static XElement Item(string text, params string[] attributes)
        {
            XElement item = new XElement("item", new XAttribute("text", text));
            for (int i = 0; i < attributes.Length; i += 2)
            {
                item.Add(new XAttribute(attributes[i], attributes[i + 1]));
            }
            return item;
        }

        private XElement SyncStatus()
        {
            // Icon, model, model name and brand are fixed for every fake player, whereas a real
            // player reports its own.
            XElement sync = new XElement("SyncStatus", new XAttribute("name", Name), new XAttribute("icon", "/images/players/N100_nt.png"),
                new XAttribute("model", "N100"), new XAttribute("modelName", "NODE"), new XAttribute("brand", "Bluesound"),
                new XAttribute("group", slaves.Count == 0 ? "" : string.Join("+", new[] { Name }.Concat(Members().Select(slave => slave.Name)))));
            if (master != null)
            {
                sync.Add(new XElement("master", new XAttribute("port", master.Split(':')[1]), master.Split(':')[0]));
            }
            foreach (string slave in slaves)
            {
                sync.Add(new XElement("slave", new XAttribute("id", slave.Split(':')[0]), new XAttribute("port", slave.Split(':')[1])));
            }
            return sync;
        }

        /// <summary>
        /// Adds members to this player's group or removes them, and tells the members in this process
        /// who leads them.
        /// </summary>
        private XElement Group(bool add, string[] addresses, string[] ports)
        {
            XElement reply = new XElement(add ? "addSlave" : "removeSlave");
            for (int i = 0; i < addresses.Length; i++)
            {
                string member = addresses[i] + ":" + ports[i];
                slaves.Remove(member);
                if (add)
                {
                    slaves.Add(member);
                }
                reply.Add(new XElement("slave", new XAttribute("id", addresses[i]), new XAttribute("port", ports[i])));
                FakePlayer player;
                lock (Players)
                {
                    // A member is looked up among this process's fake players by port alone, and
                    // the address it came with is not compared; a real player reaches each member
                    // at the address it was given.
                    player = Players.FirstOrDefault(p => p.Port.ToString() == ports[i]);
                }
                if (player != null)
                {
                    lock (player.gate)
                    {
                        player.master = add ? "127.0.0.1:" + Port : null;
                        player.Changed();
                    }
                }
            }
            Changed();
            return reply;
        }

        private List<FakePlayer> Members()
        {
            lock (Players)
            {
                return Players.Where(player => slaves.Contains("127.0.0.1:" + player.Port)).ToList();
            }
        }

        private sealed class Song
        {
            public readonly string Title;
            public readonly string Artist;
            public readonly string Album;
            public readonly int Length;

            public Song(string title, string artist, string album, int length)
            {
                Title = title;
                Artist = artist;
                Album = album;
                Length = length;
            }
        }
    }
}
