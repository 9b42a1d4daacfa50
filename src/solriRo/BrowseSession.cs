/*
 * Runs one browse request against a BluOS player through BluOSClient and collects the returned
 * entries into a locked list that callers read by index. The constructor starts a timeout timer,
 * fires onRequest and sends the request. Each reply goes to OnResponse, which parses it, appends
 * items, requests the next page while the reply carries a nextKey, and otherwise calls Finish.
 * Finish can be reached from the last reply or from the timer, and whichever gets there first
 * stops the timer and invokes onComplete. Translated placeholder rows fill an empty list on
 * timeout, an empty result or an error, so most paths leave at least one row to show.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronXmlLinq;
using Crestron.SimplSharp.Net.Http;
using Zenvatix.SimplSharp.BluOS;
 
namespace solriRo
{
    // Browse object
    sealed class BrowseSession
    {
        #region Fields
        /// <summary>
        /// Timeout in milliseconds, shared by every session. It runs from the constructor and is
        /// not restarted for later pages, so a paged browse must finish all its pages within this
        /// one window.
        /// </summary>
        static int browseTimeout = 10000;
        BluOSClient client;
        /// <summary>
        /// Key for the first request only; later pages are fetched with the nextKey taken from each
        /// reply.
        /// </summary>
        string browseKey;
        /// <summary>
        /// Overwritten by every parsed page, so it holds the value from the most recent successful
        /// page, or empty if that page had no searchKey attribute.
        /// </summary>
        string searchKey;
        Action onComplete;
        Action onNextPage;
        Action onRequest;
        /// <summary>
        /// Play URL of the browse root rather than of any single item, replaced on each parsed
        /// page; PlayCurrent sends it.
        /// </summary>
        string playUrl;
        /// <summary>
        /// Non-null while the session is running. Finish swaps it to null, and OnResponse treats
        /// null as meaning the session is already over.
        /// </summary>
        CTimer timeoutTimer;
        bool inError;
        string errorMessage;
        string errorDetail;
        /// <summary>
        /// Set to true by AddItems as soon as any item has a non-empty image; nothing in this class
        /// sets it back to false after construction.
        /// </summary>
        bool imagesPresent;
        /// <summary>
        /// Guards items, which is written from the timer callback and from response callbacks and
        /// read by the index accessors on other threads.
        /// </summary>
        CCriticalSection itemsLock = new CCriticalSection();
        /// <summary>
        /// Grows across pages and is never cleared, so page two's rows follow page one's.
        /// </summary>
        List<BrowseItem> items = new List<BrowseItem>();
        #endregion

        #region Constructors
        /// <summary>
        /// Sends the request at once; the caller gets a session that fills in asynchronously and
        /// reports through the three callbacks.
        /// </summary>
        public BrowseSession(BluOSClient client, string key, string query, Action onComplete, Action onNextPage, Action onRequest)
        {
            this.client = client;
            this.browseKey = key;
            this.onComplete = onComplete;
            this.onNextPage = onNextPage;
            this.onRequest = onRequest;
            // Defaults that stay in place when a parse exception sets the error flag without
            // supplying its own message or detail.
            SetErrorMessage("Unknown Error");
            SetErrorDetail("Check logs");
            SetImagesPresent(false);

            // The timer is created before the request is sent because OnResponse drops any reply
            // that arrives while timeoutTimer is still null.
            timeoutTimer = new CTimer(OnTimeout, browseTimeout); // Start browse timer

            // onRequest fires before every request this session sends, including each later page
            // request.
            if (this.onRequest != null)
                this.onRequest();
            this.client.BrowseKey(this.browseKey, query, new ResponseHandler(OnResponse)); // Send message to player

        }
        #endregion

        #region Public Functions
        public bool IsInError() { return this.inError; }
        public void SetInError(bool value) { this.inError = value; }

        public string GetErrorMessage() { return this.errorMessage; }
        public void SetErrorMessage(string value) { this.errorMessage = value; }

        public string GetErrorDetail() { return this.errorDetail; }
        public void SetErrorDetail(string value) { this.errorDetail = value; }

        public bool GetImagesPresent() { return this.imagesPresent; }
        public void SetImagesPresent(bool value) { this.imagesPresent = value; }
        #endregion
                  
        #region Private Functions
        // Called if Browse does not respond within timeframe
        void OnTimeout(object state)
        {
            // Fires once, after the timeout, on the timer's thread.
            client.LogMessage(LogLevel.Debug, "Browse Timeout!");
            try
            {
                itemsLock.Enter();
                // A placeholder is added only if no rows have arrived; rows from pages already
                // received are kept as a partial result.
                if (items.Count == 0)
                {
                    BrowseItem item = new BrowseItem();
                    item.SetTitle(Translations.Lookup(client.translationLanguage, PlayerMessage.BrowseTimeout));
                    item.SetBrowseKey(string.Empty);
                    item.SetPlayUrl(string.Empty);
                    item.SetImageUrl(string.Empty);
                    item.SetAddUrl(string.Empty);
                    item.SetActionUrl(string.Empty);
                    item.SetContextMenuKey(string.Empty);
                    items.Add(item);
                }
            }
            finally
            {
                itemsLock.Leave();
            }

            // Finish can be reached from both the timer and the response path; it finishes once.
            Finish();
        }

        // Browse response returned
        void OnResponse(HttpClientResponse response)
        {
            // A reply that comes after the timer has finished the session is dropped.
            if (timeoutTimer == null)
            {
                return;
            }
            // Error check
            if (response.Code < 200 || response.Code > 399) // If not a good code
            {
                // Show the failure, but still return the data
                this.SetInError(true);
                // Codes 200 to 399 count as success. A 404 reply, for example, stores "404" as the
                // message and the body as the detail, then goes straight to Finish without adding
                // a placeholder, so items keep only what earlier pages added.
                this.SetErrorMessage(response.Code.ToString());
                this.SetErrorDetail(response.ContentString);
            }
            else
            {
                // Declared outside the try so the paging step below can still read it after the
                // parse block has ended.
                string nextKey = string.Empty;
                try
                {
                    // Parse response
                    XDocument document = XDocument.Parse(BluOsPlayer.ReadContentUtf8(response));
                    // A root element named error is the player reporting a failure inside a
                    // successful HTTP reply.
                    XElement error = document.Element("error"); // Check if error response
                    if (error != null) // Error
                    {
                        this.SetInError(true);

                        XElement message = error.Element("message");
                        // A missing message or detail child is replaced by fixed text so the UI
                        // never shows a null.
                        this.SetErrorMessage(message == null ? "No Error Message" : message.Value);

                        XElement detail = error.Element("detail");
                        this.SetErrorDetail(detail == null ? "No Error Detail" : detail.Value);
                    }
                    else // Success
                    {
                        // A document with neither an error nor a browse root makes browse null;
                        // the catch below logs the resulting exception and marks the error.
                        XElement browse = document.Element("browse");

                        // The root's playURL, nextKey and searchKey attributes each become an
                        // empty string when absent.
                        XAttribute playUrlAttribute = browse.Attribute("playURL");
                        playUrl = playUrlAttribute == null ? string.Empty : playUrlAttribute.Value;

                        XAttribute nextKeyAttribute = browse.Attribute("nextKey");
                        nextKey = nextKeyAttribute == null ? string.Empty : nextKeyAttribute.Value ;

                        XAttribute searchKeyAttribute = browse.Attribute("searchKey");
                        this.searchKey = searchKeyAttribute == null ? string.Empty : searchKeyAttribute.Value;

                        // Elements on the sequence gathers item children from every category, and
                        // those rows are added before the top-level items.
                        IEnumerable<XElement> categories = browse.Elements("category");
                        if (categories != null)
                        {
                            var categoryItems = categories.Elements("item");
                            this.AddItems(categoryItems);
                        }
                        var browseItems = browse.Elements("item");
                        this.AddItems(browseItems);
                        try
                        {
                            itemsLock.Enter();
                            // Only the first page of a browse can reach this with an empty list,
                            // because later pages follow rows that are already stored. An empty
                            // successful result therefore shows a "no items" row instead of an
                            // error row.
                            if (items.Count == 0)
                            {
                                BrowseItem item = new BrowseItem();
                                item.SetTitle(Translations.Lookup(client.translationLanguage, PlayerMessage.BrowseNoItems));
                                item.SetBrowseKey(string.Empty);
                                item.SetPlayUrl(string.Empty);
                                item.SetImageUrl(string.Empty);
                                item.SetAddUrl(string.Empty);
                                item.SetActionUrl(string.Empty);
                                item.SetContextMenuKey(string.Empty);
                                items.Add(item);
                            }
                        }
                        finally
                        {
                            itemsLock.Leave();
                        }
                    }
                }
                catch (Exception ex) // Parsing error
                {
                    // Shown with the default error message and detail.
                    this.SetInError(true);
                    // The exception text goes only to the log; the message and detail keep their
                    // defaults.
                    client.LogMessage(LogLevel.Debug, "Browse Error : " + ex.Message);
                }

                // After a successful parse the list is already non-empty from the previous block.
                // This placeholder therefore appears only after an error element or a parse
                // exception when no rows were stored.
                try
                {
                    itemsLock.Enter();
                    if (items.Count == 0)
                    {
                        BrowseItem item = new BrowseItem();
                        item.SetTitle(Translations.Lookup(client.translationLanguage, PlayerMessage.BrowseError));
                        item.SetBrowseKey(string.Empty);
                        item.SetPlayUrl(string.Empty);
                        item.SetImageUrl(string.Empty);
                        item.SetAddUrl(string.Empty);
                        item.SetActionUrl(string.Empty);
                        item.SetContextMenuKey(string.Empty);
                        items.Add(item);
                    }
                }
                finally
                {
                    itemsLock.Leave();
                }

                // For example, a first reply with nextKey "abc" triggers a request for "abc" with
                // an empty query and returns without finishing. Finish runs only after a page
                // arrives with no nextKey, or through the timer.
                if (!string.IsNullOrEmpty(nextKey)) // execute next browse
                {
                    if (onNextPage != null)
                        onNextPage();
                    if (onRequest != null)
                        onRequest();
                    // The same handler receives the next page, so rows, playUrl and searchKey
                    // continue to update in this session.
                    client.BrowseKey(nextKey, string.Empty, new ResponseHandler(OnResponse));
                    return;
                }
            }
            // Reached after an HTTP error or after the final page.
            Finish();
        }


        void Finish()
        {
            // stop timer; only the first of the timer and the last reply takes it and finishes
            CTimer timer = System.Threading.Interlocked.Exchange(ref timeoutTimer, null);
            if (timer == null)
            {
                return;
            }
            timer.Stop();
            timer.Dispose();
            // onComplete runs on whichever thread won the exchange, after the timer has been
            // disposed.
            onComplete();
        }
        /// <summary>
        /// Converts item elements to rows under one lock hold. An element without a text attribute
        /// is logged and skipped; any other missing attribute becomes an empty string.
        /// </summary>
        void AddItems(IEnumerable<XElement> elements)
        {
            if (elements != null)
            {
                try
                {
                    itemsLock.Enter();
                    foreach (XElement element in elements)
                    {
                        XAttribute text = element.Attribute("text");
                        if (text != null)
                        {
                            XAttribute image = element.Attribute("image");
                            XAttribute itemPlayUrl = element.Attribute("playURL");
                            XAttribute itemBrowseKey = element.Attribute("browseKey");
                            XAttribute addUrl = element.Attribute("addURL");
                            XAttribute actionUrl = element.Attribute("actionURL");
                            XAttribute contextMenuKey = element.Attribute("contextMenuKey");

                            string imageUrl = image == null ? string.Empty : image.Value;
                            if (!string.IsNullOrEmpty(imageUrl))
                            {
                                this.SetImagesPresent(true);
                            }

                            BrowseItem item = new BrowseItem();
                            item.SetTitle(text.Value);
                            item.SetBrowseKey(itemBrowseKey == null ? string.Empty : itemBrowseKey.Value);
                            item.SetPlayUrl(itemPlayUrl == null ? string.Empty : itemPlayUrl.Value);
                            item.SetImageUrl(imageUrl);
                            item.SetAddUrl(addUrl == null ? string.Empty : addUrl.Value);
                            item.SetActionUrl(actionUrl == null ? string.Empty : actionUrl.Value);
                            item.SetContextMenuKey(contextMenuKey == null ? string.Empty : contextMenuKey.Value);
                            items.Add(item);
                        }
                        else
                        {
                            client.LogMessage(LogLevel.Notice, "Empty item in Browse response");
                        }
                    }
                }
                finally { itemsLock.Leave(); }
            }
        }

        /// <summary>
        /// Plain holder for one row. Every creation path in this class sets all seven fields, to
        /// empty strings where the data is absent.
        /// </summary>
        private sealed class BrowseItem
        {
            string title;
            string browseKey;
            string imageUrl;
            string playUrl;
            string addUrl;
            string contextMenuKey;
            string actionUrl;

            public BrowseItem()
            {
            }
            public string GetTitle()
            {
                return title;
            }
            public void SetTitle(string value)
            {
                title = value;
            }
            public string GetBrowseKey()
            {
                return browseKey;
            }
            public void SetBrowseKey(string value)
            {
                browseKey = value;
            }
            public string GetImageUrl()
            {
                return imageUrl;
            }
            public void SetImageUrl(string value)
            {
                imageUrl = value;
            }
            public string GetPlayUrl()
            {
                return playUrl;
            }
            public void SetPlayUrl(string value)
            {
                playUrl = value;
            }
            public string GetAddUrl()
            {
                return addUrl;
            }
            public void SetAddUrl(string value)
            {
                addUrl = value;
            }
            public string GetContextMenuKey()
            {
                return contextMenuKey;
            }
            public void SetContextMenuKey(string value)
            {
                contextMenuKey = value;
            }
            public string GetActionUrl()
            {
                return actionUrl;
            }
            public void SetActionUrl(string value)
            {
                actionUrl = value;
            }
        }

        #endregion

        #region Browse List Functions
        /// <summary>
        /// Every per-index accessor below calls this first to check bounds. Rows are only ever
        /// added, so an index that passes the check is still valid once the lock is taken again.
        /// </summary>
        public int GetItemCount()
        {
            try
            {
                itemsLock.Enter();
                return items.Count;
            }
            finally
            {
                itemsLock.Leave();
            }
        }
        /// <summary>
        /// An index at or past the end returns this literal text rather than throwing.
        /// </summary>
        public String GetItemTitle(int index)
        {
            if (index < GetItemCount())
            {
                try
                {
                    itemsLock.Enter();
                    return items[index].GetTitle();
                }
                finally
                {
                    itemsLock.Leave();
                }
            }
            return "Index out of range!";
        }
        public String GetItemImageUrl(int index)
        {
            if (index < GetItemCount())
            {
                try
                {
                    itemsLock.Enter();
                    // Passes the client's host address, its port and the stored image path to
                    // BluOsPlayer.BuildUrl; the stored path can be empty.
                    return BluOsPlayer.BuildUrl(client.HostIpAddress.ToString(), client.HostPort, items[index].GetImageUrl());
                }
                finally
                {
                    itemsLock.Leave();
                }
            }
            return string.Empty;
        }
        public String GetItemBrowseKey(int index)
        {
            if (index < GetItemCount())
            {
                try
                {
                    itemsLock.Enter();
                    return items[index].GetBrowseKey();
                }
                finally
                {
                    itemsLock.Leave();
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// True when the row leads to a further browse level, meaning a new session could be
        /// started with GetItemBrowseKey.
        /// </summary>
        public bool HasItemBrowseKey(int index)
        {
            if (index < GetItemCount())
            {
                try
                {
                    itemsLock.Enter();
                    return !string.IsNullOrEmpty(items[index].GetBrowseKey());
                }
                finally
                {
                    itemsLock.Leave();
                }
            }
            return false;
        }
        #region Plays Stream
        /// <summary>
        /// True when the row has its own play URL that PlayItem can send.
        /// </summary>
        public bool HasItemPlayUrl(int index)
        {
            if (index < GetItemCount())
            {
                try
                {
                    itemsLock.Enter();
                    return !string.IsNullOrEmpty(items[index].GetPlayUrl());
                }
                finally
                {
                    itemsLock.Leave();
                }
            }
            return false;
        }
        /// <summary>
        /// An index past the end sends nothing.
        /// </summary>
        public void PlayItem(int index)
        {
            try
            {
                itemsLock.Enter();
                if (index < GetItemCount())
                {
                    client.CallUrl(items[index].GetPlayUrl());
                }
            }
            finally
            {
                itemsLock.Leave();
            }
        }
        #endregion

        #region Browses To
        /// <summary>
        /// Reports whether the row carries a context menu key that can start a browse for its menu.
        /// </summary>
        public bool HasItemContextMenu(int index)
        {
            if (index < GetItemCount())
            {
                try
                {
                    itemsLock.Enter();
                    return !string.IsNullOrEmpty(items[index].GetContextMenuKey());
                }
                finally
                {
                    itemsLock.Leave();
                }
            }
            return false;
        }
        public string GetItemContextMenuKey(int index)
        {
            if (index < GetItemCount())
            {
                try
                {
                    itemsLock.Enter();
                    return items[index].GetContextMenuKey();
                }
                finally
                {
                    itemsLock.Leave();
                }
            }
            return string.Empty;
        }
        #endregion

        #region Context Menu
        /// <summary>
        /// Reports whether the row carries an action URL for RunItemAction.
        /// </summary>
        public bool HasItemAction(int index)
        {
            if (index < GetItemCount())
            {
                try
                {
                    itemsLock.Enter();
                    return !string.IsNullOrEmpty(items[index].GetActionUrl());
                }
                finally
                {
                    itemsLock.Leave();
                }
            }
            return false;
        }
        /// <summary>
        /// Sends the row's action URL through the client, and does nothing for an index past the
        /// end.
        /// </summary>
        public void RunItemAction(int index)
        {
            try
            {
                itemsLock.Enter();
                if (index < GetItemCount())
                {
                    client.CallUrl(items[index].GetActionUrl());
                }
            }
            finally
            {
                itemsLock.Leave();
            }
        }
        #endregion
        #endregion

        #region Play URL
        /// <summary>
        /// Refers to the browse root's playURL, not to a row's.
        /// </summary>
        public bool HasPlayUrl()
        {
            return !string.IsNullOrEmpty(playUrl);
        }
        public bool HasSearchKey()
        {
            return !string.IsNullOrEmpty(this.searchKey);
        }
        public string GetSearchKey()
        {
            return this.searchKey;
        }
        /// <summary>
        /// Sends the stored root URL as is; it is empty if the latest parsed page had no playURL
        /// attribute.
        /// </summary>
        public void PlayCurrent()
        {
            client.CallUrl(playUrl);
        }
        #endregion
    }
}
