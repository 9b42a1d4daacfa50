/*
 * Presents a BluOS player's menus through CRPC as a stack of MenuBase pages; the top page supplies
 * the title, item count and item text, and commands such as Select, Back, Advanced and QuickList
 * push or pop pages. Property setters queue changed values in a locked dictionary, and
 * RaiseStateChangedEvent later sends them to StateChanged subscribers as one batch and empties it,
 * so callers set properties first and raise afterwards. Client events for the play queue, presets
 * and browseable services refresh the count when the matching page is on top, or send the user
 * back to the home page. Each status message stores its MessageType so that the later response can
 * act on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.CRPC;
using Crestron.CRPC.Common;
using Crestron.SimplSharp;
using solriRo;
namespace Zenvatix.SimplSharp.BluOS.MediaPlayer
{
[CrpcObject("f6c10e67-2675-4e15-95e7-8b94fc900568")]
public class BluOSMediaPlayerMenu : IMenu
    {
        #region Fields
        /// <summary>
        /// Shared by every instance and guarded by instanceLock; it is used only to number Name.
        /// </summary>
        private static int instanceCount;

        /// <summary>
        /// The counter starts at 0 and is padded to three digits, so the third instance made is
        /// named "BluOSMenu-002".
        /// </summary>
        public readonly string Name;

        private BluOSClient client;
        private bool offline;
        private int version;
        private int instance;
        private string language;
        private string title;
        private int itemCnt;
        private bool findAvailable;
        private string findDesired;
        private string[] findSupported;
        private string sorted;
        private int maxReqItems;
        private string[] listSpecificFunctions;
        private bool listItemIcons;
        private string[] actionsSupported;
        private string[] actionsAvailable;
        private string subtitle;
        /// <summary>
        /// The top entry is the page being shown. After Initialise or BackToTop the home page sits
        /// at the bottom, and Level and IsMenuAvailable are both derived from Count.
        /// </summary>
        private Stack<MenuBase> menuStack = new Stack<MenuBase>();
        private int updateCount;

        private CrpcEventHandler<MenuStateChangedEventArgs> stateChanged;

        /// <summary>
        /// Set by RaiseStatusMsgEvent and read by StatusMsgResponseMenu to decide what a button
        /// press means.
        /// </summary>
        private MessageType messageType;

        private CrpcEventHandler<MenuStatusMsgEventArgs> statusMsgMenuChanged;

        private CrpcEventHandler<MenuBusyEventArgs> busyChanged;

        private CrpcEventHandler<MenuClearEventArgs> clearChanged;

        private CrpcEventHandler<MenuUpdateEventArgs> listChanged;

        private MenuStatusMsg statusMsgMenu;

        private MenuBusy busy;

        /// <summary>
        /// Pending changes keyed by property name. A second set of the same key before a raise
        /// overwrites the first, so subscribers get only the latest value.
        /// </summary>
        private readonly Dictionary<string, object> stateValues = new Dictionary<string, object>();
        private readonly CCriticalSection stateLock = new CCriticalSection();
        private static readonly CCriticalSection instanceLock = new CCriticalSection();
        #endregion

        #region Public Methods
        /// <summary>
        /// Subscribes to the client's list events before Initialise, which pushes the home page and
        /// raises the first state batch.
        /// </summary>
        public BluOSMediaPlayerMenu(BluOSClient client)
        {
            this.client = client;
            try
            {
                instanceLock.Enter();
                // The counter is read and incremented under the static lock so that two menus
                // built at once cannot get the same name.
                Name = string.Format("BluOSMenu-{0:000}", instanceCount++);
            }
            finally
            {
                instanceLock.Leave();
            }

            // Subscribe to Client Events
            this.client.PlayQueueUpdate += new EventHandler<BluOSClient.ListRefreshArgs>(OnPlayQueueUpdate);
            this.client.PlayQueueItemsUpdate += new EventHandler<BluOSClient.ListUpdateArgs>(OnPlayQueueItemsUpdate);
            this.client.PresetsUpdate += new EventHandler<BluOSClient.ListRefreshArgs>(OnPresetsUpdate);
            this.client.BrowseableServicesUpdate += new EventHandler<BluOSClient.ListRefreshArgs>(OnBrowseableServicesUpdate);

            // Initialise
            Initialise();
        }

        /// <summary>
        /// Pushing also shows the page, so every push raises a state batch and bumps UpdateCount.
        /// </summary>
        internal void PushMenu(MenuBase menu)
        {
            menuStack.Push(menu);
            ShowMenu(menu);
        }

        internal void PopMenu()
        {
            // Discards the top page and shows the one below it. Back checks the depth first, but
            // StatusMsgResponseMenu calls this directly.
            menuStack.Pop();
            ShowMenu(menuStack.Peek());
        }

        private void ShowMenu(MenuBase menu)
        {
            // The values are copied from the page into the properties so they are queued for the
            // state batch.
            Title = menu.GetTitle();
            Subtitle = menu.GetSubtitle();
            ListSpecificFunctions = menu.GetListSpecials();
            ItemCnt = menu.GetItemCount();
            ListItemIcons = menu.HasImages();
            // Level is queued explicitly because it comes from the stack count, and no setter runs
            // when the stack changes.
            SetStateValue("Level", Level);

            // Bumping UpdateCount tells clients to fetch GetData again even when the new page has
            // the same item count.
            MenuChanged();
            RaiseStateChangedEvent();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Acts only on a real transition. Going offline rebuilds the menu, and coming back online
        /// sends an empty status message with MessageType.None, which also resets the stored
        /// message type.
        /// </summary>
        private void SetOffline(bool isOffline)
        {
            if (offline != isOffline)
            {
                offline = isOffline;
                if (offline)
                {
                    ResetMenu();
                    return;
                }
                RaiseStatusMsgEvent(MessageType.None, "", 0, "", "", false, null, false);
            }
        }
        /// <summary>
        /// Clients are told to clear their list first, then the menu is rebuilt to a single home
        /// page before the final state raise.
        /// </summary>
        private void ResetMenu()
        {
            RaiseClearChangedEvent();
            ItemCnt = 0;
            Initialise();
            RaiseStateChangedEvent();
        }
        #endregion

        #region Menu Properties

        // These variables are exposed for bind requests
        [CrpcMember("StatusMsgMenu")]
        public MenuStatusMsg StatusMsgMenu
        {
            get { return statusMsgMenu; }
            set { statusMsgMenu = value; }
        }

        [CrpcMember("Busy")]
        public MenuBusy Busy
        {
            get { return busy; }
            set { busy = value; }
        }

        [CrpcMember("Version")]
        public int Version
        {
            get { return version; }
            // This setter and the similar ones below queue a value only when it differs, so
            // assigning the same value again sends nothing.
            set { if (version != value) { version = value; SetStateValue("Version", value); } }
        }

        [CrpcMember("Instance")]
        public int Instance
        {
            get { return instance; }
            set { if (instance != value) { instance = value; SetStateValue("Instance", value); } }
        }

        [CrpcMember("Language")]
        public string Language
        {
            get { return language; }
            set { if (language != value) { language = value; SetStateValue("Language", value); } }
        }

        [CrpcMember("Title")]
        public string Title
        {
            get { return title; }
            set { if (title != value) { title = value; SetStateValue("Title", value); } }
        }

        [CrpcMember("ItemCnt")]
        public int ItemCnt
        {
            get { return itemCnt; }
            // Unlike most setters, this one has no change check, so each assignment queues ItemCnt
            // even when the count is unchanged.
            set { itemCnt = value; SetStateValue("ItemCnt", value); }
        }

        /// <summary>
        /// Indicate that the menu has changed without changing ItemCnt
        /// </summary>
        public void MenuChanged()
        {
            // Goes through the UpdateCount setter, so the new count is queued for the next state
            // batch.
            UpdateCount++;
        }

        // Counter incremented by anything that changes the MenuItem[] returned by GetData()
        [CrpcMember("UpdateCount")]
        public int UpdateCount
        {
            get { return updateCount; }
            set { updateCount = value; SetStateValue("UpdateCount", value); }
        }

        [CrpcMember("FindDesired")]
        public string FindDesired
        {
            get { return findDesired; }
            set { if (findDesired != value) { findDesired = value; SetStateValue("FindDesired", value); } }
        }

        [CrpcMember("FindSupported")]
        public string[] FindSupported
        {
            get { return findSupported; }
            // The comparison is by array reference, so a new array with the same contents still
            // counts as a change.
            set { if (findSupported != value) { findSupported = value; SetStateValue("FindSupported", value); } }
        }

        [CrpcMember("FindAvailable")]
        public bool FindAvailable
        {
            get { return findAvailable; }
            set { if (findAvailable != value) { findAvailable = value; SetStateValue("FindAvailable", value); } }
        }

        [CrpcMember("Level")]
        public int Level { get { return menuStack.Count; } set { SetStateValue("Level", value); } }

        [CrpcMember("Sorted")]
        public string Sorted
        {
            get { return sorted; }
            set { if (sorted != value) { sorted = value; SetStateValue("Sorted", value); } }
        }

        [CrpcMember("MaxReqItems")]
        public int MaxReqItems
        {
            get { return maxReqItems; }
            set { if (maxReqItems != value) { maxReqItems = value; SetStateValue("MaxReqItems", value); } }
        }

        [CrpcMember("ListSpecificFunctions")]
        public string[] ListSpecificFunctions
        {
            get { return listSpecificFunctions; }
            // No change check, because arrays from the page would compare by reference anyway.
            set { listSpecificFunctions = value; SetStateValue("ListSpecificFunctions", value); }
        }

        [CrpcMember("ListItemIcons")]
        public bool ListItemIcons
        {
            get { return listItemIcons; }
            set { if (listItemIcons != value) { listItemIcons = value; SetStateValue("ListItemIcons", value); } }
        }

        [CrpcMember("ActionsSupported")]
        public string[] ActionsSupported
        {
            get { return actionsSupported; }
            set { actionsSupported = value; SetStateValue("ActionsSupported", value); }
        }

        [CrpcMember("ActionsAvailable")]
        public string[] ActionsAvailable
        {
            get { return actionsAvailable; }
            set { actionsAvailable = value; SetStateValue("ActionsAvailable", value); }
        }

        [CrpcMember("Subtitle")]
        public string Subtitle
        {
            get { return subtitle; }
            set { if (subtitle != value) { subtitle = value; SetStateValue("Subtitle", value); } }
        }

        #endregion

        #region Menu Methods

        public void Initialise()
        {
            // Set Header & Footer Details
            Version = 1; // current value
            Instance = 1;
            // Taken from the client each time the menu is initialised or reset.
            Language = client.Language; // current value

            // Set List Details
            MaxReqItems = 100;

            // Set System Menu Details
            menuStack.Clear();
            // PushMenu raises the state batch here, so Version, Instance, Language and MaxReqItems
            // go out with the home page's values.
            PushMenu(new HomeMenu(client, this));
            FindDesired = "";
            // Assigned to the field, not the property, so no FindSupported state value is queued.
            findSupported = new string[0];
            Sorted = "none";

            // Set Busy State
            var _busy = new MenuBusy();
            _busy.on = false;
            _busy.timeoutSec = 0;
            // Busy does not queue a state value; busy changes reach clients only through
            // BusyChanged.
            Busy = _busy;

            // Clear the DICT list
            ClearStateValues();
        }

        [CrpcMember("BackToTop")]
        public bool BackToTop()
        {
            // Any browse in progress is aborted before the stack is rebuilt, so it does not keep
            // running after the return to a fresh home page.
            if (client.browse.IsBusy())
            {
                client.browse.Abort();
            }
            menuStack.Clear();
            PushMenu(new HomeMenu(client, this));
            return true;
        }

        [CrpcMember("Back")]
        public bool Back()
        {
            // A count of 1 means only the home page is left, so the stack stays as it is and false
            // is returned.
            if (menuStack.Count <= 1)
            {
                return false;
            }
            PopMenu();
            return true;
        }

        [CrpcMember("Advanced")]
        public bool Advanced()
        {
            // From the play queue this opens play functions; from any other page it opens
            // settings.
            if (menuStack.Peek() is PlayQueueMenu)
            {
                PushMenu(new PlayFunctionsMenu(client, this));
            }
            else
            {
                PushMenu(new SettingsMenu(client, this));
            }
            return true;
        }

        [CrpcMember("QuickList")]
        public bool QuickList()
        {
            // Pushes a new play queue page on top of whatever is shown, so repeated calls stack
            // several of them.
            PushMenu(new PlayQueueMenu(client, this));
            return true;
        }

        [CrpcMember("Find")]
        public Dictionary<string, int> Find(string query)
        {
            // Only a browse list page handles a search. It opens the query as a folder and returns
            // {"item": 1}; any other page gets null.
            if (menuStack.Peek() is BrowseListMenu)
            {
                (menuStack.Peek() as BrowseListMenu).OpenFolder(query);
                var _map = new Dictionary<string, int>();
                _map.Add("item", 1);
                return _map;
            }
            return null;
        }

        [CrpcMember("Create")]
        public bool Create()
        {
            CrestronConsole.PrintLine("CALL Create (fav?) (ret false)");
            return false;
        }

        [CrpcMember("PlayAll")]
        public bool PlayAll()
        {
            // Calls the top page's OnShown again.
            menuStack.Peek().OnShown();
            return true;
        }

        [CrpcMember("Reset")]
        public bool Reset()
        {
            // Passes the client's current offline state through SetOffline, so nothing happens
            // unless that state has changed.
            SetOffline(client.OfflineState);

            return true;
        }

        [CrpcMember("Select")]
        public bool Select(int item)
        {
            // Clients count items from 1 and pages count from 0, so Select(1) invokes index 0.
            menuStack.Peek().InvokeItem(item - 1);

            return true;
        }

        [CrpcMember("PressAndHold")]
        public bool PressAndHold(int item)
        {
            // Uses the same 1-based to 0-based shift as Select.
            menuStack.Peek().HoldItem(item - 1);

            return true;
        }

        [CrpcMember("GetData")]
        public MenuItem[] GetData(int item, int count)
        {
            MenuBase _menu = menuStack.Peek();
            // Clamps the count to 0 through MaxReqItems; with MaxReqItems at 100, a request for
            // 150 returns 100 rows and a negative request returns an empty array.
            count = Math.Max(0, Math.Min(count, MaxReqItems));
            var _menuItems = new MenuItem[count];
            for (var i = 0; i < count; i++)
            {
                try
                {
                    // Row i maps to page index item + i - 1, so GetData(5, 3) reads indexes 4, 5
                    // and 6.
                    _menuItems[i] = new MenuItem
                    {
                        L1 = _menu.GetItemTitle(item + i - 1),
                        L2 = _menu.GetItemSubtitle(item + i - 1),
                        URL = _menu.GetItemImage(item + i - 1)
                    };
                }
                catch (Exception ex)
                {
                    // A failing row is logged and left null in the array, and the remaining rows
                    // are still filled.
                    client.LogMessage(LogLevel.Error, "GetData Error: " + ex.Message);
                }
            }
            return _menuItems;
        }

        [CrpcMember("StatusMsgResponse")]
        [Obsolete("Not used in menus")]
        public bool StatusMsgResponse(int i, string s, bool b)
        {
            return true;
        }

        [CrpcMember("StatusMsgResponseMenu")]
        public bool StatusMsgResponseMenu(int id, string userInput, bool localExit)
        {
            // ID = 1 "Cancel", ID = 2 "OK"
            switch (messageType)
            {
                case MessageType.None:                    
                    break;

                // Button 2 (OK) clears the queue and pops two pages; Cancel leaves everything as
                // it is. Both paths return true.
                case MessageType.ConfirmClearPlayQueue:
                    if (id == 2)
                    {
                        client.playQueue.ClearQueue();
                        PopMenu();
                        PopMenu();
                    }
                    break;

                case MessageType.Error:
                    // Any button on an error message closes the top page.
                    PopMenu();
                    break;

                default:
                    // Types not handled above are logged, and false is returned to the caller.
                    client.LogMessage(LogLevel.Warning, "Unhandled menu message response");
                    return false;
            }
            return true;
        }
        #endregion

        #region Dictionary Methods

        [CrpcMember("StateChanged")]
        public event CrpcEventHandler<MenuStateChangedEventArgs> StateChanged
        {
            add
            {
                stateChanged += value;
            }
            remove
            {
                stateChanged -= value;
            }
        }

        /// <summary>
        /// Inserts the key or overwrites its value under stateLock, so changes made from client
        /// event threads and CRPC calls do not collide.
        /// </summary>
        private void SetStateValue(string key, object value)
        {
            try
            {
                stateLock.Enter();
                if (stateValues.ContainsKey(key))
                {
                    stateValues[key] = value;
                    return;
                }
                stateValues.Add(key, value);
            }
            finally
            {
                stateLock.Leave();
            }
        }

        private void ClearStateValues()
        {
            try
            {
                stateLock.Enter();
                stateValues.Clear();
            }
            finally
            {
                stateLock.Leave();
            }
        }

        /// <summary>
        /// Inform all event subscribers.
        /// </summary>
        public void RaiseStateChangedEvent()
        {
            try
            {
                stateLock.Enter();
                // The delegate is copied to a local before the null check so it cannot change
                // between the check and the call.
                var _eventRef = stateChanged;
                if (_eventRef != null)
                {
                    // With no subscriber, or with nothing queued, the dictionary is left alone, so
                    // values keep building up until a later raise or ClearStateValues.
                    if (stateValues.Count <= 0)
                    {
                        return;
                    }
                    // Handlers run while stateLock is held, and the dictionary is emptied only
                    // after they return.
                    var _eventArg = new MenuStateChangedEventArgs(stateValues);
                    _eventRef(this, _eventArg);
                    stateValues.Clear();
                }
            }
            finally
            {
                stateLock.Leave();
            }
        }

        [CrpcMember("StatusMsgMenuChanged")]
        public event CrpcEventHandler<MenuStatusMsgEventArgs> StatusMsgMenuChanged
        {
            add
            {
                statusMsgMenuChanged += value;
            }
            remove
            {
                statusMsgMenuChanged -= value;
            }
        }

        internal void RaiseStatusMsgEvent(MessageType type, string message, int timeoutSec, string header, string userInputHint, bool userInputRequired, string[] buttons, bool localExit)
        {
            // When nobody subscribes, messageType keeps its old value, so a later response is read
            // against that earlier type.
            var _eventRef = statusMsgMenuChanged;
            if (_eventRef != null)
            {
                messageType = type;
                var _eventArg = new MenuStatusMsgEventArgs(message, timeoutSec, header, userInputHint, userInputRequired, buttons, localExit);
                try
                {
                    // Exceptions from handlers are logged rather than passed back to the caller.
                    _eventRef(this, _eventArg);
                }
                catch (Exception)
                {
                    client.LogMessage(LogLevel.Error, "Failed BluOS Status Message Menu event");
                }
            }
        }

        [CrpcMember("BusyChanged")]
        public event CrpcEventHandler<MenuBusyEventArgs> BusyChanged
        {
            add
            {
                busyChanged += value;
            }
            remove
            {
                busyChanged -= value;
            }
        }

        public void RaiseBusyEvent(bool isBusy, int timeoutS)
        {
            // Busy is updated whether or not anyone is subscribed, so the bound value always
            // matches the last call.
            var _busy = new MenuBusy();
            _busy.on = isBusy;
            _busy.timeoutSec = timeoutS;
            Busy = _busy;

            var _eventRef = busyChanged;
            if (_eventRef != null)
            {
                var _eventArg = new MenuBusyEventArgs(isBusy, timeoutS);
                _eventRef(this, _eventArg);
            }
        }

        [CrpcMember("ClearChanged")]
        public event CrpcEventHandler<MenuClearEventArgs> ClearChanged
        {
            add
            {
                clearChanged += value;
            }
            remove
            {
                clearChanged -= value;
            }
        }

        public void RaiseClearChangedEvent()
        {
            // Raised at the start of ResetMenu, before the menu is rebuilt.
            var _eventRef = clearChanged;
            if (_eventRef != null)
            {
                var _eventArg = new MenuClearEventArgs();
                _eventRef(this, _eventArg);
            }
        }

        [CrpcMember("ListChanged")]
        [Obsolete("Docs say DO NOT USE")]
        public event CrpcEventHandler<MenuUpdateEventArgs> ListChanged
        {
            add
            {
                listChanged += value;
            }
            remove
            {
                listChanged -= value;
            }
        }

        [Obsolete("Docs say DO NOT USE")]
        public void RaiseUpdateEvent(int item, int count)
        {
            // Item is 1-based; count is the number of rows from that item on.
            var _eventRef = listChanged;
            if (_eventRef != null)
            {
                var _eventArg = new MenuUpdateEventArgs(item, count);
                _eventRef(this, _eventArg);
            }
        }
        #endregion

        private void OnPlayQueueItemsUpdate(object sender, BluOSClient.ListUpdateArgs args)
        {
            // Only a visible play queue page reacts. For StartIndex 3 and EndIndex 7 this reports
            // item 4 with a count of 5.
            if (menuStack.Peek() is PlayQueueMenu)
            {
                RaiseUpdateEvent(args.StartIndex + 1, args.EndIndex - args.StartIndex + 1);
            }
        }

        private void OnPlayQueueUpdate(object sender, BluOSClient.ListRefreshArgs args)
        {
            // A full queue refresh sets the new count, bumps UpdateCount, sends the batch and then
            // reports every row from 1 as updated.
            if (menuStack.Peek() is PlayQueueMenu)
            {
                ItemCnt = args.Count;
                MenuChanged();
                RaiseStateChangedEvent();
                RaiseUpdateEvent(1, ItemCnt);
            }
        }

        private void OnPresetsUpdate(object sender, BluOSClient.ListRefreshArgs args)
        {
            // Presets get the same count refresh as the play queue but no per-row update event.
            if (menuStack.Peek() is PresetsMenu)
            {
                ItemCnt = args.Count;
                MenuChanged();
                RaiseStateChangedEvent();
            }
        }

        private void OnBrowseableServicesUpdate(object sender, BluOSClient.ListRefreshArgs args)
        {
            // Any change to the services list sends the user back to the home page, whatever page
            // is shown.
            BackToTop();
        }

        [CrpcMember("IsMenuAvailable")]
        public bool IsMenuAvailable
        {
            get
            {
                // True only when a page is open above the home page.
                return menuStack.Count > 1;
            }
        }

        [CrpcMember("TransactionId")]
        public int TransactionId
        {
            get
            {
                return 10;
            }
        }

        #region Nested Type: MessageType

        /// <summary>
        /// Records which kind of status message is showing, so StatusMsgResponseMenu can pick the
        /// action to take.
        /// </summary>
        public enum MessageType
        {
            None,

            ConfirmClearPlayQueue,

            Error
        }
        #endregion
    }
}
