/*
 * Holds the player's menu pages and the three caches they read: play queue, presets and streaming
 * services. Each page is a MenuBase subclass that answers row count, titles and images from a list
 * on the client, and either pushes further pages or sends player commands when a row is invoked.
 * Each list clears its rows under its CCriticalSection, asks the player for XML, fills itself in
 * the reply callback, and then reports the new count to the player. The play queue loads at most
 * 20 rows per request as the panel asks for rows it lacks. Presets are fetched again when
 * PresetsMenu finds them older than ten minutes.
 */
namespace solriRo
{
    using System;
    using System.Collections.Generic;
    using Crestron.SimplSharp;
    using Crestron.SimplSharp.CrestronXmlLinq;
    using Crestron.SimplSharp.Net.Http;

    using Zenvatix.SimplSharp.BluOS;
    using Zenvatix.SimplSharp.BluOS.MediaPlayer;
    internal class PlayQueueMenu : MenuBase
    {
        private static readonly string[] specials = { "Advanced", "BackToTop" };

        public PlayQueueMenu(BluOSClient client, BluOSMediaPlayerMenu agent) : base(client, agent)
        {
            // A queue length of zero, whether not yet read or truly empty, shows the busy
            // indicator.
            if (client.playQueue.GetLength() == 0)
            {
                agent.RaiseBusyEvent(true, 2);
            }
        }

        public override string GetTitle()
        {
            return Translations.Lookup(client.translationLanguage, PlayerMessage.PlayQueue);
        }

        public override string GetSubtitle()
        {
            return string.Empty;
        }

        public override string[] GetListSpecials()
        {
            return specials;
        }

        public override int GetItemCount()
        {
            // The count comes from the length reply, not from loaded rows, so rows past those
            // loaded show loading text until they are fetched.
            return client.playQueue.GetLength();
        }

        public override string GetItemTitle(int index)
        {
            return client.playQueue.GetItemTitle(index);
        }

        public override string GetItemSubtitle(int index)
        {
            return client.playQueue.GetItemSubtitle(index);
        }

        public override string GetItemImage(int index)
        {
            return client.playQueue.GetItemImage(index);
        }

        public override void InvokeItem(int index)
        {
            client.playQueue.PlayItem(index);
        }

        /// <summary>
        /// Holding a queue row does nothing.
        /// </summary>
        public override void HoldItem(int index)
        {
        }
    }

    internal class PlayFunctionsMenu : OptionMenuBase
    {
        public PlayFunctionsMenu(BluOSClient client, BluOSMediaPlayerMenu agent) : base(client, agent)
        {
            // label, status and indices line up by position. The single entry carries value 1, the
            // case that InvokeItem acts on.
            label = new[] { Translations.Lookup(client.translationLanguage, PlayerMessage.PlayClear) };
            status = new[] { Translations.Lookup(client.translationLanguage, PlayerMessage.PlayClearDescription) };
            indices = new[] { 1 };
        }

        #region Virtuals

        public override string GetTitle()
        {
            return Translations.Lookup(client.translationLanguage, PlayerMessage.PlayQueue);
        }

        public override string GetSubtitle()
        {
            return Translations.Lookup(client.translationLanguage, PlayerMessage.PlayFunctions);
        }
        #endregion

        public override void InvokeItem(int index)
        {
            int value = GetItemValue(index);

            switch (value)
            {
                case 1:
                    // Nothing is cleared here. The panel shows a ConfirmClearPlayQueue message
                    // with cancel and confirm buttons, and the clearing depends on how that
                    // message is answered.
                    menu.RaiseStatusMsgEvent(
                        BluOSMediaPlayerMenu.MessageType.ConfirmClearPlayQueue,
                        Translations.Lookup(client.translationLanguage, PlayerMessage.PlayClearWarning),
                        5,
                        "confirmation",
                        String.Empty,
                        true,
                        new[]
                        {
                          Translations.Lookup(client.translationLanguage, PlayerMessage.PlayClearCancel),
                          Translations.Lookup(client.translationLanguage, PlayerMessage.PlayClearConfirm),
                        },
                        false);
                    break;
            }
        }
    }

    internal class PresetsMenu : MenuBase
    {
        private static readonly string[] specials = { "QuickList", "BackToTop" };

        public PresetsMenu(BluOSClient client, BluOSMediaPlayerMenu agent) : base(client, agent)
        {
            // On first use lastRefresh is the default DateTime, so the cache counts as expired and
            // the first PresetsMenu always fetches.
            if (client.presets.IsCacheExpired())
            {
                client.presets.Refresh();
            }
        }

        #region Virtuals

        public override string GetTitle()
        {
            return Translations.Lookup(client.translationLanguage, PlayerMessage.Presets);
        }

        public override string GetSubtitle()
        {
            return string.Empty;
        }

        public override string[] GetListSpecials()
        {
            return specials;
        }

        public override bool HasImages()
        {
            return true;
        }

        public override int GetItemCount()
        {
            // The count includes the placeholder row added when there are no presets or the fetch
            // failed.
            return client.presets.CountPresets();
        }

        public override string GetItemTitle(int index)
        {
            return client.presets.GetPresetLabel(index);
        }

        public override string GetItemImage(int index)
        {
            return client.presets.GetPresetImage(index);
        }

        public override void InvokeItem(int index)
        {
            client.presets.PlayPreset(index);
        }
        #endregion
    }

    internal class SettingsMenu : OptionMenuBase
    {
        public SettingsMenu(BluOSClient client, BluOSMediaPlayerMenu agent) : base(client, agent)
        {
            label = new[] { "Alarms", "Sleep" };
            status = new[] { "Configure alarms", "Enable/disable sleep mode" };
            indices = new[] { 1, 2 };
        }

        public override string GetTitle()
        {
            return "Settings";
        }

        public override string GetSubtitle()
        {
            return string.Empty;
        }

        public override void InvokeItem(int index)
        {
            GetItemValue(index);
            client.LogMessage(LogLevel.Error, "The main menu isn't implemented yet");
        }
    }

    /// <summary>
    /// Root page: row 0 is always Presets and rows 1..n map to services 0..n-1, hence the +1 count
    /// and the index - 1 offsets.
    /// </summary>
    internal class HomeMenu : MenuBase
    {
        private static readonly string[] specials = { "QuickList", "BackToTop" };

        public HomeMenu(BluOSClient client, BluOSMediaPlayerMenu agent) : base(client, agent)
        {
            // Shows busy until the service list has at least one entry.
            if (client.browse.CountServices() == 0)
            {
                agent.RaiseBusyEvent(true, 1);
            }
        }

        #region Virtuals

        public override string GetTitle()
        {
            return Translations.Lookup(client.translationLanguage, PlayerMessage.HomeMenu);
        }

        public override string GetSubtitle()
        {
            return string.Empty;
        }

        public override string[] GetListSpecials()
        {
            return specials;
        }

        public override bool HasImages()
        {
            return true;
        }

        public override int GetItemCount()
        {
            return client.browse.CountServices() + 1;
        }

        public override string GetItemTitle(int index)
        {
            return index == 0 ? Translations.Lookup(client.translationLanguage, PlayerMessage.Presets) : client.browse.GetServiceName(index - 1);
        }

        public override string GetItemImage(int index)
        {
            // The Presets row has no service entry, so its image is a fixed path on the player.
            return index == 0 ? client.FormUrl(@"/images/ci_mypresets.png") : client.browse.GetServiceImage(index - 1);
        }

        public override void InvokeItem(int index)
        {
            // Row 0 opens presets. A service row browses if it has a browse key, otherwise plays
            // if it has a play URL, otherwise it is only logged.
            if (0 == index)
            {
                menu.PushMenu(new PresetsMenu(client, menu));
            }
            else if (client.browse.HasBrowseKey(index - 1))
            {
                menu.PushMenu(new BrowseListMenu(client, menu, client.browse.GetServiceName(index - 1), client.browse.GetBrowseKey(index - 1), null));
            }
            else if (client.browse.HasPlayUrl(index - 1))
            {
                client.browse.PlayService(index - 1);
            }
            else
            {
                client.LogMessage(LogLevel.Warning, "Unable to action service item {0}", client.browse.GetServiceName(index - 1));
            }
        }
        #endregion
    }

    /// <summary>
    /// Caches play queue rows on demand. The length comes from one request and the rows from later
    /// range requests, each starting at the first missing row, so items[i] stays queue row i as
    /// long as rows are only appended.
    /// </summary>
    internal class PlayQueueList
    {
        /// <summary>
        /// Guards changes to items and the check-and-set of loading that starts a range fetch.
        /// </summary>
        private readonly CCriticalSection listLock = new CCriticalSection();
        private readonly BluOsPlayer player;
        private List<QueueItem> items = new List<QueueItem>();
        /// <summary>
        /// Queue length from the latest length reply; it can exceed the number of rows loaded.
        /// </summary>
        private int length;
        /// <summary>
        /// Highest row index wanted by the panel; reset to -1 whenever a new length arrives.
        /// </summary>
        private int requestedIndex;
        /// <summary>
        /// True while a range request is outstanding, so only one range fetch runs at a time.
        /// </summary>
        private bool loading;

        public PlayQueueList(BluOsPlayer player)
        {
            this.player = player;
        }

        private int nItems()
        {
            return this.items.Count;
        }

        /// <summary>Clear the current list and grab a new one</summary>
        public void Reload()
        {
            try
            {
                listLock.Enter();
                // Only the rows are cleared; length keeps its old value until OnPlaylistLength
                // replaces it.
                this.items.Clear();
            }
            finally
            {
                listLock.Leave();
            }
            player.GetPlaylist(this.OnPlaylistLength);
        }

        /// <summary>Handle the length of the play queue</summary>
        private void OnPlaylistLength(HttpClientResponse response)
        {
            requestedIndex = -1;
            length = XmlHelper.ReadIntElement(BluOsPlayer.ReadContentUtf8(response), @"playlist/length");
            player.NotifyQueueUpdated(length);
        }

        public int GetLength()
        {
            return length;
        }

        public string GetItemTitle(int index)
        {
            // For example, with 20 rows loaded, asking for row 25 returns the loading text and
            // starts a fetch from row 20.
            if (index < nItems())
            {
                return this.items[index].GetTitle();
            }

            RequestItems(index);
            return Translations.Lookup(player.GetLanguage(), PlayerMessage.Loading);
        }

        public string GetItemSubtitle(int index)
        {
            if (index < nItems())
            {
                return this.items[index].GetArtistAlbum();
            }

            RequestItems(index);
            return string.Empty;
        }

        public string GetItemImage(int index)
        {
            if (index < nItems())
            {
                return this.items[index].GetArtwork();
            }

            RequestItems(index);
            return string.Empty;
        }

        /// <summary>
        /// Records the highest row wanted, up to the last row, and starts one range fetch at a time;
        /// a call during a load only raises the target, and OnItemsReceived carries on until it is
        /// reached.
        /// </summary>
        private void RequestItems(int index)
        {
            try
            {
                // Under the lock, so two callers cannot both see no load and start the same range.
                listLock.Enter();
                // Example: with length 50, a request for row 70 is capped at 49, and the Max keeps
                // any higher target already set.
                requestedIndex = Math.Max(requestedIndex, Math.Min(index, length - 1));
                if (loading)
                {
                    return;
                }

                loading = true;
            }
            finally
            {
                listLock.Leave();
            }
            // The range starts at the first missing row and spans at most 20 rows; with 20 loaded
            // and length 50 it asks for rows 20 to 39.
            player.GetPlaylistRange(nItems(), Math.Min(20, length - nItems()), OnItemsReceived);
        }

        private void OnItemsReceived(HttpClientResponse response)
        {
            // Taken before parsing so that the newly added rows can be reported as a range
            // afterwards.
            var previousCount = this.nItems();

            try
            {
                XDocument document = XDocument.Parse(BluOsPlayer.ReadContentUtf8(response));

                XElement playlist = document.Element(@"playlist");
                IEnumerable<XElement> songs = playlist.Elements(@"song");
                if (songs != null)
                {
                    try
                    {
                        listLock.Enter();

                        foreach (XElement song in songs)
                        {
                            XAttribute id = song.Attribute(@"id");
                            XAttribute songId = song.Attribute(@"songid");

                            XElement title = song.Element(@"title");
                            XElement artist = song.Element(@"art");
                            XElement album = song.Element(@"alb");
                            XElement fileName = song.Element(@"fn");

                            var item = new QueueItem();
                            // Missing parts get defaults: id 0, song id "0", "No Title", and "No
                            // Artist - No Album" style text.
                            item.SetId(id != null ? int.Parse(id.Value) : 0);
                            item.SetSongId(songId != null ? songId.Value : @"0");
                            item.SetTitle(title != null ? title.Value : "No Title");
                            item.SetArtistAlbum(string.Format(@"{0} - {1}", artist != null ? artist.Value : @"No Artist", album != null ? album.Value : @"No Album"));
                            item.SetFileName(fileName != null ? fileName.Value : string.Empty);
                            this.items.Add(item);
                        }

                        // A placeholder row with translated no-items text is added only when the
                        // whole list is still empty after appending. Its id is 0.
                        if (items.Count == 0)
                        {
                            var empty = new QueueItem();
                            empty.SetTitle(Translations.Lookup(player.GetLanguage(), PlayerMessage.PlayNoItems));
                            items.Add(empty);
                        }

                        // Cleared with the rows in place, so a request waiting for the lock asks
                        // for the rows after them.
                        loading = false;
                    }
                    finally
                    {
                        listLock.Leave();
                    }

                    // If rows past what arrived are still wanted, the next range is fetched at
                    // once; a range that brought no rows ends the chain.
                    if (nItems() > previousCount && requestedIndex >= nItems())
                    {
                        RequestItems(requestedIndex);
                    }

                    if (nItems() > previousCount)
                    {
                        // Reports only the new rows; for example, 20 rows before and 40 after
                        // gives RefreshQueueItems(20, 39).
                        player.RefreshQueueItems(previousCount, nItems() - 1);
                    }
                }
                else
                {
                    loading = false;
                    player.Log(LogLevel.Error, "Failed to extract play queue info");
                }
            }
            catch (Exception e)
            {
                // A reply that fails to parse ends the load too, so later rows can still be fetched.
                loading = false;
                player.Log(LogLevel.Error, "Play Queue Error : {0}", e.Message);
            }
        }

        /// <summary>Handle clicking on play</summary>
        public void PlayItem(int index)
        {
            // Rows not yet loaded are ignored.
            if (index < nItems())
            {
                player.PlayQueueItem(this.items[index].GetId());
            }
        }

        /// <summary>Handle clicking on trash (remove from playqueue)</summary>
        public void RemoveItem(int index)
        {
            if (index >= nItems())
            {
                return;
            }

            // The delete command goes to the player before the local row is removed, so later rows
            // shift down by one. The length is not changed here.
            player.DeleteQueueItem(this.items[index].GetId());

            try
            {
                listLock.Enter();
                this.items.RemoveAt(index);
            }
            finally
            {
                listLock.Leave();
            }
        }

        /// <summary>Clear the current playqueue on the device</summary>
        public void ClearQueue()
        {
            // The local rows are not touched here; they go when Reload runs.
            player.ClearQueue();
        }

        private sealed class QueueItem
        {
            private int id;
            private string songId;

            private string title;
            private string artistAlbum;
            private string artwork;

            private string fileName;

            public int GetId()
            {
                return id;
            }

            public void SetId(int value)
            {
                id = value;
            }

            public string GetSongId()
            {
                return songId;
            }

            public void SetSongId(string value)
            {
                songId = value;
            }

            public string GetTitle()
            {
                return title;
            }

            public void SetTitle(string value)
            {
                title = value;
            }

            public string GetArtistAlbum()
            {
                return artistAlbum;
            }

            public void SetArtistAlbum(string value)
            {
                artistAlbum = value;
            }

            public string GetArtwork()
            {
                return artwork;
            }

            public void SetArtwork(string value)
            {
                artwork = value;
            }

            public string GetFileName()
            {
                return fileName;
            }

            public void SetFileName(string value)
            {
                fileName = value;
            }
        }
    }

    //
    // This class is for caching preset information
    //
    internal class PresetList
    {
        /// <summary>
        /// Minutes a fetched preset list counts as fresh; shared by all instances.
        /// </summary>
        private static int cacheMinutes = 10;
        private readonly CCriticalSection listLock = new CCriticalSection();
        private readonly BluOsPlayer player;
        private List<Preset> presets = new List<Preset>();
        private DateTime lastRefresh;

        public PresetList(BluOsPlayer player)
        {
            this.player = player;
        }

        public bool IsCacheExpired()
        {
            return this.lastRefresh.AddMinutes(cacheMinutes) < DateTime.Now;
        }

        public void Refresh()
        {
            try
            {
                listLock.Enter();
                // Cleared before the request, so CountPresets is 0 until the reply is handled.
                this.presets.Clear();
            }
            finally
            {
                listLock.Leave();
            }
            player.GetPresets(this.OnPresets);
        }

        //
        // This will handle the presets page
        // containing the currently configured presets
        //
        private void OnPresets(HttpClientResponse response)
        {
            try
            {
                //
                // Get the preset items and populate the preset list
                //
                XDocument document = XDocument.Parse(BluOsPlayer.ReadContentUtf8(response));
                XElement root = document.Element(@"presets");
                IEnumerable<XElement> elements = root.Elements(@"preset");
                if (elements != null)
                {
                    try
                    {
                        listLock.Enter();

                        foreach (XElement element in elements)
                        {
                            XAttribute image = element.Attribute(@"image");

                            var preset = new Preset();
                            // The id and name attributes are read without a null check, so a
                            // missing one throws and ends up in the catch below.
                            preset.SetId(int.Parse(element.Attribute(@"id").Value));
                            preset.SetName(element.Attribute(@"name").Value);
                            preset.SetImageUrl(image != null ? image.Value : string.Empty);
                            this.presets.Add(preset);
                        }

                        // The placeholder has id 0, which PlayPreset ignores, so choosing it does
                        // nothing.
                        if (this.presets.Count == 0)
                        {
                            var empty = new Preset();
                            empty.SetId(0);
                            empty.SetName(Translations.Lookup(this.player.GetLanguage(), PlayerMessage.PresetsNoItems));
                            empty.SetImageUrl(string.Empty);
                            this.presets.Add(empty);
                        }

                        // Set only after a successful parse, so a failed reply leaves the cache
                        // expired and the next PresetsMenu fetches again.
                        this.lastRefresh = DateTime.Now;
                    }
                    finally
                    {
                        listLock.Leave();
                    }

                    this.player.NotifyPresetsUpdated(this.presets.Count);
                }
                else
                {
                    this.player.Log(LogLevel.Error, "Failed to extract preset info");
                }
            }
            catch (Exception e)
            {
                this.player.Log(LogLevel.Error, "Presets Error :" + e.Message);
            }

            // Runs after success or failure. If nothing was added, for example because the reply
            // did not parse, a translated error row keeps the page from being empty. Rows added
            // before a mid-list failure stay, and no error row is added.
            if (this.presets.Count == 0)
            {
                var error = new Preset();
                error.SetId(0);
                error.SetName(Translations.Lookup(this.player.GetLanguage(), PlayerMessage.PresetsError));
                error.SetImageUrl(string.Empty);
                try
                {
                    listLock.Enter();
                    this.presets.Add(error);
                }
                finally
                {
                    listLock.Leave();
                }
                this.player.NotifyPresetsUpdated(this.presets.Count);
            }
        }

        public int CountPresets()
        {
            return this.presets.Count;
        }

        public bool ContainsPreset(int index)
        {
            return presets.Find(preset => preset.GetId() == index) != null;
        }

        public string GetPresetLabel(int index)
        {
            // Labels read "id: name", e.g. id 3 named Jazz gives "3: Jazz"; an index past the end
            // gives a marker text instead of throwing.
            return index < CountPresets() ? string.Concat(this.presets[index].GetId(), @": ", this.presets[index].GetName()) : @"Index out of range!";
        }

        public string GetPresetImage(int index)
        {
            string url;

            if (index >= CountPresets())
            {
                return string.Empty;
            }

            try
            {
                listLock.Enter();
                // The stored image path is turned into a full URL using the player's address and
                // port.
                url = BluOsPlayer.BuildUrl(this.player.GetAddress().ToString(), this.player.GetPort(), this.presets[index].GetImageUrl());
            }
            finally
            {
                listLock.Leave();
            }

            return url;
        }

        public void PlayPreset(int index)
        {
            if (CountPresets() <= index)
            {
                return;
            }

            // Only positive ids are sent, so placeholder and error rows with id 0 do nothing.
            if (this.presets[index].GetId() > 0)
            {
                player.PlayPreset(this.presets[index].GetId());
            }
        }

        private sealed class Preset
        {
            private int id;
            private string name;
            private string imageUrl;

            public int GetId()
            {
                return id;
            }

            public void SetId(int value)
            {
                id = value;
            }

            public string GetName()
            {
                return name;
            }

            public void SetName(string value)
            {
                name = value;
            }

            public string GetImageUrl()
            {
                return this.imageUrl;
            }

            public void SetImageUrl(string value)
            {
                this.imageUrl = value;
            }
        }
    }

    //
    // This class is for caching streaming service information
    //
    internal class ServiceList
    {
        /// <summary>
        /// Minutes a fetched service list counts as fresh; shared by all instances.
        /// </summary>
        private static int cacheMinutes = 10;
        private readonly CCriticalSection listLock = new CCriticalSection();
        private readonly BluOsPlayer player;
        private List<ServiceItem> services = new List<ServiceItem>();
        private DateTime lastRefresh;
        /// <summary>
        /// True from a Refresh until its reply arrives or Abort is called.
        /// </summary>
        private bool busy;

        public ServiceList(BluOsPlayer player)
        {
            this.player = player;
        }

        public bool IsBusy()
        {
            return busy;
        }

        /// <summary>
        /// Stops waiting for the pending reply: it still fills the list, but no longer tells the
        /// panel that the services changed.
        /// </summary>
        public void Abort()
        {
            busy = false;
        }

        public bool IsCacheExpired()
        {
            return this.lastRefresh.AddMinutes(cacheMinutes) < DateTime.Now;
        }

        public void Refresh()
        {
            try
            {
                listLock.Enter();
                this.services.Clear();
            }
            finally
            {
                listLock.Leave();
            }
            // Set after the list is cleared and before the request goes out, so the reply always
            // finds it set unless Abort ran.
            busy = true;
            player.GetBrowseRoot(this.OnServices);
        }

        //
        // This will handle the streaming service page
        // containing current configured services
        //
        private void OnServices(HttpClientResponse response)
        {
            // Read and cleared before parsing, so a reply that fails to parse still ends the busy
            // state.
            bool notify = busy;
            busy = false;
            try
            {
                //
                // Get the browse items and populate the service list
                //
                XDocument document = XDocument.Parse(BluOsPlayer.ReadContentUtf8(response));
                XElement root = document.Element(@"browse");
                IEnumerable<XElement> elements = root.Elements(@"item");
                if (elements != null)
                {
                    try
                    {
                        listLock.Enter();

                        foreach (XElement element in elements)
                        {
                            XAttribute image = element.Attribute(@"image");
                            XAttribute playUrl = element.Attribute(@"playURL");
                            XAttribute browseKey = element.Attribute(@"browseKey");

                            var service = new ServiceItem();
                            // The text attribute is required; a missing one throws into the catch
                            // below, which can leave a partial list and an unchanged lastRefresh.
                            service.SetName(element.Attribute(@"text").Value);
                            service.SetBrowseKey(browseKey != null ? browseKey.Value : string.Empty);
                            service.SetPlayUrl(playUrl != null ? playUrl.Value : string.Empty);
                            service.SetImage(image != null ? image.Value : string.Empty);
                            this.services.Add(service);
                        }

                        // The placeholder has neither a browse key nor a play URL, so HomeMenu
                        // only logs a warning when it is invoked.
                        if (this.services.Count == 0)
                        {
                            var empty = new ServiceItem();
                            empty.SetName(Translations.Lookup(player.GetLanguage(), PlayerMessage.ServicesNoItems));
                            empty.SetBrowseKey(string.Empty);
                            empty.SetPlayUrl(string.Empty);
                            empty.SetImage(string.Empty);
                            this.services.Add(empty);
                        }

                        this.lastRefresh = DateTime.Now;
                    }
                    finally
                    {
                        listLock.Leave();
                    }

                    if (notify)
                    {
                        player.NotifyBrowseableServicesUpdated(this.services.Count);
                    }
                }
                else
                {
                    player.Log(LogLevel.Error, "Failed to extract services info");
                }
            }
            catch (Exception e)
            {
                player.Log(LogLevel.Error, "Service Error : " + e.Message);
            }
        }

        public int CountServices()
        {
            return this.services.Count;
        }

        public string GetServiceName(int index)
        {
            return index < CountServices() ? this.services[index].GetName() : "Index out of range!";
        }

        public string GetServiceImage(int index)
        {
            // The stored image path becomes a full URL built from the player's address and port.
            return index < CountServices() ? BluOsPlayer.BuildUrl(player.GetAddress().ToString(), player.GetPort(), this.services[index].GetImage()) : string.Empty;
        }

        public string GetBrowseKey(int index)
        {
            return index < CountServices() ? this.services[index].GetBrowseKey() : string.Empty;
        }

        public bool HasBrowseKey(int index)
        {
            return index < CountServices() && !string.IsNullOrEmpty(this.services[index].GetBrowseKey());
        }

        public bool HasPlayUrl(int index)
        {
            return index < CountServices() && !string.IsNullOrEmpty(this.services[index].GetPlayUrl());
        }

        public void PlayService(int index)
        {
            if (index >= CountServices())
            {
                return;
            }

            // The service's play URL is sent to the player unchanged, as a raw command.
            player.SendRawCommand(this.services[index].GetPlayUrl());
        }

        private sealed class ServiceItem
        {
            private string name;
            private string browseKey;

            private string image;
            private string playUrl;

            public string GetName()
            {
                return name;
            }

            public void SetName(string value)
            {
                name = value;
            }

            public string GetBrowseKey()
            {
                return browseKey;
            }

            public void SetBrowseKey(string value)
            {
                browseKey = value;
            }

            public string GetImage()
            {
                return image;
            }

            public void SetImage(string value)
            {
                image = value;
            }

            public string GetPlayUrl()
            {
                return playUrl;
            }

            public void SetPlayUrl(string value)
            {
                playUrl = value;
            }
        }
    }
}
